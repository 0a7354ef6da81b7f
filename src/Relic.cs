/*
 * A networked physics object that players carry, throw and damage. Its value, holder count, name
 * and curse state are replicated through network variables. Players join and leave through
 * AddHolder and RemoveHolder, which set damping and ownership. FixedUpdate then steers the body: a
 * client owner pulls it to the local hand through ClientHold, while the server applies deferred
 * velocities, partial gravity, curse noise, and either a firm solo hold or a shared pull scaled by
 * available hands. Owner collisions feed Impact, which lowers the value, credits damage, emits
 * noise and despawns the object once it breaks.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;

namespace LorlaRia
{
    [RequireComponent(typeof(Rigidbody))]
    public class Relic : NetworkBehaviour
    {
        /// <summary>
        /// Size sets the hands needed and the body mass. It also decides whether a single carrier
        /// holds at the centre and takes ownership, which happens for P and M only.
        /// </summary>
        public RelicSize size;
        public string displayName = "Relíquia";   // nome padrão; o nome em jogo vem pela rede (NameVar)
        public int baseValue = 50;
        public float fragility = 1;

        /// <summary>
        /// The current value, replicated. Impact lowers it and clamps it at zero.
        /// </summary>
        public NetworkVariable<int> Value = new(0);
        /// <summary>
        /// Mirrors holders.Count as a byte. AddHolder caps the count at four. Changes to it switch
        /// the collider layer.
        /// </summary>
        public NetworkVariable<byte> Holders = new();
        public NetworkVariable<FixedString64Bytes> NameVar = new();
        public NetworkVariable<bool> Cursed = new();          // Espelho: carga que sussurra
        /// <summary>
        /// Server time of the next whisper, spaced 3 s apart.
        /// </summary>
        private float nextCurse;

        [HideInInspector] public bool fake;                   // Burlão: obra falsa
        [HideInInspector] public byte origin;                 // Vivalma: de que instituição
        [HideInInspector] public ulong lastHolderClient = ulong.MaxValue; // último cliente que segurou
        public string Title => NameVar.Value.IsEmpty ? displayName : NameVar.Value.ToString();
        public int HolderCount => Holders.Value;
        /// <summary>
        /// G needs 2 hands, Enorme needs 3, and every other size needs 1.
        /// </summary>
        public int HandsRequired => size switch { RelicSize.G => 2, RelicSize.Enorme => 3, _ => 1 };

        // Nunca exige mais mãos do que jogadores vivos; com carrinho, obras grandes pedem 1 mão a menos
        public int HandsRequiredNow => Mathf.Clamp(PlayerController.AliveCount, 1, HandsRequired);
        /// <summary>
        /// Worked example: an Enorme with 4 players alive has HandsRequiredNow 3, and 2 with a
        /// cart. With 1 player alive it needs 1 either way, since Max keeps it at least 1. P and M
        /// ignore the cart.
        /// </summary>
        public int HandsWithCart(bool cart) =>
            size >= RelicSize.G && cart ? Mathf.Max(1, HandsRequiredNow - 1) : HandsRequiredNow;
        public IEnumerable<PlayerController> HolderList => holders.Keys;

        // Todas as obras presentes na rede
        public static readonly List<Relic> All = new();

        /// <summary>
        /// For each player, the grab point in object space and the object's rotation relative to
        /// that player's yaw at grab time.
        /// </summary>
        private readonly Dictionary<PlayerController, Hold> holders = new();

        private class Hold { public Vector3 local; public Quaternion rel; }
        /// <summary>
        /// The client-owner counterpart of Hold.rel, captured when ownership arrives and used by
        /// ClientHold.
        /// </summary>
        private Quaternion localRel = Quaternion.identity;

        private Rigidbody rb;
        /// <summary>
        /// An impulse deferred when a non-owner returns ownership. The server FixedUpdate applies
        /// it once the body is not kinematic.
        /// </summary>
        private Vector3? pendingVel;
        /// <summary>
        /// lastHit spaces impacts 0.3 s apart, and spawnTime gives a 2 s grace after spawning.
        /// </summary>
        private float lastHit, spawnTime;
        private string hitBy;
        private Renderer[] rends;
        private MaterialPropertyBlock mpb;
        private static readonly int HoverId = Shader.PropertyToID("_Hover");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        private void Awake()
        {
            rb = GetComponent<Rigidbody>();
            rends = GetComponentsInChildren<Renderer>();
            mpb = new MaterialPropertyBlock();
        }

        public override void OnNetworkSpawn()
        {
            All.Add(this);
            spawnTime = Time.time;
            // The handler follows later count changes, and the call right after it applies the
            // current value on spawn.
            Holders.OnValueChanged += (_, n) => SetLayer(n > 0 ? Layers.RelicHeld : Layers.Relic);
            SetLayer(Holders.Value > 0 ? Layers.RelicHeld : Layers.Relic);
            // Mass is 3 for P, 8 for M, 25 for G and 80 for any other size.
            rb.mass = size switch { RelicSize.P => 3, RelicSize.M => 8, RelicSize.G => 25, _ => 80 };
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous dynamic detection keeps fast thrown objects from passing through thin
            // colliders.
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            // Espelho: carga amaldiçoada ganha cor
            Cursed.OnValueChanged += (_, c) => Tint(c);
            Tint(Cursed.Value);
        }
        private void Tint(bool cursed)
        {
            if (!cursed) return; // renderer fica com a cor definida na cena
            foreach (var r in rends)
                if (r)
                {
                    r.GetPropertyBlock(mpb);
                    mpb.SetColor(ColorId, new Color(0.75f, 0.3f, 1f));
                    r.SetPropertyBlock(mpb);
                }
        }

        public override void OnNetworkDespawn() => All.Remove(this);

        public override void OnGainedOwnership()
        {
            // Guarda o giro relativo ao portador no momento em que a posse chega
            var p = PlayerController.Local;
            // The server holds through Hold.rel instead. A client stores the rotation relative to
            // the local player's yaw, so the object turns with that player.
            if (!IsServer && p) localRel = Quaternion.Inverse(Yaw(p)) * rb.rotation;
        }

        // Referência horizontal do portador: o giro com o mouse entra como
        // deslocamento relativo
        private static Quaternion Yaw(PlayerController p) =>
            Quaternion.Euler(0, p.transform.eulerAngles.y, 0);

        private void SetLayer(int layer)
        {
            foreach (var c in GetComponentsInChildren<Collider>(true))
                c.gameObject.layer = layer;
        }

        // Teletransporte (Fura-Fila/Espelho): o dono move direto; os demais pedem ao servidor
        public void Warp(Vector3 pos)
        {
            if (IsOwner) DoWarp(pos);
            else WarpRpc(pos);
        }
        [Rpc(SendTo.Server)]
        private void WarpRpc(Vector3 pos)
        {
            // The server moves the object only if it owns it; when a client owns it, this RPC does
            // nothing.
            if (IsOwner) DoWarp(pos);
        }
        private float warpGrace;
        private void DoWarp(Vector3 pos)
        {
            // For 0.6 s, FixedUpdate and FirmHold skip their distance checks, so the jump does not
            // count as the arm stretching too far.
            warpGrace = Time.time + 0.6f; // interpolação ainda alcança as poses antigas por um instante
            rb.position = pos;
            transform.position = pos;
            rb.linearVelocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            // NetworkTransform.Teleport makes remote copies snap to the new pose instead of
            // interpolating toward it.
            GetComponent<NetworkTransform>()?.Teleport(pos, transform.rotation, transform.localScale);
        }

        public void SetHover(bool on)
        {
            foreach (var r in rends)
                if (r)
                {
                    r.GetPropertyBlock(mpb);
                    mpb.SetFloat(HoverId, on ? 1 : 0);
                    r.SetPropertyBlock(mpb);
                }
        }

        /// <summary>
        /// Returns false for a fifth holder or a player already holding. Otherwise it records the
        /// grab and makes the object heavily damped.
        /// </summary>
        public bool AddHolder(PlayerController p, Vector3 localPoint)
        {
            if (holders.Count >= 4 || holders.ContainsKey(p)) return false;
            // Obra pequena é segurada pelo centro; peça grande, de onde o jogador pegou
            holders[p] = new Hold
            {
                local = size <= RelicSize.M ? rb.centerOfMass : localPoint,
                rel = Quaternion.Inverse(Yaw(p)) * rb.rotation
            };
            // Impact credits damage to this client when nobody is holding.
            lastHolderClient = p.OwnerClientId;
            Holders.Value = (byte)holders.Count;
            // Segurada: amortecimento alto
            rb.linearDamping = 2f;
            rb.angularDamping = 6f;
            // The first holder of a P or M object takes ownership unless they are the server
            // client, and their client then drives it through ClientHold. Any other case returns
            // ownership to the server when it is not already the owner. For example, when a second
            // player grabs an M object, the first player loses ownership.
            if (holders.Count == 1 && size <= RelicSize.M && p.OwnerClientId != NetworkManager.ServerClientId)
                NetworkObject.ChangeOwnership(p.OwnerClientId);
            else if (!IsOwner)
                NetworkObject.RemoveOwnership();
            return true;
        }

        public void RemoveHolder(PlayerController p, Vector3 throwDir, Vector3 handoffVel)
        {
            // Players who are not holding are ignored.
            if (!holders.Remove(p)) return;
            Holders.Value = (byte)holders.Count;
            if (holders.Count == 0)
            {
                // Free-flight damping is restored only when the last holder leaves.
                rb.linearDamping = 0.05f;
                rb.angularDamping = 0.1f;
            }
            var impulse = handoffVel;
            // Only P and M objects can be thrown: 9 for P and 6 for M along the throw direction,
            // added to the handoff velocity.
            if (throwDir != Vector3.zero && size <= RelicSize.M)
                impulse += throwDir.normalized * (size == RelicSize.P ? 9f : 6f);
            if (!IsOwner)
            {
                // Posse volta ao servidor; a velocidade é aplicada no próximo passo de física
                NetworkObject.RemoveOwnership();
                // The client owned the body, so the server stores the impulse until it simulates
                // again.
                pendingVel = impulse;
                return;
            }
            if (impulse != Vector3.zero)
                rb.linearVelocity = (handoffVel == Vector3.zero ? rb.linearVelocity : Vector3.zero) + impulse;
        }

        public void DropAll()
        {
            // Iterates over a copy of the keys, so the dictionary can change while each player
            // drops.
            foreach (var p in new List<PlayerController>(holders.Keys))
                p.DropServer();
        }

        private void FixedUpdate()
        {
            // Only the owner simulates. A client owner runs just ClientHold.
            if (!IsSpawned || !IsOwner) return;
            if (!IsServer)
            {
                ClientHold();
                return;
            }
            if (pendingVel.HasValue && !rb.isKinematic)
            {
                rb.linearVelocity = pendingVel.Value;
                pendingVel = null;
            }
            // Do outro lado a gravidade é parcialmente anulada
            if (OtherSide.In(rb.position) && !rb.isKinematic)
                rb.AddForce(-Physics.gravity * 0.65f, ForceMode.Acceleration);
            // Espelho amaldiçoado: sussurra enquanto carregado
            if (Cursed.Value && holders.Count > 0 && Time.time > nextCurse)
            {
                // While carried, every 3 s it makes noise within radius 12 and plays a whisper on
                // every client.
                nextCurse = Time.time + 3f;
                Noise.Emit(transform.position, 12f);
                CurseRpc(transform.position);
            }

            if (holders.Count == 0) return;

            // Quem morreu ou sumiu larga
            toDrop.Clear();
            foreach (var p in holders.Keys)
                if (!p || !p.IsSpawned || p.Dead.Value) toDrop.Add(p);
            // Holders that are dead, despawned or destroyed are left out of the active count.
            int active = holders.Count - toDrop.Count;
            bool solo = active == 1 && size <= RelicSize.M;

            // The target rotation is the holder's current yaw times the stored relative rotation,
            // so the object turns with the player.
            if (solo)
            {
                // Solo: condução firme até a mão
                foreach (var kv in holders)
                    if (!toDrop.Contains(kv.Key) && !FirmHold(kv.Key.HandTarget, Yaw(kv.Key) * kv.Value.rel))
                        toDrop.Add(kv.Key); // braço passou do limite
            }
            else
            {
                bool cart = false;
                foreach (var h in holders.Keys)
                    if (h && h.Inv.Has(ToolId.Carrinho) > 0) cart = true;
                int need = HandsWithCart(cart);
                bool enough = active >= need;
                if (enough)
                {
                    // Mãos suficientes: o peso é sustentado e a obra tende a ficar de pé
                    rb.AddForce(-Physics.gravity * rb.mass, ForceMode.Force);
                    var tiltAxis = Vector3.Cross(transform.up, Vector3.up);
                    rb.AddTorque((tiltAxis * 25 - rb.angularVelocity * 4) * rb.mass);
                }
                foreach (var kv in holders)
                {
                    var p = kv.Key;
                    if (toDrop.Contains(p))
                    {
                        continue;
                    }
                    Vector3 worldPos = rb.transform.TransformPoint(kv.Value.local);
                    var pull = p.HandTarget - worldPos;
                    // Skips the pull, and the drop check below it, during the grace period after a
                    // warp.
                    if (Time.time < warpGrace) continue; // logo após teletransporte
                    // Braço longe demais: solta
                    if (pull.magnitude > 2.8f)
                    {
                        toDrop.Add(p);
                        continue;
                    }
                    // With too few hands a holder can only drag the object sideways or down: pull
                    // never lifts, force.y is zeroed, and the cap falls from 6 to 1.6.
                    if (!enough) pull.y = Mathf.Min(pull.y, 0);
                    var vel = rb.GetPointVelocity(worldPos);
                    // Atuador finito
                    var force = Vector3.ClampMagnitude(pull * 10, enough ? 6f : 1.6f) - vel;
                    if (!enough) force.y = 0;
                    // Mass is shared among active holders. For an 80 kg Enorme with 3 holders,
                    // each force is scaled by 80/3×12 = 320.
                    rb.AddForceAtPosition(force * (rb.mass / Mathf.Max(1, active)) * 12, worldPos, ForceMode.Force);
                }
            }
            foreach (var p in toDrop)
            {
                // Destroyed players cannot drop, so they are removed directly.
                if (p) p.DropServer();
                else RemoveHolder(p, Vector3.zero, Vector3.zero);
            }
        }

        /// <summary>
        /// Reused each physics step so the loop does not allocate.
        /// </summary>
        private readonly List<PlayerController> toDrop = new();

        private void ClientHold()
        {
            var p = PlayerController.Local;
            // Runs only while the local player's HoldingId points at this object.
            if (!p || p.HoldingId.Value != NetworkObjectId) return;
            // When the hold gives out, the client asks to let go instead of dropping locally.
            if (!FirmHold(p.HandTargetLocal, Yaw(p) * localRel)) p.RequestRelease();
        }

        // Conduz o peso até a mão pelo centro de massa; se a separação passa
        // de 2.8 m por mais de 0.7 s, a pegada escapa. Gravidade é anulada
        // enquanto segurada.
        private float farSince = -1;
        private bool FirmHold(Vector3 target, Quaternion targetRot)
        {
            Vector3 diff = target - rb.worldCenterOfMass;
            if (Time.time < warpGrace) return true; // movimento não é puxão
            if (diff.magnitude > 2.8f)
            {
                if (farSince < 0) farSince = Time.time;
                // Worked example: if the gap first exceeds 2.8 m at t=10 and is still too large at
                // t=10.8, the hold fails and the timer resets.
                if (Time.time - farSince > 0.7f) { farSince = -1; return false; }
            }
            else farSince = -1;
            rb.AddForce(-Physics.gravity * rb.mass, ForceMode.Force);
            // A velocidade mira o alvo (ganho 14, teto 12 m/s)
            rb.linearVelocity = Vector3.ClampMagnitude(diff * 14f, 12f);
            // Giro alinha à rotação alvo (ganho 10, teto 15 rad/s)
            Quaternion dq = targetRot * Quaternion.Inverse(rb.rotation);
            dq.ToAngleAxis(out float deg, out Vector3 axis);
            // Wraps the angle into the range -180 to 180 so the object turns the short way.
            if (deg > 180f) deg -= 360f;
            // An identity rotation yields a NaN axis. Under 0.5° the spin stops, so the object
            // does not jitter.
            rb.angularVelocity = float.IsNaN(axis.x) || Mathf.Abs(deg) < 0.5f
                ? Vector3.zero
                : axis.normalized * Mathf.Clamp(deg * Mathf.Deg2Rad * 10f, -15, 15);
            return true;
        }

        private void OnCollisionEnter(Collision c)
        {
            if (!IsSpawned || !IsOwner) return;
            float v = c.relativeVelocity.magnitude;
            // Ignores hits slower than 3.2 m/s, hits less than 0.3 s after the last one, and hits
            // in the first 2 s after spawn.
            if (v < 3.2f || Time.time - lastHit < 0.3f || Time.time - spawnTime < 2) return;
            // Colisão com jogador não causa dano
            if (c.collider.GetComponentInParent<PlayerController>()) return;
            lastHit = Time.time;
            hitBy = c.collider.name;
            if (IsServer) Impact(v, c.GetContact(0).point);
            else ImpactReportRpc(v, c.GetContact(0).point);
        }

        [Rpc(SendTo.Server, RequireOwnership = true)]
        private void ImpactReportRpc(float v, Vector3 at) { if (IsSpawned && v >= 3.2f) Impact(Mathf.Min(v, 15), at); }

        private void Impact(float v, Vector3 at)
        {
            if (!IsSpawned) return;
            // Worked example: baseValue 50, fragility 1 and v 6.2 give 50×0.07×3 = 10.5, rounded
            // up to 11. At v 3.2 the loss is 0.
            int loss = Mathf.CeilToInt(baseValue * 0.07f * (v - 3.2f) * fragility);
            Value.Value = Mathf.Max(0, Value.Value - loss);
            foreach (var h in holders.Keys)
                if (h) h.Stats.relicDamage += loss;
            // Sem portador: o dano é creditado ao último que segurou
            if (holders.Count == 0 && GameDirector.I) GameDirector.I.CreditDamage(lastHolderClient, loss);
            // Impacto gera ruído proporcional à força
            Noise.Emit(transform.position, Mathf.Clamp(v * 2.5f, 5, 20));
            // The object breaks at or below a tenth of its base value, at least 1, which is 5 for
            // a base of 50. It breaks only on a hit that caused loss.
            bool broke = loss > 0 && Value.Value <= Mathf.Max(1, baseValue / 10);
            ImpactRpc(at, v, broke);
            if (broke) Debug.Log($"[Relic] {Title} broke v={v:0.0} at {at} hit={hitBy} holders={holders.Count} age={Time.time - spawnTime:0.0}");
            if (broke)
            {
                if (GameDirector.IsNight) GameDirector.I.Broken.Value++;
                // Holders are released before the object despawns.
                DropAll();
                NetworkObject.Despawn();
            }
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void CurseRpc(Vector3 at) => Sfx.At("morwen_sussurro", at, 0.7f, 14, 0.08f);

        [Rpc(SendTo.ClientsAndHost)]
        private void ImpactRpc(Vector3 at, float v, bool broke)
        {
            if (broke)
            {
                Sfx.At("reliquia_quebra", at, 1f, 30);
                FX.Spawn("FX_Impact_Small_01", at, 4f);
                Hud.Toast($"<color=#ff2b3d>{Title} quebrou!</color>");
            }
            else
            {
                // Above 6 m/s the heavier sound plays. Volume is v/8, clamped to the range 0 to 1.
                Sfx.At(v > 6 ? "reliquia_impacto_forte" : "reliquia_estalo", at, Mathf.Clamp01(v / 8), 25);
            }
        }
    }
}
