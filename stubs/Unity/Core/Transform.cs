// Stand-in for UnityEngine.Transform and RectTransform (Unity engine): parent/child tree, local and world pose.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;
        [NonSerialized] internal Transform parentT;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();

        public Transform parent => parentT;
        internal Transform Root { get { var t = this; while (!(t.parentT is null)) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentT is null ? lp : parentT.TransformPoint(lp);
            set => lp = parentT is null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT is null ? lr : parentT.rotation * lr;
            set => lr = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        internal Vector3 LossyScale => parentT is null ? ls : Vector3.Scale(parentT.LossyScale, ls);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var v = lr * Vector3.Scale(ls, p) + lp;
            return parentT is null ? v : parentT.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var v = parentT is null ? p : parentT.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(lr) * (v - lp), ls);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        static float Inv(float f) => f == 0 ? 0 : 1 / f;
        static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(a.x * Inv(b.x), a.y * Inv(b.y), a.z * Inv(b.z));

        public void Rotate(float xAngle, float yAngle, float zAngle) => lr = lr * Quaternion.Euler(xAngle, yAngle, zAngle);
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (!(p is null) && p.IsChildOf(this)) { Debug.LogError($"SetParent: '{p.name}' is inside '{name}'"); return; }
            Vector3 wp = position, ws = LossyScale; var wr = rotation;
            Link(p);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                ls = p is null ? ws : Div(ws, p.LossyScale);
            }
            Engine.RefreshTree(go);
        }
        internal void Link(Transform p)
        {
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform hit = null;
                foreach (var c in t.children) if (c.name == part) { hit = c; break; }
                if (hit is null) return null;
                t = hit;
            }
            return t;
        }
        /// <summary>
        /// Does nothing for a root transform in this stub, whereas in Unity root objects also have
        /// an order in the scene that this call changes.
        /// </summary>
        public void SetAsLastSibling() { if (!(parentT is null)) { parentT.children.Remove(this); parentT.children.Add(this); } }
        public bool IsChildOf(Transform p)
        {
            for (var t = this; !(t is null); t = t.parentT) if (t == p) return true;
            return false;
        }

        // AddComponent<RectTransform> (or a [RequireComponent]) turns the plain Transform into a RectTransform.
        internal void BecomeRect()
        {
            var r = new RectTransform { go = go, lp = lp, lr = lr, ls = ls, parentT = parentT };
            if (!(parentT is null)) parentT.children[parentT.children.IndexOf(this)] = r;
            foreach (var c in children) { c.parentT = r; r.children.Add(c); }
            children.Clear(); parentT = null;
            go.comps[0] = r;
        }
    }

    /// <summary>
    /// Anchors, pivot and sizes are plain stored values in this stub: nothing lays the rectangle
    /// out from its parent, and anchoredPosition is not tied to localPosition, whereas Unity keeps
    /// them in step.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f), anchoredPosition, sizeDelta = new Vector2(100, 100);
        static Vector2 Mul(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Mul(sizeDelta, pivot);
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += Mul(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Mul(sizeDelta, Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += Mul(d, pivot); }
        }
    }
}
