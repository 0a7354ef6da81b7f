/*
 * Keeps per-door open, locked and anomaly flags in network lists indexed by position in the doors
 * array, and drives each Door's visual state from the open list. On spawn the server fills the
 * lists, every peer applies the current states, and later changes to the open list reach the
 * matching door through a list-change handler. Clients ask the server to toggle or unlock a door
 * through RPCs that check the index and the secret and lock rules before writing, and sounds then
 * play on clients. Server helpers re-roll doors each night, shuffle them, set them or slam them. A
 * static table pairs each entity index with three evidence types.
 */
using UnityEngine;
using Unity.Netcode;
using System.Linq;

namespace LorlaRia
{
    public class DoorSystem : NetworkBehaviour
    {
        public static DoorSystem I;
        public Door[] doors;
        NetworkList<bool> open;
        NetworkList<bool> locked;
        NetworkList<bool> anomaly;

        /// <summary>
        /// Each door's index is set to its array slot, so a door and its list entries share one
        /// index. The lists are created here so they exist before the object spawns.
        /// </summary>
        void Awake() { I = this; open = new(); locked = new(); anomaly = new(); for (int i = 0; i < doors.Length; i++) doors[i].index = i; }

        public override void OnNetworkSpawn()
        {
            // Fills the lists only when their size does not match the door count, so a respawn
            // keeps the states already stored. Secret doors start closed, and other doors open
            // with a chance of 0.35.
            if (IsServer && open.Count != doors.Length)
            {
                open.Clear(); locked.Clear(); anomaly.Clear();
                for (int i = 0; i < doors.Length; i++)
                { open.Add(!doors[i].secret && Random.value < .35f); locked.Add(false); anomaly.Add(false); }
            }
            // Bounded by both lengths, so a peer whose list size differs from the door array never
            // indexes past either one.
            for (int i = 0; i < open.Count && i < doors.Length; i++) doors[i].SetOpen(open[i], true);
            open.OnListChanged += OnOpenChanged;
        }

        // Unhooked on despawn, so a later spawn hooks it once again and not twice.
        public override void OnNetworkDespawn() => open.OnListChanged -= OnOpenChanged;

        /// <summary>
        /// Events whose index falls outside either collection are ignored.
        /// </summary>
        void OnOpenChanged(NetworkListEvent<bool> e) { if (e.Index >= 0 && e.Index < doors.Length && e.Index < open.Count) doors[e.Index].SetOpen(open[e.Index]); }

        /// <summary>
        /// An out-of-range index reads as false instead of throwing.
        /// </summary>
        public bool IsOpen(int i) => i >= 0 && i < open.Count && open[i];
        public bool IsLocked(int i) => i >= 0 && i < locked.Count && locked[i];
        public bool IsAnomaly(int i) => i >= 0 && i < anomaly.Count && anomaly[i];

        [Rpc(SendTo.Server)]
        public void ToggleRpc(int i, bool viaButton = false, RpcParams rp = default)
        {
            if (i < 0 || i >= open.Count) return;
            // A secret door moves only through the button path. On a locked door, only the sender
            // hears the locked sound, through a temporary single-client target.
            if (doors[i].secret && !viaButton) return;
            if (locked[i]) { LockedRpc(doors[i].Center, RpcTarget.Single(rp.Receive.SenderClientId, RpcTargetUse.Temp)); return; }
            // Writing the list raises OnOpenChanged on every peer, which moves the door.
            open[i] = !open[i];
            if (doors[i].secret) SecretRpc(doors[i].Center);
        }

        [Rpc(SendTo.Server)]
        public void UnlockRpc(int i, bool withKey, RpcParams rp = default)
        {
            // Already-unlocked doors and senders with no player object are ignored.
            if (i < 0 || i >= locked.Count || !locked[i]) return;
            if (!NetworkManager.ConnectedClients.TryGetValue(rp.Receive.SenderClientId, out var c) || !c.PlayerObject) return;
            var pc = c.PlayerObject.GetComponent<PlayerController>();
            // The key path uses up a Chave. The crowbar path only needs one held, but it makes a
            // noise of radius 12 at the door. Either way the door ends unlocked and open.
            if (withKey) { if (!pc.Inv.ConsumeServer(ToolId.Chave)) return; }
            else
            {
                if (pc.Inv.Has(ToolId.PeDeCabra) == 0) return;
                Noise.Emit(doors[i].Center, 12f); // estouro
            }
            locked[i] = false; open[i] = true;
            UnlockedRpc(doors[i].Center, withKey);
        }

