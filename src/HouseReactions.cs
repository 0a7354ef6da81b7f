/*
 * Handles voice commands on the server during the night, chooses the effect and its cooldown, then
 * calls RPCs so every client and the host play the sound, screen effect and toast. NewNight picks
 * a new forbidden word and resets the per-player mirror tallies and forbidden-word cooldowns.
 * OnVoice dispatches each event to a branch with its own timer: a shared one for the girl and for
 * naming a monster, per player for the forbidden word, and per mirror for the mirror ritual.
 * Mirror components add themselves to a static list while enabled, and the mirror command searches
 * that list for the one the player faces.
 */
using System.Collections;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LorlaRia
{
    /// <summary>
    /// Reações da casa aos comandos por voz. O servidor decide e avisa os clientes por RPC.
    /// </summary>
    public class HouseReactions : NetworkBehaviour
    {
        /// <summary>
        /// Set in Awake, so the last instance to wake up is the one stored here.
        /// </summary>
        public static HouseReactions I;
        static readonly string[] Words = { "corre", "socorro", "cuidado", "rapido", "aqui", "olha", "calma", "vem", "pega", "porta" };
        static readonly int RevealId = Shader.PropertyToID("_SA_Reveal");
        /// <summary>
        /// Written only by NewNight on the server and read by clients through replication.
        /// </summary>
        public NetworkVariable<FixedString32Bytes> Forbidden = new NetworkVariable<FixedString32Bytes>();

        /// <summary>
        /// Per client id: how many mirror calls have piled up, and the time the current 20-second
        /// window began.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<ulong, (int count, float t)> mirrorCount = new();
        readonly System.Collections.Generic.Dictionary<ulong, float> forbiddenCd = new();
        /// <summary>
        /// Keyed by mirror and not cleared in NewNight, so a mirror's 120-second lockout carries
        /// over into the next night.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<Mirror, float> mirrorCd = new();

        void Awake() { I = this; }

        public void NewNight()
        {
            if (!IsServer) return;
            // Palavra Proibida: cada noite a casa "ouve" uma palavra que sai naturalmente
            // numa conversa de investigação.
            var w = Words[UnityEngine.Random.Range(0, Words.Length)];
            Forbidden.Value = w;
            mirrorCount.Clear(); forbiddenCd.Clear();
            TwitchChat.Say($"🤫 A Palavra Proibida desta noite é \"{w}\". Torçam pra alguém falar.");
        }

        /// <summary>
        /// Time.time deadlines shared by all players, so one player's use blocks everyone else.
        /// </summary>
        float nextChild, nextName;

        // comando por voz só vale durante a Noite.
        public void OnVoice(PlayerController p, VoiceEvt e, int arg)
        {
            if (!IsServer || !GameDirector.IsNight || p == null || !p.Alive) return;
            switch (e)
            {
                case VoiceEvt.Brincar:
                    if (Time.time < nextChild) break;
                    nextChild = Time.time + 75f;                              // cooldown compartilhado entre jogadores
                    StartCoroutine(Child(p));
                    break;
                case VoiceEvt.Espelho:
                    Mirror(p, arg);
                    break;
                case VoiceEvt.Proibida:
                    // A per-player 25-second cooldown: said at t=100, the word is ignored until
                    // t=125.
                    if (forbiddenCd.TryGetValue(p.OwnerClientId, out var fT) && Time.time < fT) break;
                    forbiddenCd[p.OwnerClientId] = Time.time + 25f;
                    // The scream is placed 2.5 m behind the speaker and 1.4 m up, so it sounds
                    // from behind them.
                    var forbWhere = p.transform.position - p.transform.forward * 2.5f + Vector3.up * 1.4f;
                    Noise.Emit(p.transform.position, 30f, true);
                    p.Stats.noise += 30f;
                    ScareRpc(forbWhere, $"<color=#ff2b3d>{p.Name} disse a Palavra Proibida.</color> A casa inteira ouviu.");
                    break;
                case VoiceEvt.Pergunta:
                    EntityDirector.I?.Ask(p);
                    break;
                case VoiceEvt.NomeMonstro: // o id da variante vem no arg
                    if (Time.time < nextName) break;
                    // Picks the first monster of the named kind that isn't hunting; if there is
                    // none, the cooldown below is not used up.
                    var any = Monster.All.FirstOrDefault(x => (int)x.kind == arg && !x.IsHunting);
                    if (!any) break;
                    nextName = Time.time + 15f;
                    any.TrailerWalkTo(p.transform.position);
                    break;
            }
        }

        IEnumerator Child(PlayerController p)
        {
            var gd = GameDirector.I;
            var head = p.head.position;
            var fwd = p.transform.forward;
            // menina aparece PERTO de relíquia ou monstro — fallback: atrás da vítima.
            var spot = p.transform.position - fwd * 4f;                                  // fallback
            // Sorting by a random key shuffles relic and monster spots, and the first one that
            // passes the checks wins.
            foreach (var t in gd.relicSpots.Concat(gd.monsterSpots).OrderBy(_ => UnityEngine.Random.value))
            {
                var d = t.position + Vector3.up - head;
                // The spot must be 6 to 13 m from the head and within 45° of facing: 8 m ahead at
                // 30° passes, 14 m fails.
                if (d.magnitude < 6f || d.magnitude > 13f || Vector3.Angle(fwd, d) > 45f)
                    continue;
                if (Physics.Raycast(head, d.normalized, d.magnitude, Layers.Env, QueryTriggerInteraction.Ignore)) continue;   // parede no caminho → desiste
                spot = t.position; break;
            }
            // The player's position is sent so that each client turns the girl to face them.
            ChildRpc(spot, p.transform.position);
            // 2.8 s equals ChildVisual's 1.6 s pause plus its 1.2 s run, so the outcome lands as
            // she vanishes.
            yield return new WaitForSeconds(2.8f);
            if (UnityEngine.Random.value < 0.5f)
            {
                // deixa um presente.
                var gift = gd.relicPrefabs.FirstOrDefault(r => r.size == RelicSize.P);
                // With no small relic prefab, nothing spawns but the gift toast below is still
                // sent.
                if (gift)
                {
                    var obj = gd.SpawnRelic(gift, spot + Vector3.up * 0.3f, Quaternion.identity);
                    obj.NameVar.Value = "Presente da Menina";
                    obj.Value.Value = 120;               // $ fixo baixo
                }
                ToastRpc("A menina deixou um presente.");
            }
            else
            {
                Noise.Emit(spot, 24f, false);
                ToastRpc("A menina foi contar pra alguém.");
            }
        }

        void Mirror(PlayerController p, int count)
        {
            // The look direction is rebuilt from the networked pitch and the body yaw, because the
            // transform alone has no pitch.
            var dir = Quaternion.Euler(p.Pitch.Value, p.transform.eulerAngles.y, 0f) * Vector3.forward;
            // Takes the first registered mirror within 3.5 m and 40° of that direction.
            var mirror = LorlaRia.Mirror.All.FirstOrDefault(m =>
            {
                var to = m.transform.position - p.head.position;
                return to.magnitude < 3.5f && Vector3.Angle(dir, to) < 40f;
            });
            if (!mirror) return;
            if (mirrorCd.TryGetValue(mirror, out var t) && Time.time < t) return;
            var id = p.OwnerClientId;
            // A missing entry gives the default (0, 0), which starts a fresh tally.
            mirrorCount.TryGetValue(id, out var v);
            // Calls within 20 s of the window start add up: 1 at t=10 gives (1,10), 1 at t=15
            // gives (2,10), 1 at t=25 gives 3 and triggers; at t=31 it would restart as (1,31).
            var c = (Time.time - v.t < 20f ? v.count : 0) + count;
            // The start time is reset only when the tally restarted, that is, when c equals the
            // count just added.
            mirrorCount[id] = (c, c == count ? Time.time : v.t);
            if (c < 3)
            {
                WhisperRpc(mirror.transform.position);    // a cada comando um sussurro
                return;
            }
            mirrorCount.Remove(id);
            mirrorCd[mirror] = Time.time + 120f;
            MirrorRpc(mirror.transform.position, p.Name);
            // Reuses any Dama already in play, otherwise spawns one; if neither gives a monster,
            // the hunt is skipped.
            var dama = Monster.All.FirstOrDefault(m => m.kind == MonsterKind.Dama) ?? GameDirector.I.SpawnMonster((int)MonsterKind.Dama, 0f);
            if (dama)
            {
                var spot = p.transform.position - p.transform.forward * 3f;
                // Snaps the point 3 m behind the player onto the NavMesh within 3 m, otherwise the
                // raw point is kept.
                if (NavMesh.SamplePosition(spot, out var hit, 3f, NavMesh.AllAreas)) spot = hit.position;
                dama.TrailerPlace(spot, p.transform.eulerAngles.y, MState.Wander);
                dama.ForceHunt(p);
            }
        }
        // menina espectral: visual + áudio em todos os clientes e no host.
        [Rpc(SendTo.ClientsAndHost)]
        void ChildRpc(Vector3 at, Vector3 lookAt)
        {
            // Runs locally on each receiver, so each one builds its own non-networked clone.
            StartCoroutine(ChildVisual(at, lookAt));
        }
        // clone do prefab com tudo desligado menos o Animator → 1.6s parada → corre 1.2s → some na fumaça.
        IEnumerator ChildVisual(Vector3 at, Vector3 lookAt)
        {
            var gd = GameDirector.I; if (!gd || gd.monsterPrefabs.Length == 0) yield break;
            var go = Object.Instantiate(gd.monsterPrefabs[(int)MonsterKind.Dama].gameObject, at, Quaternion.LookRotation(Flat(lookAt - at)));
            // Only the root's behaviours are switched off, while colliders are disabled on all
            // children, leaving a purely visual copy.
            foreach (var b in go.GetComponents<Behaviour>()) if (b is not Animator) b.enabled = false;
            foreach (var c in go.GetComponentsInChildren<Collider>()) c.enabled = false;
            go.transform.localScale = Vector3.one * 0.62f;   // menor que o adulto
            var anim = go.GetComponentInChildren<Animator>();
            Sfx.At("crianca_risada", at + Vector3.up, 1f, 30f);
            yield return new WaitForSeconds(1.6f);
            var away = Flat(at - lookAt).normalized;
            go.transform.rotation = Quaternion.LookRotation(away);
            if (anim) { anim.SetFloat("MoveSpeed", 3f); anim.SetInteger("CurrentGait", 2); anim.SetBool("MovementInputHeld", true); anim.SetBool("IsStopped", false);
                        anim.SetFloat("IsStrafing", 1f); anim.SetFloat("StrafeDirectionZ", 1f); anim.SetFloat("ForwardStrafe", 1f); anim.SetBool("IsGrounded", true); }
            // Moves at 3 m/s for about 1.2 s, roughly 3.6 m directly away from the player.
            for (float t = 0; t < 1.2f; t += Time.deltaTime) { go.transform.position += away * 3f * Time.deltaTime; yield return null; }
            Sfx.At("crianca_risada", go.transform.position, 0.8f, 25f);
            FX.Spawn("FX_Smoke_Black_Small_01", go.transform.position + Vector3.up, 4f);
            Object.Destroy(go);
        }
        /// <summary>
        /// Removes height, and falls back to forward when the result is near zero so that
        /// LookRotation gets a usable direction.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0; return v.sqrMagnitude < 0.001f ? Vector3.forward : v; }
        [Rpc(SendTo.ClientsAndHost)]
        void ScareRpc(Vector3 at, string msg)
        {
            Sfx.At("reacao_grito", at, 1f, 25f);
            ScreenFX.Glitch(0.4f);
            Hud.Toast(msg);
        }
        [Rpc(SendTo.ClientsAndHost)]
        void WhisperRpc(Vector3 at) => Sfx.At("morwen_sussurro", at, 0.7f, 8f);
        [Rpc(SendTo.ClientsAndHost)]
        void MirrorRpc(Vector3 at, string who)
        {
            Sfx.At("reliquia_quebra", at, 1f, 30f);
            Sfx.At("morwen_sussurro", at, 1f, 20f);
            Sfx.At("dama_grito", at, 1f, 40f);
            ScreenFX.Glitch(1);
            ScreenFX.Shake(0.3f, 0.8f);
            Hud.Toast($"<color=#8fa8c8>Lady Morwen respondeu a {who}.</color> As relíquias brilham… e alguém está atrás de você.");
            // The reveal runs on each client for 25 s.
            StartCoroutine(Reveal(25f));
        }
        IEnumerator Reveal(float seconds)
        {
            Shader.SetGlobalFloat(RevealId, 1f);
            yield return new WaitForSeconds(seconds - 3f);
            // The value holds at 1 for 22 s, then fades linearly over 3 s, reaching 0.5 halfway
            // through the fade.
            for (float t = 0; t < 3f; t += Time.deltaTime) { Shader.SetGlobalFloat(RevealId, 1f - t / 3f); yield return null; }
            // The fade loop can exit just short of t = 3, so the value is set to exactly 0 here.
            Shader.SetGlobalFloat(RevealId, 0);
        }
        [Rpc(SendTo.ClientsAndHost)]
        void ToastRpc(string msg) => Hud.Toast(msg);
    }

    // Espelho no mundo — registra-se em All enquanto ativo.
    public class Mirror : MonoBehaviour
    {
        /// <summary>
        /// A static registry filled by OnEnable and emptied by OnDisable, so it holds only enabled
        /// mirrors.
        /// </summary>
        public static readonly System.Collections.Generic.List<Mirror> All = new();
        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }
    }
}
