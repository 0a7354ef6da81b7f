// Stand-in for UnityEngine animation (Unity engine): Animator parameters and bones, legacy Animation clip states, as data; nothing is posed.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HumanBodyBones { Hips = 0, Neck = 9, Head = 10, LastBone = 55 }

    public class Animator : Behaviour
    {
        public float speed = 1f;
        public bool applyRootMotion;
        [SerializeField] Transform[] bones = new Transform[(int)HumanBodyBones.LastBone];
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        // FNV-1a: a stable id per parameter name.
        public static int StringToHash(string name) { uint h = 2166136261; foreach (char c in name) h = (h ^ c) * 16777619; return (int)h; }
        public void SetFloat(int id, float v) => values[id] = v;
        public void SetFloat(string n, float v) => values[StringToHash(n)] = v;
        public void SetBool(int id, bool v) => values[id] = v;
        public void SetBool(string n, bool v) => values[StringToHash(n)] = v;
        public void SetInteger(int id, int v) => values[id] = v;
        public void SetInteger(string n, int v) => values[StringToHash(n)] = v;
        public void SetTrigger(string n) => values[StringToHash(n)] = true;
        public float GetFloat(string n) => values.TryGetValue(StringToHash(n), out var v) && v is float f ? f : 0f;
        public bool GetBool(string n) => values.TryGetValue(StringToHash(n), out var v) && v is bool b && b;
        public int GetInteger(string n) => values.TryGetValue(StringToHash(n), out var v) && v is int i ? i : 0;
        public Transform GetBoneTransform(HumanBodyBones bone) => (int)bone < bones.Length ? bones[(int)bone] : null;
        // Host side: rigs built in code name their bones here (Unity reads them from the avatar).
        public void SetBoneTransform(HumanBodyBones bone, Transform t) => bones[(int)bone] = t;
    }

    public class AnimationClip : Object
    {
        public float length = 1f;
        public WrapMode wrapMode;
    }

    [Serializable]
    public class AnimationState
    {
        public string name;
        public AnimationClip clip;
        public float time, speed = 1f, weight;
        public bool enabled;
        public WrapMode wrapMode;
        public float length => clip ? clip.length : 0f;
    }

    // Legacy Animation: clips by name; Play/CrossFade mark a state playing, Stop clears all. No time advances.
    public class Animation : Behaviour, IEnumerable
    {
        [SerializeField] List<AnimationState> states = new List<AnimationState>();
        public WrapMode wrapMode;
        public AnimationClip clip;
        public AnimationState this[string name] => states.Find(s => s.name == name);
        public bool isPlaying => states.Exists(s => s.enabled);
        public void AddClip(AnimationClip c, string newName)
        {
            states.RemoveAll(s => s.name == newName);
            states.Add(new AnimationState { name = newName, clip = c, wrapMode = c ? c.wrapMode : WrapMode.Default });
            if (!clip) clip = c;
        }
        public bool Play(string name)
        {
            var st = this[name]; if (st == null) return false;
            foreach (var s in states) { s.enabled = s == st; s.weight = s == st ? 1f : 0f; }
            // Time goes back to zero even when this state was already playing; Unity does not
            // rewind a clip that is already playing.
            st.time = 0f; return true;
        }
        /// <summary>
        /// fadeLength is ignored: the named state takes full weight at once, where Unity blends the
        /// weights over that many seconds.
        /// </summary>
        public void CrossFade(string name, float fadeLength) => Play(name);
        public AnimationState CrossFadeQueued(string name, float fadeLength)
        {
            var st = this[name]; if (st == null) return null;
            if (!isPlaying) Play(name); // else it would follow the current clip; time does not advance here
            return st;
        }
        public void Stop() { foreach (var s in states) { s.enabled = false; s.time = 0f; } }
        /// <summary>
        /// Empty here, while Unity's Sample poses the transforms from the current states.
        /// </summary>
        public void Sample() { }
        public IEnumerator GetEnumerator() => states.GetEnumerator();
    }
}