        public void NightSetup(Vector3 carriage)
        {
            if (!IsServer) return;
            for (int i = 0; i < doors.Length; i++)
            {
                // Doors within 22 units of the carriage are never locked. Secret doors are never
                // locked or opened. Far doors lock with a chance of 0.22.
                bool near = Vector3.Distance(doors[i].Center, carriage) < 22f;
                locked[i] = !doors[i].secret && !near && Random.value < .22f;
                open[i] = !doors[i].secret && !locked[i] && Random.value < .35f;
                anomaly[i] = false;
            }
            // Picks up to three anomaly doors at random from non-secret, unlocked doors and skips
            // repeats. The cap of 50 tries means fewer are picked when few doors qualify.
            for (int k = 0, t = 0; k < 3 && t < 50; t++)
            {
                int i = Random.Range(0, doors.Length);
                if (!doors[i].secret && !locked[i] && !anomaly[i]) { anomaly[i] = true; k++; }
            }
        }

        [Rpc(SendTo.SpecifiedInParams)] void LockedRpc(Vector3 at, RpcParams rp) { Sfx.At("porta_fecha", at, .6f, 10f, .08f); }
        [Rpc(SendTo.ClientsAndHost)] void UnlockedRpc(Vector3 at, bool key) { Sfx.At(key ? "lanterna_click" : "reliquia_impacto_forte", at, 1f, 25f); }
        [Rpc(SendTo.ClientsAndHost)] void SecretRpc(Vector3 at) { Sfx.At("sig_armadura", at, .8f, 20f); ScreenFX.Shake(.1f, .6f); }

        // ---- usos servidor ----
        public void SetServer(int i, bool value) { if (IsServer && i >= 0 && i < open.Count && open[i] != value) { open[i] = value; } }
        /// <summary>
        /// Secret and locked doors keep their current state.
        /// </summary>
        public void ShuffleServer(float openChance) { if (!IsServer) return; for (int i = 0; i < open.Count; i++) if (!doors[i].secret && !locked[i]) open[i] = Random.value < openChance; }
        public int Nearest(Vector3 pos, float radius, bool? wantOpen = null)
        {
            // Squared distances avoid square roots. With radius 5, bd starts at 25, so a door 4
            // units away (16) qualifies. A door exactly at the radius does not. The result is -1
            // when no door matches.
            int best = -1; float bd = radius * radius;
            for (int i = 0; i < doors.Length; i++)
            {
                if (wantOpen.HasValue && IsOpen(i) != wantOpen.Value) continue;
                float d = (doors[i].transform.position - pos).sqrMagnitude;
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        [Rpc(SendTo.ClientsAndHost)]
        void SlamRpc(Vector3 at) { Sfx.At("porta_bate", at, 1f, 35f); }

        public void SlamNearest(Vector3 pos, float radius)
        {
            int i = Nearest(pos, radius);
            if (i < 0) return;
            // Flips the nearest door whatever its lock or secret state, and makes a noise of
            // radius 10.
            open[i] = !open[i]; Noise.Emit(doors[i].transform.position, 10f);
            SlamRpc(doors[i].transform.position);
        }

    }

    /// <summary>
    /// Row order in Clues matches Names, Hints and the EntityType value cast in Has.
    /// </summary>
    public static class Entities
    {
        //            EMF  Frio Escrita Grava Pegadas Orbs
        public static readonly Evidence[][] Clues = {
            new[]{Evidence.EMF, Evidence.Pegadas, Evidence.Gravador},      // 0 Poltergeist
            new[]{Evidence.Frio, Evidence.Orbes, Evidence.Gravador},       // 1 Banshee
            new[]{Evidence.EMF, Evidence.Frio, Evidence.Escrita},          // 2 Sombra
            new[]{Evidence.Gravador, Evidence.Pegadas, Evidence.Orbes},    // 3 Eco
            new[]{Evidence.Frio, Evidence.Escrita, Evidence.Pegadas},      // 4 Faminto
            new[]{Evidence.EMF, Evidence.Orbes, Evidence.Escrita},         // 5 Apagador
            new[]{Evidence.EMF, Evidence.Frio, Evidence.Orbes},            // 6 Possessor
            new[]{Evidence.Escrita, Evidence.Gravador, Evidence.Frio},     // 7 Viúva
        };
        public static readonly string[] Names = {
            "Poltergeist", "Banshee", "Sombra", "Eco", "Faminto", "Apagador", "Possessor", "Viúva" };
        public static readonly string[] Hints = {
            "Arremessa objetos e bate portas.", "Escolhe alguém e grita perto dessa pessoa.",
            "Tímida: quase não age com o grupo junto.", "Imita passos e vozes que não existem.",
            "Deixa os monstros mais rápidos.", "Apaga as velas perto de onde mora.",
            "Acorda armaduras perto do quarto dela.", "Fecha as portas em volta do quarto." };
        public static readonly string[] EvidenceNames = { "EMF nível 5", "Frio abaixo de zero", "Escrita no diário",
                                                          "Resposta no gravador", "Pegadas sob UV", "Orbes na câmera" };
        public static bool Has(EntityType t, Evidence e) => System.Array.Exists(Clues[(int)t], x => x == e);
    }
}
