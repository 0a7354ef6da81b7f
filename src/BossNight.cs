/*
 * Runs a three-stage night event. The server advances the stages and every client renders them.
 * Begin resets the networked Stage, Seals and Ritual values, places the Aldric monster at the
 * altar and spawns up to three seal relics far from it. The server-side Update despawns seals that
 * are dropped at the altar. After three seals it fills Ritual while enough circles are occupied,
 * then moves to the escape stage and sends monsters hunting. StageRpc plays the stage-change
 * effects on each client, and Visuals draws the altar label, altar light and circle discs from the
 * replicated Stage.
 */
using System.Linq;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LorlaRia
{
    /// <summary>
    /// Noite de Aldric: três selos espalhados pelo mapa vão ao altar; depois os vivos seguram
    /// os círculos do ritual até completá-lo. Aldric desperta e todos fogem para a carroça.
    /// </summary>
    public class BossNight : NetworkBehaviour
    {
        /// <summary>
        /// Assigned in Awake to whichever instance woke last; other code reaches the event through
        /// it.
        /// </summary>
        public static BossNight I;
        public Transform altar;
        public Transform[] circles;

        public NetworkVariable<byte> Stage = new(0);    // 0 vago, 1 selos, 2 ritual, 3 fuga
        public NetworkVariable<byte> Seals = new(0);
        public NetworkVariable<float> Ritual = new(0);  // progresso do ritual (0..1)

        private Monster aldric;
        private TextMeshPro label;
        private GameObject[] discs;
        private Light altarLight;

        /// <summary>
        /// Active is true for any stage above zero; Escaped is true for stage 3 or higher.
        /// </summary>
        public bool Active => Stage.Value > 0;
        public bool Escaped => Stage.Value >= 3;

        private void Awake()
        {
            I = this;
        }

        public void Begin()
        {
            // Begin only has an effect on the server; clients change the state only through the
            // replicated variables.
            if (!IsServer) return;
            var gd = GameDirector.I;
            // Resetting all three values lets a second Begin start cleanly from the seal stage.
            Stage.Value = 1; Seals.Value = 0; Ritual.Value = 0;
            aldric = gd.SpawnMonster((int)MonsterKind.Aldric, 0f);
            if (aldric) aldric.TrailerPlace(altar.position, 270f, MState.Wander);
            // Seals reuse the relic prefab with that display name and fall back to the first
            // prefab in the list.
            var reliq = gd.relicPrefabs.FirstOrDefault(r => r.displayName == "Candelabro de Ouro")
                        ?? gd.relicPrefabs[0];
            // selos longe do altar, no chão e sob teto
            var spots = gd.relicSpots
                .Where(s => Vector3.Distance(s.position, altar.position) > 45f
                            && GameDirector.Grounded(s.position)
                            && Physics.Raycast(s.position + Vector3.up, Vector3.up, 8f, Layers.Env, QueryTriggerInteraction.Ignore))
                .OrderBy(_ => Random.value)
                .Take(3);
            // The query yields at most three spots, so fewer seals spawn when fewer spots pass the
            // distance, ground and roof tests.
            foreach (var s in spots)
            {
                // Each seal spawns 0.3 above its spot; Update later finds seals by a Title that
                // starts with "Selo".
                var r = gd.SpawnRelic(reliq, s.position + Vector3.up * 0.3f, Quaternion.identity);
                r.NameVar.Value = "Selo de Aldric";
                r.Value.Value = 0;
                r.Cursed.Value = true;
                r.fragility = 0f;
            }
        }

        public void End()
        {
            // Only Stage is cleared; Seals and Ritual keep their values until the next Begin
            // resets them.
            if (IsServer) Stage.Value = 0;
        }

        private void Update()
        {
            Visuals();
            // Visuals runs before the server check, so every client refreshes the display even
            // though only the server advances the stages.
            if (!IsServer || !Active || !GameDirector.IsNight) return;
            if (Stage.Value == 1)
            {
                // The loop walks a copy of Relic.All because seals are despawned inside it.
                foreach (var r in Relic.All.ToArray())
                {
                    if (!r.IsSpawned || !r.Title.StartsWith("Selo")) continue;
                    // A seal counts only after it is released (no holders) within 3.5 units of the
                    // altar.
                    if (r.HolderCount > 0) continue;
                    if (Vector3.Distance(r.transform.position, altar.position) > 3.5f) continue;
                    r.NetworkObject.Despawn();
                    Seals.Value++;
                    StageRpc(1, Seals.Value);
                    // The stage check sits outside the loop, so another seal at the altar in the
                    // same pass still despawns and raises Seals.
                    if (Seals.Value >= 3)
                    {
                        Stage.Value = 2;
                        StageRpc(2, 0);
                    }
                }
                return;
            }
            if (Stage.Value == 2)
            {
                var alive = PlayerController.All.Where(p => p.Alive).ToList();
                // For example, 2 living players with 4 circles need 2 held circles, and 6 players
                // need all 4. With nobody alive the rule still asks for 1 circle, which no one can
                // hold.
                int need = Mathf.Clamp(alive.Count, 1, circles.Length);
                int held = circles.Count(c => alive.Any(p => Vector3.Distance(p.transform.position, c.position) < 1.5f));
                // While the circles are held, progress fills in 15 seconds; otherwise a full bar
                // drains in 40 seconds. For example, from 0.5 it takes 7.5 more seconds of holding
                // to finish.
                Ritual.Value = Mathf.Clamp01(Ritual.Value + (held >= need ? Time.deltaTime / 15f : -Time.deltaTime / 40f));
                if (Ritual.Value >= 1f)
                {
                    Stage.Value = 3;
                    StageRpc(3, 0);
                    if (aldric) aldric.Enrage();
                    // Each monster independently picks a random living player to hunt; nobody is
                    // targeted when all players are dead.
                    foreach (var m in Monster.All)
                    {
                        if (alive.Count > 0) m.ForceHunt(alive[Random.Range(0, alive.Count)]);
                    }
                }
            }
        }

        public string Objective()
        {
            // Stage 0 and any unknown stage return an empty objective.
            return Stage.Value switch
            {
                1 => $"Levem os <color=#9146ff>Selos de Aldric</color> ao altar da capela (leste): {Seals.Value}/3",
                2 => $"Fiquem nos círculos do ritual: <color=#e3c06a>{Mathf.RoundToInt(Ritual.Value * 100f)}%</color>",
                3 => "<color=#ff2b3d>FUJAM! Todos para a carroça!</color>",
                _ => ""
            };
        }

        /// <summary>
        /// Runs on the host and every client; stage 1 shows the seal count, stage 2 the ritual
        /// card, and any other value the awakening card.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        private void StageRpc(byte stage, byte seals)
        {
            ScreenFX.Shake(0.35f, 1.5f);
            ScreenFX.Glitch(0.8f);
            Sfx.UI("aldric_rugido", 1f);
            string t = stage switch
            {
                1 => $"SELO {seals}/3",
                2 => "O RITUAL",
                _ => "ALDRIC DESPERTOU"
            };
            string m = stage switch
            {
                1 => "O altar bebe o selo. Aldric sente.",
                2 => "Fiquem nos círculos. Não saiam.",
                _ => "Corram para a carroça. Agora."
            };
            Hud.Card(t, m, true);
        }

        /// <summary>
        /// The first call with an altar assigned lazily builds the label, the altar light and one
        /// disc per circle; later calls only update them.
        /// </summary>
        private void Visuals()
        {
            if (!altar) return;
            var gd = GameDirector.I;
            bool on = gd && gd.CurPhase.Value == Phase.Night && Active;
            if (label == null)
            {
                var go = new GameObject("AltarLabel");
                go.layer = 2;
                go.transform.position = altar.position + Vector3.up * 3f;
                label = go.AddComponent<TextMeshPro>();
                label.font = UIKit.Fell;
                label.fontSize = 5f;
                label.alignment = TextAlignmentOptions.Center;
                label.rectTransform.sizeDelta = new Vector2(8, 2);
                altarLight = new GameObject("AltarLight").AddComponent<Light>();
                altarLight.transform.position = altar.position + Vector3.up * 2f;
                altarLight.type = LightType.Point;
                altarLight.range = 9f;
                altarLight.color = new Color(0.9f, 0.1f, 0.15f);
                // Each disc is a flat unlit cylinder with its collider removed, plus a child point
                // light and its own material.
                discs = circles.Select(c =>
                {
                    var disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    Destroy(disc.GetComponent<Collider>());
                    disc.transform.position = c.position + Vector3.up * 0.03f;
                    disc.transform.localScale = new Vector3(2.4f, 0.01f, 2.4f);
                    var mat = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
                    mat.SetColor("_BaseColor", new Color(0.45f, 0.1f, 0.6f));
                    disc.GetComponent<Renderer>().sharedMaterial = mat;
                    var glow = new GameObject("L").AddComponent<Light>();
                    glow.transform.SetParent(disc.transform, false);
                    glow.transform.position = c.position + Vector3.up;
                    glow.type = LightType.Point;
                    glow.range = 3f;
                    glow.intensity = 2f;
                    glow.color = UIKit.Twitch;
                    return disc;
                }).ToArray();
            }
            // The pulse oscillates between 0.4 and 1.0 and drives both the label alpha and the
            // light intensity.
            float pulse = 0.7f + 0.3f * Mathf.Sin(Time.time * 3f);
            label.enabled = on && Stage.Value < 3;
            label.text = Stage.Value == 1 ? "ALTAR\n<size=60%>tragam os selos</size>" : "O RITUAL";
            label.color = new Color(0.95f, 0.25f, 0.3f, pulse);
            var cam = Camera.main;
            if (cam)
            {
                label.transform.rotation = cam.transform.rotation;
                // The label copies the camera rotation and scales with distance over 8, clamped to
                // 0.6–5; at 16 units away the scale is 2.
                label.transform.localScale = Vector3.one * Mathf.Clamp(Vector3.Distance(cam.transform.position, label.transform.position) / 8f, 0.6f, 5f);
            }
            altarLight.enabled = on;
            altarLight.intensity = 3f + 3f * pulse;
            // Discs show only during the ritual stage at night.
            foreach (var d in discs) d.SetActive(on && Stage.Value == 2);
        }
    }
}
