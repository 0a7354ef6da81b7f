using System.Collections.Generic; using System.Linq; using Unity.AI.Navigation; using UnityEngine; using UnityEngine.AI; using UnityEngine.InputSystem;
namespace LorlaRia
{
    // The Other Side.  At night the director marks some of the level's mirrors,
    // and those glow purple.  Standing at a marked mirror and pressing E carries
    // the player into a copy of the level 2 km away, lit purple, where
    // everything is worth double.  The way back is through a different marked
    // mirror.
    public class OtherSide : MonoBehaviour
    {
        public static OtherSide I;
        /// <summary>
        /// Adding this shifts a point from the level into the copy. Its z of 2000 sits well past
        /// the 1000 m split that In uses.
        /// </summary>
        public static readonly Vector3 Offset = new Vector3(0f, 0f, 2000f);
        static readonly int OtherSideId = Shader.PropertyToID("_SA_OtherSide");

        // (standing spot, facing, mirror transform) for every usable mirror.
        // The same entry serves both spaces, shifted by Offset.
        public readonly List<(Vector3 pos, float yaw, Transform tf)> Mirrors = new();
        readonly List<Light> glows = new();
        /// <summary>
        /// One bit per mirror index. The start value of -1 differs from any mask the director can
        /// send, so the first Update always runs Glow.
        /// </summary>
        int mask = -1;
        /// <summary>
        /// The index of the mirror used to enter the copy, or -1. It is cleared whenever the mask
        /// changes.
        /// </summary>
        int cameFrom = -1;
        float cd;
        NavMeshDataInstance copy;
        float fx;              // 0 here, 1 there - eased into the shader global
        bool lit;
        Color sky, eq, gr, fogCol;
        float fogD;

        /// <summary>
        /// The side is decided by z alone: a point at z 1800 counts as the copy, one at z 900 as
        /// the level.
        /// </summary>
        public static bool In(Vector3 p) => p.z > 1000f;

        // Creates the single runtime instance on demand.
        public static void Ensure()
        { if (I) return; I = new GameObject("OtherSideRuntime").AddComponent<OtherSide>(); }

        void Awake()
        {
            // Both spaces share one baked navmesh - copy it over, or everything
            // in the copy is a wall to the pathfinder.
            var s = FindFirstObjectByType<NavMeshSurface>();
            // The data is added a second time, moved by Offset, so the pathfinder also covers the
            // copy.
            if (s && s.navMeshData) copy = NavMesh.AddNavMeshData(s.navMeshData, s.transform.position + Offset,
                s.transform.rotation);

            // Every mirror, in a stable order (by x, then z), gets a standing
            // spot on whichever side of the glass suits best.
            var all = Mirror.All
                .OrderBy(m => m.transform.position.x).ThenBy(m => m.transform.position.z);
            foreach (var m in all)
            {
                var p = m.transform.position; var f = m.transform.forward; f.y = 0f; f.Normalize();
                // Try both sides: prefer a navmesh spot close to 1.2 m out and
                // about 1.5 m below the mirror, and rule out one with nothing of
                // the level above it.
                var best = p + f; float bestC = float.MaxValue;
                foreach (var sign in new[] { 1f, -1f })
                    if (NavMesh.SamplePosition(p + f * sign * 1.2f - Vector3.up * 1.2f,
                        out var h, 2.5f, -1))
                    {
                        // Cost is the distance from the ideal spot plus the height error. For
                        // example, a hit 0.3 m off and 1.2 m below the mirror costs 0.3 + 0.3 =
                        // 0.6.
                        float c = Vector3.Distance(h.position, p + f * sign * 1.2f)
                                  + Mathf.Abs(h.position.y - (p.y - 1.5f));
                        // A spot with no level geometry within 8 m above it is penalised by 100.
                        // This keeps open-air spots on the wrong side of a wall from winning.
                        if (!Physics.Raycast(h.position + Vector3.up * .5f, Vector3.up, 8f,
                            Layers.Env, QueryTriggerInteraction.Ignore)) c += 100f;
                        if (c < bestC) { bestC = c; best = h.position; }
                    }
                // This skips the mirror when no side sampled at all, or when only penalised spots
                // were found.
                if (bestC >= 100f) continue;        // no usable spot on either side
                var to = best - p; to.y = 0f;
                // The player faces away from the glass. If the spot is nearly straight below the
                // mirror, the mirror's forward is used instead.
                Mirrors.Add((best, Quaternion.LookRotation(to.sqrMagnitude > .01f ? to : f)
                    .eulerAngles.y, m.transform));
            }
        }

        /// <summary>
        /// Mirror indexes match bit positions, so the list order must stay as Awake builds it.
        /// </summary>
        bool Active(int i) => (mask & (1 << i)) != 0;

        void Glow()
        {
            // Lights are rebuilt from scratch on every mask change. This drops the glow from
            // mirrors that are no longer active.
            foreach (var l in glows) if (l) Destroy(l.gameObject);
            glows.Clear();
            // A purple point light at both ends of every active mirror, half a
            // metre out towards its standing spot.
            for (int i = 0; i < Mirrors.Count; i++) if (Active(i))
                    foreach (var end in new[] { Vector3.zero, Offset })
                    {
                        var l = new GameObject("MirrorGlow").AddComponent<Light>();
                        l.type = LightType.Point; l.range = 4.5f; l.intensity = 2.6f;
                        l.color = new Color(.7f, .25f, 1f); l.shadows = LightShadows.None;
                        l.transform.position = Mirrors[i].tf.position + end
                            + (Mirrors[i].pos - Mirrors[i].tf.position).normalized * .5f;
                        l.transform.SetParent(transform, true);
                        l.gameObject.AddComponent<Flicker>();
                        glows.Add(l);
                    }
        }

