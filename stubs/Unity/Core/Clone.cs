// Stand-in for UnityEngine.Object.Instantiate (Unity engine): deep clone of a hierarchy with serialized-field copy
// and remapping of references that point inside the copied hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    static class Cloner
    {
        static readonly Assembly stubs = typeof(Object).Assembly;
        static readonly object Skip = new object();
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static T Clone<T>(T original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? pose) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!(original is GameObject) && !(original is Component))
            {
                var copy = (T)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<Object, Object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var srcGo = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Object src, Object dst)>();
            var clone = Tree(srcGo, map, pairs);
            foreach (var (s, d) in pairs) CopyFields(s, d, map);
            clone.name = srcGo.name + "(Clone)";
            var t = clone.transform;
            if (parent is null || !worldStays) { t.localPosition = srcGo.transform.position; t.localRotation = srcGo.transform.rotation; }
            if (!(parent is null))
            {
                t.Link(parent);
                if (worldStays) { t.position = srcGo.transform.position; t.rotation = srcGo.transform.rotation; }
                else { t.localPosition = srcGo.transform.localPosition; t.localRotation = srcGo.transform.localRotation; }
            }
            if (pose.HasValue) { t.position = pose.Value.pos; t.rotation = pose.Value.rot; }
            foreach (var (_, d) in pairs) if (d is Component c) c.OnStubAttach();
            Engine.RefreshTree(clone);
            return (T)map[original];
        }

        static GameObject Tree(GameObject src, Dictionary<Object, Object> map, List<(Object, Object)> pairs)
        {
            var dst = new GameObject(src.name, src.transform is RectTransform)
            { layer = src.layer, isStatic = src.isStatic, tag = src.tag };
            if (!src.activeSelf) dst.SetActive(false);
            map[src] = dst;
            foreach (var c in src.comps)
            {
                Component d;
                if (c is Transform) d = dst.transform;
                else
                {
                    d = (Component)Activator.CreateInstance(c.GetType(), true);
                    d.go = dst;
                    dst.comps.Add(d);
                    if (d is MonoBehaviour mb) Engine.behaviours.Add(mb);
                }
                map[c] = d;
                pairs.Add((c, d));
            }
            foreach (var ch in src.transform.children) Tree(ch.go, map, pairs).transform.Link(dst.transform);
            return dst;
        }

        // Game types: public or [SerializeField] fields, as Unity serializes. Stand-in types keep all their state
        // (their own runtime-only fields are [NonSerialized]).
        static FieldInfo[] Fields(Type type)
        {
            if (fieldCache.TryGetValue(type, out var fs)) return fs;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsLiteral || !Copyable(f.FieldType)) continue;
                    bool ok = t.Assembly == stubs || (!f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField))));
                    if (ok) list.Add(f);
                }
            return fieldCache[type] = list.ToArray();
        }

        static bool Copyable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Copyable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Copyable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t.IsPointer) return false;
            if (t.IsValueType) return true;
            return t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != typeof(object).Assembly && !t.Assembly.GetName().Name.StartsWith("System");
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (var f in Fields(src.GetType()))
            {
                var v = Value(f.GetValue(src), map, depth);
                if (v != Skip) f.SetValue(dst, v);
            }
        }

        static object Value(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null field of a [Serializable] class type, array or list stays null in the copy
            // here. Unity's serializer does not keep null for custom serializable classes, so the
            // Unity clone gets a default instance instead.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string) return v;
            if (depth > 8) return Skip;
            if (v is Array a)
            {
                var b = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { var e = Value(a.GetValue(i), map, depth + 1); if (e != Skip) b.SetValue(e, i); }
                return b;
            }
            if (v is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                foreach (var e in list) { var x = Value(e, map, depth + 1); l.Add(x == Skip ? null : x); }
                return l;
            }
            if (t.IsValueType) return v;
            if (!Copyable(t)) return Skip;
            var copy = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }
}
