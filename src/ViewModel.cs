/*
 * Draws the held item and first-person arms on top of the scene. Attach builds a hand transform, a
 * hand light and the arms rig, and stacks an overlay camera that alone renders the view-model
 * layer. Each LateUpdate, Wanted picks an item id from player state, any timed Show flash and the
 * investigation kit. When that id changes, the old model is destroyed, Place loads the new one,
 * and Rig.Hold poses the arms and moves the item onto the right-hand bone. The hand then follows
 * the camera with speed-based bob, a raise-in after each swap and a capped rotation lag.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace LorlaRia
{
    // View-model de primeira pessoa (Phasmophobia-style): os itens aparecem NAS mãos, dentro do FOV,
    // num canal de render só dele (renderingLayers 2) que uma segunda câmera mostra por cima,
    // bob por velocidade e abaixada ao trocar de item, lanterna com luz presa à mão.
    public class ViewModel : MonoBehaviour
    {
        /// <summary>
        /// Set by Attach; Show is ignored while it is unset.
        /// </summary>
        public static ViewModel I;
        PlayerController pc;
        Camera main;
        Transform hand;
        Light glow;
        Rig rig;
        GameObject model;
        /// <summary>
        /// Id of the item now instantiated, or null when nothing is held; LateUpdate compares it
        /// with Wanted each frame to detect a swap.
        /// </summary>
        string shown;
        string flashId;
        /// <summary>
        /// Time.time at which a Show flash stops overriding the kit selection.
        /// </summary>
        float flashUntil;
        /// <summary>
        /// Goes from 0 right after a swap (hand 0.18 below rest) to 1 (rest) at 5 per second, so
        /// the hand is back up 0.2 s after a swap.
        /// </summary>
        float raise;
        /// <summary>
        /// Bob phase in radians, advanced faster the quicker the player moves.
        /// </summary>
        float bob;
        Vector3 lastPos;
        /// <summary>
        /// Rendering-layer bit shared by held items and the hand light; ArmLayer is a separate bit,
        /// so under URP light layers the arms and the items each take light only from their own
        /// light.
        /// </summary>
        const uint HandLayer = 2u;
        const uint ArmLayer = 4u;

        // Rotações de pega de cada item nas mãos (assets de mundo vêm deitados ou de lado).
        static readonly Dictionary<string, Vector3> Rot = new()
        {
            ["lanterna"] = new Vector3(-14f, -17f, 0f), ["uv"] = new Vector3(-14f, -17f, 0f),
            ["emf"] = new Vector3(12f, 200f, 0f), ["termometro"] = new Vector3(10f, 0f, -10f),
            ["gravador"] = new Vector3(15f, 200f, 0f), ["camera_video"] = new Vector3(0f, -4f, 0f),
            ["camera_flash"] = new Vector3(5f, 0f, 0f), ["sal"] = new Vector3(10f, 0f, 0f),
            ["sino"] = new Vector3(10f, 0f, 0f), ["pe_de_cabra"] = new Vector3(35f, 90f, 0f),
            ["chave"] = new Vector3(0f, 0f, 80f),
        };
        // Posição da luz presa à mão (câmera).
        static readonly Vector3 GlowPos = new(-0.14f, 0.27f, 0.4f);

        // Mostra um item nas mãos por alguns segundos (uso de item).
        public static void Show(string id, float seconds = 0.9f)
        {
            if (!I) return;
            // A later call replaces the id and restarts the timer; on the next LateUpdate, Wanted
            // returns this id and the model is swapped.
            I.flashId = id;
            I.flashUntil = Time.time + seconds;
        }

        /// <summary>
        /// Builds nothing when there is no main camera. An existing ViewModelCam child is reused
        /// and the stack check skips an overlay that is already present, so repeated calls add no
        /// duplicate camera.
        /// </summary>
        public static void Attach(PlayerController p)
        {
            var cam = Camera.main;
            if (!cam) return;
            var vm = new GameObject("ViewModel").AddComponent<ViewModel>();
            I = vm;
            vm.pc = p;
            vm.main = cam;
            // câmera overlay que só desenha a camada 13 (view-model), empilhada na principal
            var existing = cam.transform.Find("ViewModelCam");
            var vmCam = existing ? existing.GetComponent<Camera>() : new GameObject("ViewModelCam").AddComponent<Camera>();
            vmCam.transform.SetParent(cam.transform, false);
            vmCam.cullingMask = 1 << Layers.ViewModel;
            vmCam.fieldOfView = 58f;
            vmCam.nearClipPlane = 0.01f;
            vmCam.farClipPlane = 4f;
            var vmData = vmCam.GetUniversalAdditionalCameraData();
            vmData.renderType = CameraRenderType.Overlay;
            vmData.renderShadows = false;
            var mainData = cam.GetUniversalAdditionalCameraData();
            if (!mainData.cameraStack.Contains(vmCam)) mainData.cameraStack.Add(vmCam);
            // Removing the view-model layer from the main camera means held items are drawn only
            // by the overlay, on top of world geometry and with the overlay's own 58° FOV and 4 m
            // far plane.
            cam.cullingMask &= ~(1 << Layers.ViewModel);
            vm.hand = new GameObject("Hand").transform;
            vm.hand.SetParent(vm.transform, false);
            vm.glow = MakeGlow(vm.hand);
            vm.rig = Rig.Make(vm.hand, Layers.ViewModel);
        }

        /// <summary>
        /// Creates a shadowless point light limited to HandLayer, so it lights only renderers with
        /// that mask, such as those Place tags. Rig.Make reuses it and then changes its mask,
        /// colour and intensity for the arms.
        /// </summary>
        public static Light MakeGlow(Transform hand)
        {
            var light = new GameObject("HandLight").AddComponent<Light>();
            light.renderingLayerMask = (int)HandLayer;
            light.GetUniversalAdditionalLightData().renderingLayers = HandLayer;
            light.type = LightType.Point;
            light.range = 1.2f;
            light.intensity = 1.2f;
            light.shadows = LightShadows.None;
            light.transform.SetParent(hand, false);
            light.transform.localPosition = GlowPos;
            return light;
        }

        /// <summary>
        /// Returns null when Resources has no Items/&lt;id&gt;, so nothing is shown. The 1.2 factor
        /// multiplies the prefab's own scale, and ids missing from Rot get identity rotation. Every
        /// descendant, inactive ones included, gets the given layer and the HandLayer mask, so the
        /// overlay camera and the hand light both pick it up.
        /// </summary>
        public static GameObject Place(Transform sway, string id, int layer)
        {
            var src = Resources.Load<GameObject>("Items/" + id);
            if (!src) return null;
            var go = Instantiate(src, sway, false);
            go.transform.localScale *= 1.2f;
            go.transform.localRotation = Quaternion.Euler(Rot.TryGetValue(id, out var r) ? r : Vector3.zero);
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            foreach (var rend in go.GetComponentsInChildren<Renderer>(true)) rend.renderingLayerMask = HandLayer;
            return go;
        }

        /// <summary>
        /// For emf the light turns from pale green to reddish once the reading reaches 4: 3 stays
        /// green and 4 turns red. Unlisted ids, plain lanterna included, get a warm white.
        /// </summary>
        public static Color GlowColor(string id, int emf)
        {
            switch (id)
            {
                case "uv": return new Color(0.5f, 0.3f, 1f);
                case "camera_video": return new Color(0.5f, 1f, 0.55f);
                case "lanterna_forte": return new Color(1f, 0.7f, 0.35f);
                case "emf": return emf < 4 ? new Color(0.85f, 1f, 0.85f) : new Color(1f, 0.6f, 0.55f);
                default: return new Color(1f, 0.9f, 0.78f);
            }
        }

        /// <summary>
        /// Checks in priority order: null when the player is missing or dead, then an active Show
        /// flash, then the kit's selected tool mapped through InvestigationKit.Ids by its enum
        /// value. Only when no tool is selected does it fall back to lanterna_forte, if the
        /// inventory holds at least one, or else lanterna, which is also used when there is no
        /// inventory.
        /// </summary>
        string Wanted()
        {
            if (!pc || !pc.Alive) return null;
            if (Time.time < flashUntil) return flashId;
            var tool = InvestigationKit.Current;
            if (tool != default) return InvestigationKit.Ids[(int)tool];
            if (!pc.Inv || pc.Inv.Has(ToolId.LanternaForte) <= 0) return "lanterna";
            return "lanterna_forte";
        }

        void LateUpdate()
        {
            // The view-model destroys itself once the player or the camera it follows is gone.
            if (!pc || !main) { Destroy(gameObject); return; }
            var want = Wanted();
            if (want != shown)
            {
                if (model) Destroy(model);
                shown = want;
                raise = 0f; // abaixa e sobe de novo ao trocar de item
                model = want == null ? null : Place(hand, want, Layers.ViewModel);
                if (model && rig != null)
                {
                    rig.Hold(want, model);
                    // A swap caused by Show also plays the item's use clip, if there is one.
                    if (want == flashId && Time.time < flashUntil) rig.Use(want);
                }
            }
            // These Object-to-bool conversions show the light and arms only while a model exists;
            // with no model, the rest of the frame is skipped.
            glow.enabled = model;
            if (rig != null) rig.root.SetActive(model);
            if (!model) return;

            var cam = main.transform;
            var delta = pc.transform.position - lastPos;
            delta.y = 0f;
            lastPos = pc.transform.position;
            // Horizontal speed in m/s, with the time step floored at 1 ms and the result capped at
            // 6; the cap also bounds the first frame, when lastPos is still zero.
            float speed = Mathf.Min(delta.magnitude / Mathf.Max(Time.deltaTime, 0.001f), 6f);
            bob += Time.deltaTime * speed * 1.7f;
            // Bob strength scales from 0 at rest to full at 4 m/s. At 3 m/s it is 0.75, giving up
            // to ±0.009 sideways and 0.0105 upward.
            float amount = Mathf.Min(speed / 4f, 1f);
            raise = Mathf.MoveTowards(raise, 1f, Time.deltaTime * 5f);
            // Sideways motion uses cos and vertical motion uses the absolute sine, so the hand
            // dips twice per sideways swing; the raise term lowers it by up to 0.18 just after a
            // swap.
            var offset = new Vector3(Mathf.Cos(bob) * 0.012f * amount,
                Mathf.Abs(Mathf.Sin(bob)) * 0.014f * amount - (1f - raise) * 0.18f, 0f);
            hand.position = cam.TransformPoint(offset);
            // The slerp factor 1 - exp(-22·dt) gives frame-rate-independent lag (about 0.31 per
            // frame at 60 fps). RotateTowards, starting from the camera rotation, keeps the hand
            // within 6 degrees of the camera.
            hand.rotation = Quaternion.RotateTowards(cam.rotation,
                Quaternion.Slerp(hand.rotation, cam.rotation, 1f - Mathf.Exp(-Time.deltaTime * 22f)), 6f);
            int emf = shown == "emf" && EntityDirector.I ? EntityDirector.I.EmfAt(pc.transform.position) : 0;
            glow.color = GlowColor(shown, emf);
            // The hand light dims to 0.45 while the player's flashlight is off.
            glow.intensity = pc.flashlight.enabled ? 1.2f : 0.45f;
        }

        // Braços em primeira pessoa: rig de braços preso ao sway, com um clipe de idle por pega
        // e clipes de uso; o item segurado vira filho do osso Hand_R.
        public class Rig
        {
            /// <summary>
            /// Arms instance; LateUpdate shows it only while a model is held.
            /// </summary>
            public GameObject root;
            Animation anim;
            Transform sway;
            Transform hand;
            /// <summary>
            /// Resolved name of the current grip's idle clip, or null if the rig lacks it; Use
            /// needs it to queue the return to idle.
            /// </summary>
            string idle;
            /// <summary>
            /// Grip values index Anchor, so both must keep the same order.
            /// </summary>
            enum Grip { fist, hammer, hang } // punho fechado / martelo / pendurado
            // Ponto da pega de cada Grip no espaço do sway.
            static readonly Vector3[] Anchor = {
                new(0.15f, -0.14f, 0.42f), new(0.16f, -0.17f, 0.42f), new(0.20f, -0.10f, 0.52f) };
            static readonly Vector3 Eye = new(0, 1.64f, 0); // altura do olho no rig
            /// <summary>
            /// Ids without an entry here play no use animation.
            /// </summary>
            static readonly Dictionary<string, string> UseClips = new()
            {
                ["sal"] = "use_sal", ["camera_flash"] = "use_flash", ["sino"] = "use_sino", ["pe_de_cabra"] = "use_pe",
            };

            /// <summary>
            /// lanterna and uv are held in a fist, lanterna_forte and sino hang from the hand, and
            /// every other id uses the hammer grip.
            /// </summary>
            static Grip GripOf(string id) => id == "lanterna" || id == "uv" ? Grip.fist
                : id == "lanterna_forte" || id == "sino" ? Grip.hang : Grip.hammer;

            /// <summary>
            /// Returns null when Items/fp_arms is missing; the item is then shown without arms.
            /// </summary>
            public static Rig Make(Transform sway, int layer)
            {
                var src = Resources.Load<GameObject>("Items/fp_arms");
                if (!src) return null;
                var r = new Rig { sway = sway, root = Instantiate(src, sway, false) };
                r.root.transform.localPosition = -Eye; // olhos do rig na câmera
                r.root.transform.localRotation = Quaternion.identity;
                r.anim = r.root.GetComponent<Animation>();
                var skin = Resources.Load<Material>("Items/arms_mat");
                // Hand_R recebe o item segurado (ver Hold).
                Transform hand = null;
                // The last descendant named Hand_R becomes the parent of held items.
                foreach (var t in r.root.GetComponentsInChildren<Transform>(true)) { t.gameObject.layer = layer; if (t.name == "Hand_R") hand = t; }
                r.hand = hand;
                foreach (var rend in r.root.GetComponentsInChildren<Renderer>(true))
                {
                    rend.renderingLayerMask = ArmLayer; // canal de render dos braços
                    rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    // When arms_mat loads, it replaces every material slot on each renderer.
                    if (skin) { var m = rend.sharedMaterials; for (int i = 0; i < m.Length; i++) m[i] = skin; rend.sharedMaterials = m; }
                    // Skinned arm meshes keep updating while offscreen, so their animation is not
                    // skipped.
                    if (rend is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = true;
                }
                // A dim, warm light on ArmLayer lights the arms, since the hand light's mask
                // leaves them out.
                var light = ViewModel.MakeGlow(sway);
                light.name = "ArmLight"; light.intensity = 0.2f; light.color = new Color(1f, 0.85f, 0.75f);
                light.renderingLayerMask = (int)ArmLayer;
                light.GetUniversalAdditionalLightData().renderingLayers = ArmLayer;
                // Idle clips loop and all other clips play once, so a queued idle can follow them.
                foreach (AnimationState s in r.anim)
                    s.wrapMode = s.name.EndsWith("_idle") ? WrapMode.Loop : WrapMode.Once;
                return r;
            }

            /// <summary>
            /// Matches a clip by exact name or by the part after a '|', e.g. n = fist_idle matches
            /// Armature|fist_idle. Returns the first match or null.
            /// </summary>
            string Clip(string n) { foreach (AnimationState s in anim) if (s.name == n || s.name.EndsWith("|" + n)) return s.name; return null; }

            /// <summary>
            /// Poses the arms in the grip's idle and moves the item so its grip point lands on that
            /// grip's Anchor. It then reparents the item to Hand_R, keeping the world pose, so the
            /// item follows the hand bones. If the idle clip is missing, the item stays where Place
            /// put it.
            /// </summary>
            public void Hold(string id, GameObject item)
            {
                root.SetActive(true);
                var grip = GripOf(id);
                idle = Clip(grip + "_idle");
                if (idle == null) return;
                anim.Stop();
                anim.Play(idle);
                anim[idle].time = 0f;
                // Sample applies the first idle frame now, so Hand_R is already posed before the
                // item is parented to it.
                anim.Sample();
                var (min, max) = LocalBounds(item);
                var center = (min + max) / 2f;
                Vector3 held; // ponto do item que vai na mão, no espaço do sway
                switch (grip)
                {
                    case Grip.fist:
                        // Fist: a point 0.075 behind the box centre, along the item's own rotated
                        // forward axis.
                        held = center - item.transform.localRotation * Vector3.forward * 0.075f;
                        break;
                    case Grip.hang:
                        // Hang: the top of the box, 1 cm down. With max.y 0.05 and an Anchor y of
                        // -0.10, the item moves by -0.14 in y.
                        held = new Vector3(center.x, max.y - 0.01f, center.z);
                        break;
                    default:
                        // Hammer: the bottom of the box, raised 1.2 cm for chave and emf and 4 cm
                        // for every other item.
                        held = new Vector3(center.x, min.y + (id == "chave" || id == "emf" ? 0.012f : 0.04f), center.z);
                        break;
                }
                // The bounds are in sway space and the item's parent is sway, so this offset puts
                // the grip point exactly on the anchor.
                item.transform.localPosition += Anchor[(int)grip] - held;
                item.transform.SetParent(hand, true);
            }

            public void Use(string id)
            {
                // Returns early unless the id has a use clip, the rig contains it and an idle is
                // set. Otherwise it fades into the use clip over 0.05 s and queues a 0.15 s fade
                // back to idle.
                if (!UseClips.TryGetValue(id, out var clip) || (clip = Clip(clip)) == null || idle == null) return;
                anim.CrossFade(clip, 0.05f);
                anim.CrossFadeQueued(idle, 0.15f);
            }

            // Caixa do item no espaço do sway, pelos cantos dos bounds de cada mesh.
            (Vector3, Vector3) LocalBounds(GameObject m)
            {
                // Because of these ±1e9 seeds, an item with no active mesh returns min above max.
                var min = new Vector3(1e9f, 1e9f, 1e9f);
                var max = -min;
                foreach (var f in m.GetComponentsInChildren<MeshFilter>())
                {
                    if (!f.sharedMesh) continue;
                    var b = f.sharedMesh.bounds;
                    for (int c = 0; c < 8; c++)
                    {
                        // The bits of c choose the corner: bit 0 sets the x sign, (c & 2) - 1
                        // gives -1 or 1 for y, and (c & 4) / 2 - 1 does the same for z through
                        // integer division.
                        var corner = b.center + Vector3.Scale(b.extents,
                            new Vector3((c & 1) * 2 - 1, (c & 2) - 1, (c & 4) / 2 - 1));
                        // Corners go from mesh space through world space into sway space, so the
                        // item rotation and any child transforms are included.
                        var p = sway.InverseTransformPoint(f.transform.TransformPoint(corner));
                        min = Vector3.Min(min, p);
                        max = Vector3.Max(max, p);
                    }
                }
                return (min, max);
            }
        }
    }
}