        void ApplyLook(bool inside)
        {
            // This is a no-op while the look is already in the requested state, so the saved
            // values are taken only once on entry. Without the guard, a repeat call would save the
            // purple values over the originals.
            if (inside == lit) return; lit = inside;
            if (inside)
            {
                sky = RenderSettings.ambientSkyColor; eq = RenderSettings.ambientEquatorColor;
                gr = RenderSettings.ambientGroundColor; fogCol = RenderSettings.fogColor; fogD = RenderSettings.fogDensity;
                RenderSettings.ambientSkyColor = new Color(.46f, .24f, .60f);
                RenderSettings.ambientEquatorColor = new Color(.30f, .14f, .40f);
                RenderSettings.ambientGroundColor = new Color(.12f, .05f, .16f);
                RenderSettings.fogColor = new Color(.14f, .04f, .20f); RenderSettings.fogDensity = .022f;
            }
            else
            {
                RenderSettings.ambientSkyColor = sky; RenderSettings.ambientEquatorColor = eq;
                RenderSettings.ambientGroundColor = gr; RenderSettings.fogColor = fogCol;
                RenderSettings.fogDensity = fogD;
            }
        }

        void Update()
        {
            // Active mirrors come from the director's mask, and only at night.
            var gd = GameDirector.I;
            int nm = gd && GameDirector.IsNight ? gd.MirrorMask.Value : 0;
            if (nm != mask)
            {
                // The toast shows only when mirrors light up from none. A change from one set of
                // mirrors to another stays silent.
                bool first = mask <= 0 && nm != 0; mask = nm; cameFrom = -1; Glow();
                if (first) Hud.Toast("<color=#b47cff>Alguns espelhos ficaram roxos.</color> " +
                    "Do outro lado, tudo vale o dobro.");
            }

            // The look follows the camera rather than the player.
            var cam = Camera.main;
            bool camIn = cam && In(cam.transform.position);
            ApplyLook(camIn);
            // Eased so the shader effect fades rather than cuts.
            fx = Mathf.MoveTowards(fx, camIn ? 1f : 0f, Time.deltaTime * 1.5f);
            Shader.SetGlobalFloat(OtherSideId, fx);

            var me = PlayerController.Local;
            if (!me || !me.Alive || mask <= 0) return;
            // No crossing while something else drives the player.
            if (PlayerController.ExternalControl) return;
            Vector3 p = me.transform.position;
            bool there = In(p);
            // Fallen out of the copy: back through the first active mirror.
            if (there && p.y < Offset.y - 25f) { Cross(me, ReturnTo(-1), toOther: false); return; }
            for (int i = 0; i < Mirrors.Count; i++)
            {
                if (!Active(i)) continue;
                var m = Mirrors[i].pos + (there ? Offset : Vector3.zero);
                // This is the reach of a mirror: within 1.6 m on the ground plane and within 2 m
                // in height.
                if (Flat(p, m) > 1.6f || Mathf.Abs(p.y - m.y) > 2f) continue;
                // Too big to fit through - named BEFORE the prompt goes up.
                var held = me.HeldRelic;
                // The return stops the loop, so the size message replaces any mirror's prompt for
                // this frame.
                if (held && held.size >= RelicSize.G) { Hud.PromptOverride = "Grande demais para passar pelo espelho."; return; }
                // The mirror you came in through does not take you back; you
                // must use a DIFFERENT mirror to return.
                if (there && i == cameFrom) { Hud.PromptOverride = "<i>Este espelho não te leva de volta. Ache outro.</i>"; return; }
                Hud.PromptOverride = there ? "[E] Voltar pelo espelho" : "[E] Atravessar o espelho";
                var kb = Keyboard.current;
                // Both the 1.5 s cooldown and a locked cursor are needed. The lock keeps E from
                // crossing while a menu has the cursor.
                if (kb != null && kb.eKey.wasPressedThisFrame && Time.time > cd && Cursor.lockState == CursorLockMode.Locked)
                { if (!there) cameFrom = i; Cross(me, i, !there); }
                return;
            }
        }

        // The first active mirror other than the one given.
        int ReturnTo(int not)
        {
            for (int i = 0; i < Mirrors.Count; i++) if (Active(i) && i != not) return i;
            // If nothing qualifies, this falls back to index 0.
            return 0;
        }

        void Cross(PlayerController me, int i, bool toOther)
        {
            // The cooldown stops the E press from firing again at the arrival mirror, which is
            // also in reach.
            cd = Time.time + 1.5f;
            Vector3 dst = Mirrors[i].pos + (toOther ? Offset : Vector3.zero);
            // The 0.2 m lift keeps the teleport from landing inside the floor.
            dst += Vector3.up * .2f;
            var held = me.HeldRelic;
            // The relic is moved first to 1 m in front of the arrival facing and 1.1 m up, so it
            // arrives together with the player.
            if (held) held.Warp(dst + Quaternion.Euler(0, Mirrors[i].yaw, 0) * Vector3.forward * 1f
                + Vector3.up * 1.1f);
            me.TeleportRpc(dst, Mirrors[i].yaw);
            ScreenFX.Glitch(0.9f); Sfx.UI("morwen_sussurro", 0.9f);
            if (toOther) Hud.Toast("<color=#b47cff>O Outro Lado.</color> Aqui ninguém de lá te ouve. " +
                "Volte por <b>outro</b> espelho.");
        }

        static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0; return Vector3.Distance(a, b); }

        void OnDestroy()
        { Shader.SetGlobalFloat(OtherSideId, 0f); copy.Remove(); if (I == this) I = null; }
    }
}
