/*
 * Runs one networked player. The owner reads keyboard and mouse each frame to look, move, crouch,
 * sprint on stamina, drain a local flashlight battery, send noise pings and use relics, doors,
 * pickups and the carriage. Remote copies only apply the replicated pitch and leave their
 * transform to NetworkTransform. Owner-written NetworkVariables carry name, auth id, pitch,
 * flashlight, crouch and loudness, while hp, death, held relic id, head scale and the carriage
 * flag are written on the server. Requests go to the server by RPC, and the server answers the
 * owner by RPC for teleport, hurt, blackout and refill. Death switches the owner to ghost flight
 * and changes which avatars each client shows.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Collections;

namespace LorlaRia
{
    /// <summary>
    /// Awake fetches this CharacterController, and owner movement, crouch height and grounding all
    /// go through it.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    public class PlayerController : NetworkBehaviour
    {
        /// <summary>
        /// Set in OnNetworkSpawn by the owning instance and cleared on despawn only while it still
        /// points at that instance; it stays null on a process that owns no player.
        /// </summary>
        public static PlayerController Local;
        /// <summary>
        /// Holds every spawned instance in this process, added on spawn and removed on despawn;
        /// AliveCount, FindByAuth and OnDeadChanged iterate it.
        /// </summary>
        public static readonly List<PlayerController> All = new();

        // ── replicated state ────────────────────────────────────
        public NetworkVariable<FixedString32Bytes> DisplayName =
            new(writePerm: NetworkVariableWritePermission.Owner);
        /// <summary>
        /// The owner writes Session.AuthId here on spawn; FindByAuth compares against this value.
        /// </summary>
        public NetworkVariable<FixedString64Bytes> AuthId =
            new(writePerm: NetworkVariableWritePermission.Owner);
        /// <summary>
        /// The owner publishes pitch only when it drifts more than half a degree from the last sent
        /// value, so remote heads can lag by up to .5°.
        /// </summary>
        public NetworkVariable<float> Pitch = new(writePerm: NetworkVariableWritePermission.Owner);
        public NetworkVariable<bool> FlashlightOn = new(true, writePerm: NetworkVariableWritePermission.Owner);
        public NetworkVariable<bool> Crouching = new(writePerm: NetworkVariableWritePermission.Owner);
        /// <summary>
        /// The owner copies the voice-chat energy or the mic level here when it changes by more
        /// than .05.
        /// </summary>
        public NetworkVariable<float> Loudness = new(writePerm: NetworkVariableWritePermission.Owner);
        /// <summary>
        /// Starts at 3 with server-only writes; Damage clamps it at 0 and Revive restores 3.
        /// </summary>
        public NetworkVariable<int> Hp = new(3);
        public NetworkVariable<bool> Dead = new();
        /// <summary>
        /// NetworkObjectId of the held relic; 0 means empty hands, and HeldRelic and DropServer
        /// treat 0 as nothing held.
        /// </summary>
        public NetworkVariable<ulong> HoldingId = new();
        public NetworkVariable<byte> Skin = new();
        public NetworkVariable<float> HeadScale = new(1f, writePerm: NetworkVariableWritePermission.Server);
        public NetworkVariable<bool> InCarriage = new(writePerm: NetworkVariableWritePermission.Server);

        /// <summary>
        /// Counters written on the server by NoiseRpc, Damage and Die; this class does not
        /// replicate them.
        /// </summary>
        public readonly PlayerStats Stats = new();

        public string Name => DisplayName.Value.ToString();
        public Transform head;
        public Light flashlight;
        public PlayerAvatar avatar;
        /// <summary>
        /// Grip point computed on the owner while holding or grabbing, and sent to the server at
        /// most 30 times a second through HandRpc.
        /// </summary>
        public Vector3 HandTargetLocal { get; private set; }
        [HideInInspector] public Vector3 HandTarget; // authoritative world position the ghost hand seeks
        public bool Alive => !Dead.Value;
        // cheap alive-count that doesn't allocate (replaces AlivePlayers() array on hot paths)
        public static int AliveCount { get { int n = 0; foreach (var p in All) if (p.Alive) n++; return n; } }

        // Matches players by auth id rather than by the display name the client typed.
        public static PlayerController FindByAuth(string authId)
        {
            // Linear scan over All; the first match wins, and the result is null when no player
            // matches.
            foreach (var p in All) if (p.AuthId.Value.ToString() == authId) return p;
            return null;
        }

        CharacterController cc;
        NetworkTransform netTransform;
        /// <summary>
        /// Owner-side look angles; pitch is kept within ±85 degrees and yaw is unbounded.
        /// </summary>
        float yaw, pitch;
        /// <summary>
        /// Stamina runs from 0 to 1, and exhausted is a latch that blocks sprinting until stamina
        /// climbs back above .35.
        /// </summary>
        float stamina = 1f;
        bool exhausted;
        /// <summary>
        /// Set when a grab request leaves, before the server confirms it through HoldingId, so
        /// release and hand streaming still work during that gap.
        /// </summary>
        bool grabPending;
        Vector3 vel;
        /// <summary>
        /// Time.time stamps before which the matching event may not fire again.
        /// </summary>
        float nextNoise, nextStepNoise, nextHandSend, nextGhostAction;
        /// <summary>
        /// Distance in front of the head for the grip: a grab sets it within 1.2..2.2 and scrolling
        /// keeps it within 1..2.6.
        /// </summary>
        float holdDist = 1.6f;
        /// <summary>
        /// Seconds that E has been held against a locked door with a crowbar; reaching 2 unlocks
        /// it.
        /// </summary>
        float pry;
        float anomalyCd;
        Relic hovered;
        public Inventory Inv { get; private set; }
        /// <summary>
        /// When true, OwnerUpdate returns at once, so look, movement, battery drain and interaction
        /// stop, but Update still drives the flashlight visuals.
        /// </summary>
        public static bool ExternalControl;

        public float Stamina => stamina;
        public float Battery => battery;
        /// <summary>
        /// Owner-local charge from 0 to 1, never replicated; OwnerUpdate drains it and it reaches 0
        /// by clamping.
        /// </summary>
        float battery = 1f;

        /// <summary>
        /// Restores charge only; unlike RefillRpc it leaves FlashlightOn as it is.
        /// </summary>
        public void RefillBattery() => battery = 1f;

        /// <summary>
        /// Speed factor for the held relic, chosen by size. For example, size G gives .65, and
        /// having a Carrinho raises it to .8; size P stays at 1 because of the Max; an unlisted
        /// size gives .5 or .8 with the cart.
        /// </summary>
        float CarryMultiplier()
        {
            var r = HeldRelic;
            if (r == null) return 1f;

            float m = r.size switch { RelicSize.P => 1f, RelicSize.M => 0.85f, RelicSize.G => 0.65f, _ => 0.5f };
            if (Inv != null && Inv.Has(ToolId.Carrinho) > 0) m = Mathf.Max(m, 0.8f);
            return m;
        }

        /// <summary>
        /// Resolved through the spawn manager on every access; it is null when the id is 0 or the
        /// object is not spawned on this peer.
        /// </summary>
        public Relic HeldRelic =>
            HoldingId.Value != 0 && NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(HoldingId.Value, out var o)
                ? o.GetComponent<Relic>() : null;

        // ── network lifecycle ───────────────────────────────────

        void Awake()
        {
            cc = GetComponent<CharacterController>();
            // Inventory may be absent, which is why every use of Inv is null-checked.
            Inv = GetComponent<Inventory>();
            netTransform = GetComponent<NetworkTransform>();
        }

        public override void OnNetworkSpawn()
        {
            // Registered on every peer, owner or not, so All lists remote players too.
            All.Add(this);
            // Every peer reruns visibility, layer and owner effects when Dead changes; the
            // explicit call below covers the value already set at spawn.
            Dead.OnValueChanged += (_, dead) => OnDeadChanged(dead);

            if (IsOwner)
            {
                Local = this;
                // Trim cuts to 24 characters and 29 UTF-8 bytes, dropping one trailing character
                // per recursive step; a 30-letter ASCII name loses six, and null or empty becomes
                // a fixed default.
                DisplayName.Value = Trim(Settings.PlayerName, 24);
                AuthId.Value = Session.AuthId;
                yaw = transform.eulerAngles.y;
                var cam = Camera.main;
                if (cam)
                {
                    // Parenting the main camera to the head lets it follow yaw through the body
                    // and pitch through the head.
                    cam.transform.SetParent(head, false);
                    cam.transform.localPosition = Vector3.zero;
                    cam.transform.localRotation = Quaternion.identity;
                }
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                VoiceCommands.Ensure();
                ViewModel.Attach(this);
            }
            else
            {
                // A remote body keeps its CharacterController disabled, and OnDeadChanged only
                // re-enables it on the owner.
                cc.enabled = false; // remote: transform via NetworkTransform
            }

            if (!IsOwner)
            {
                // Remote bodies get a collider too so raycasts can hit them.
                // CharacterController stays only on the owner (it drives movement there).
                var col = gameObject.AddComponent<CapsuleCollider>();
                // The capsule keeps its default size and is raised 0.9 so it sits over the body
                // instead of around the feet.
                col.center = Vector3.up * 0.9f;
            }
            avatar.Init(this);
            OnDeadChanged(Dead.Value);
        }

        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            // The server drops any held relic so its holder entry is cleared through DropServer
            // before this player leaves.
            if (IsServer) DropServer(false);
            if (Local == this)
            {
                Local = null;
                var cam = Camera.main;
                // The camera is unparented before the player object goes, because destroying a
                // parent destroys its children.
                if (cam && cam.transform.IsChildOf(transform)) cam.transform.SetParent(null, true);
            }
        }

        // At most n characters and the 29 UTF-8 bytes that a FixedString32Bytes holds.
        static string Trim(string s, int n) => string.IsNullOrEmpty(s) ? "Primo" : (s.Length <= n && System.Text.Encoding.UTF8.GetByteCount(s) <= 29 ? s : Trim(s[..^1], n));

        // ── per-frame ───────────────────────────────────────────

        void Update()
        {
            if (!IsSpawned) return;

            if (IsOwner) OwnerUpdate();
            else
            {
                // remote: just apply replicated pitch
                head.localRotation = Quaternion.Euler(Pitch.Value, 0, 0);
            }

            // Every peer shows the flashlight from the replicated flag, and dead players never
            // show one; in disco mode the hue loops about every 1.43 s, and the UV tint appears
            // only on the owner's screen.
            flashlight.enabled = FlashlightOn.Value && Alive;
            // Disco cycles the beam's hue. Respects the blackout: a dark flashlight doesn't flash.
            if (ChatMods.Disco && flashlight.enabled)
                flashlight.color = Color.HSVToRGB(Time.time * 0.7f % 1f, .8f, 1f);
            else if (IsOwner && InvestigationKit.Current == KitTool.UV) flashlight.color = new Color(.45f, .3f, 1f);
            else flashlight.color = new Color(1, .92f, .78f);
        }

        /// <summary>
        /// The order is look, voice and loudness, then the ghost branch, fall recovery, movement,
        /// crouch height, noise, battery, interaction, anomaly doors and the kit. Look and voice
        /// still run while dead; everything after the Dead check does not.
        /// </summary>
        void OwnerUpdate()
        {
            if (ExternalControl) return;
            var kb = Keyboard.current; var mouse = Mouse.current;
            if (kb == null || mouse == null) return;
            // Input counts only with the cursor locked, or in auto-test mode, and while no HUD
            // panel blocks it; without input, gravity and battery drain still run.
            bool input = (Cursor.lockState == CursorLockMode.Locked || AutoTest.Mode != null) && !Hud.BlocksInput;
            float dt = Time.deltaTime;

            // look — the inverted mod flips the horizontal turn
            if (input)
            {
                Vector2 look = mouse.delta.ReadValue() * Settings.Sensitivity;
                if (ChatMods.Inverted) look.x = -look.x;
                yaw += look.x;
                pitch = Mathf.Clamp(pitch - look.y * (Settings.InvertY ? -1 : 1), -85f, 85f);
            }
            transform.rotation = Quaternion.Euler(0, yaw, 0);
            head.localRotation = Quaternion.Euler(pitch, 0, 0);
            // Sending only on a change above .5° keeps network writes rare while the mouse is
            // still.
            if (Mathf.Abs(Pitch.Value - pitch) > .5f) Pitch.Value = pitch;

            // voice — push-to-talk re-applied each Update
            VoiceChat.ApplyPushToTalk(kb.vKey.isPressed);
            float lvl = VoiceChat.Active ? VoiceChat.LocalEnergy : Mic.Level;
            if (Mathf.Abs(Loudness.Value - lvl) > .05f) Loudness.Value = lvl;

            if (Dead.Value) { GhostUpdate(kb, input, dt); return; }
            // Falling 20 units below the catacomb origin returns the player to the first carriage
            // spawn, and this needs both a GameDirector and a carriage.
            if (transform.position.y < Catacombs.Origin.y - 20f && GameDirector.I && GameDirector.I.carriage)
            {
                var sp = GameDirector.I.carriage.spawns[0];
                TeleportRpc(sp.position, sp.eulerAngles.y); return;
            }

            // move — the inverted mod flips the movement keys too
            Vector2 axes = Vector2.zero;
            if (input)
            {
                if (kb.wKey.isPressed) axes.y += 1;
                if (kb.sKey.isPressed) axes.y -= 1;
                if (kb.dKey.isPressed) axes.x += 1;
                if (kb.aKey.isPressed) axes.x -= 1;
                // The inverted mod negates both axes, so W walks backward and A walks right.
                if (ChatMods.Inverted) axes = -axes;
            }
            bool crouch = input && (kb.leftCtrlKey.isPressed || kb.cKey.isPressed);
            // Sprinting needs Shift with forward input, no crouch and no active exhaustion latch.
            bool run = input && kb.leftShiftKey.isPressed && axes.y > 0 && !crouch && !exhausted;
            // Sprinting empties full stamina in 5 s, and resting refills it in 3.5 s; after
            // hitting 0, about 1.2 s of rest lifts it past .35 and clears the latch.
            stamina = Mathf.Clamp01(stamina + (run && axes.sqrMagnitude > 0 ? -dt / 5f : dt / 3.5f));
            if (stamina <= 0f) exhausted = true;
            else if (stamina > .35f) exhausted = false;

            float speed = (crouch ? Cfg.CrouchSpeed : run ? Cfg.RunSpeed : Cfg.WalkSpeed) * CarryMultiplier();
            Vector3 target = transform.TransformDirection(new(axes.x, 0, axes.y)).normalized * speed;
            // Horizontal velocity moves toward the target at 30 units/s², so a stop from a 6-unit
            // run takes 0.2 s.
            Vector3 acc = Vector3.MoveTowards(new Vector3(vel.x, 0, vel.z), target, 30f * dt);
            vel.x = acc.x; vel.z = acc.z;
            // Base gravity is 18, scaled by the chat mod and cut to 40% inside the other side.
            float grav = 18f * ChatMods.GravityMul * (OtherSide.In(transform.position) ? .4f : 1f);
            if (cc.isGrounded)
            {
                // A small constant downward speed keeps the controller grounded instead of letting
                // velocity pile up while standing.
                if (vel.y < 0) vel.y = -2f;
                // A take-off speed of sqrt(2g) gives a peak height of v²/2g = 1 unit for any
                // gravity.
                if (input && kb.spaceKey.wasPressedThisFrame && !crouch) vel.y = Mathf.Sqrt(2f * grav);
            }
            vel.y -= grav * dt;
            cc.Move(vel * dt);

            // Height eases toward 1.1 when crouching or 1.75 when standing at a rate of 10 per
            // second; the centre and head follow so the feet stay put.
            float targetH = Mathf.Lerp(cc.height, crouch ? 1.1f : 1.75f, dt * 10f);
            cc.height = targetH;
            cc.center = Vector3.up * (targetH / 2f);
            head.localPosition = Vector3.up * (targetH - .12f);
            if (Crouching.Value != crouch) Crouching.Value = crouch;

            // noise types: footsteps (walk/run), speech
            if (cc.isGrounded && acc.magnitude > 1f && !crouch && Time.time > nextStepNoise)
            {
                nextStepNoise = Time.time + (run ? .40f : .6f);
                NoiseRpc(transform.position, run ? 7f : 2.5f, false);
            }
            // Voice radius maps linearly from 3 at MicGate to 18 at a level of .75, clamped at
            // both ends; with a MicGate of .1, a level of .425 gives 10.5. It fires at most every
            // .3 s.
            if (lvl > Settings.MicGate && Time.time > nextNoise)
            {
                nextNoise = Time.time + .30f;
                NoiseRpc(head.position, Mathf.Lerp(3f, 18f, Mathf.InverseLerp(Settings.MicGate, .75f, lvl)), true);
            }

            // flashlight — F toggles; the strong lantern widens the beam and slows the drain
            if (input && kb.fKey.wasPressedThisFrame && battery > 0)
            {
                // The toggle is ignored at 0 battery, so a drained flashlight cannot be turned
                // back on.
                FlashlightOn.Value = !FlashlightOn.Value;
                Sfx.UI("lanterna_click", .5f);
            }
            bool strongLantern = Inv != null && Inv.Has(ToolId.LanternaForte) > 0;
            // At multiplier 1 a full battery lasts 300 s, or 600 s with the strong lantern; the
            // difficulty multiplier scales the drain.
            if (FlashlightOn.Value)
                battery = Mathf.Max(0, battery - dt * (GameDirector.I ? Progress.BatteryMul(GameDirector.I.Diff.Value) : 1f) / (strongLantern ? 600f : 300f));
            flashlight.range = strongLantern ? 34f : 24f;
            if (battery <= 0 && FlashlightOn.Value) FlashlightOn.Value = false;
            float beam = strongLantern ? 26f : 18f;
            // Below 15% charge, each frame has a 10% chance of dropping intensity to 2, which
            // makes the beam flicker.
            flashlight.intensity = battery < .15f ? (Random.value > .1f ? beam : 2f) : beam;

            // interactions
            InteractUpdate(kb, mouse, input);

            // anomalous doors — only at night
            AnomalyCheck();

            InvestigationKit.Update(this, kb, input);
        }

        // tests only
        public void AutoLook(float yawDeg, float pitchDeg) { yaw = yawDeg; pitch = Mathf.Clamp(pitchDeg, -85, 85); }

        /// <summary>
        /// A single 2.6 m ray on the Interact layer picks the targets. The HUD prompt follows a
        /// fixed priority: held relic, relic, pickup, secret button, secret door, locked door,
        /// door, carriage. Actions are skipped whenever input is blocked.
        /// </summary>
        void InteractUpdate(Keyboard kb, Mouse mouse, bool input)
        {
            Relic look = null;
            Door doorLook = null;
            Carriage carLook = null;
            Pickup pickLook = null;
            SecretButton secLook = null;
            if (Physics.Raycast(head.position, head.forward, out var hit, 2.6f, Layers.Interact, QueryTriggerInteraction.Ignore))
            {
                look = hit.collider.GetComponentInParent<Relic>();
                // A relic hit takes precedence over any door it sits inside, but carriage, pickup
                // and button lookups still run.
                doorLook = look ? null : hit.collider.GetComponentInParent<Door>();
                carLook = hit.collider.GetComponentInParent<Carriage>();
                pickLook = hit.collider.GetComponentInParent<Pickup>();
                secLook = hit.collider.GetComponentInParent<SecretButton>();
            }
            var ds = DoorSystem.I;
            bool locked = doorLook && ds && ds.IsLocked(doorLook.index);
            bool haveKey = Inv && Inv.Has(ToolId.Chave) > 0;
            bool haveCrowbar = Inv && Inv.Has(ToolId.PeDeCabra) > 0;

            // Hover highlight moves only when the target changes, so the old relic is cleared
            // before the new one is lit.
            if (hovered != look)
            {
                if (hovered) hovered.SetHover(false);
                hovered = look;
                if (look) look.SetHover(true);
            }

            bool holding = HoldingId.Value != 0;

            if (holding)
            {
                var hr = HeldRelic;
                Hud.Prompt = hr
                    ? $"{hr.Title}  <color=#e3c06a>{hr.Value.Value}</color>   {hr.HolderCount}/{hr.HandsWithCart(Inv && Inv.Has(ToolId.Carrinho) > 0)} mãos" +
                      (hr.size <= RelicSize.M ? "   [Botão direito] jogar" : "")
                    : "";
            }
            else if (look)
            {
                Hud.Prompt = $"[Segurar clique] {look.Title}  <color=#e3c06a>{look.Value.Value}</color>"
                           + (look.HandsWithCart(Inv && Inv.Has(ToolId.Carrinho) > 0) > 1 ? $"   precisa de {look.HandsWithCart(Inv && Inv.Has(ToolId.Carrinho) > 0)} mãos" : "");
            }
            else if (pickLook) Hud.Prompt = $"[E] Pegar {pickLook.label}";
            else if (secLook) Hud.Prompt = "[E] Girar o busto";
            else if (doorLook && doorLook.secret) Hud.Prompt = "";
            else if (locked) Hud.Prompt = haveKey ? "Trancada  ·  [E] usar Chave Mestra"
                                          : haveCrowbar ? $"Trancada  ·  [segure E] arrombar  {Mathf.RoundToInt(pry / 2f * 100)}%"
                                          : "Trancada. Precisa de chave ou pé de cabra.";
            else if (doorLook) Hud.Prompt = doorLook.IsOpen ? "[E] Fechar" : "[E] Abrir";
            else if (carLook) Hud.Prompt = GameDirector.I ? GameDirector.I.CarriagePrompt() : "";
            else Hud.Prompt = "";

            if (!input) return;

            // grab — sustained hold; the server validates distance + ownership
            if (mouse.leftButton.wasPressedThisFrame && look && !holding)
            {
                // holdDist starts at the hit distance clamped to 1.2..2.2, so the grip lands near
                // where the player clicked.
                grabPending = true; holdDist = Mathf.Clamp(hit.distance, 1.2f, 2.2f);
                // The hit point is sent in the relic's local space, and the server rebuilds it
                // with its own relic transform.
                GrabRpc(look.NetworkObject, look.transform.InverseTransformPoint(hit.point));
            }
            if (mouse.leftButton.wasReleasedThisFrame && (holding || grabPending)) { grabPending = false; ReleaseRpc(false, HeldVelocity()); }
            // A right click releases with throwIt set; DropServer turns it into a direction from
            // the replicated pitch and body yaw.
            if (mouse.rightButton.wasPressedThisFrame && holding) { grabPending = false; ReleaseRpc(true, HeldVelocity()); }

            // while holding, stream my grip point so everyone sees it track
            if (holding || grabPending)
            {
                float scroll = mouse.scroll.ReadValue().y;
                // Each scroll notch moves the grip .15 units, whatever the scroll magnitude.
                if (scroll != 0) holdDist = Mathf.Clamp(holdDist + Mathf.Sign(scroll) * .15f, 1f, 2.6f);
                // pull in to whatever's between me and the target so it never pokes through walls
                float want = holdDist;
                // Any wall within holdDist+.35 pulls the grip to .35 short of it, but never closer
                // than .6.
                if (Physics.Raycast(head.position, head.forward, out var wall, holdDist + .35f, Layers.Env, QueryTriggerInteraction.Ignore))
                    want = Mathf.Max(.6f, wall.distance - .35f);
                HandTargetLocal = head.position + head.forward * want - Vector3.up * 0.25f;
                // Calls are limited to 30 per second, and between them the server keeps the last
                // target it received.
                if (Time.time > nextHandSend) { nextHandSend = Time.time + 1 / 30f; HandRpc(HandTargetLocal); }
            }

            // crowbar — hold E into a locked door
            if (locked && haveCrowbar && !haveKey && kb.eKey.isPressed)
            {
                pry += Time.deltaTime;
                // pry resets whenever E is released or the key is owned, so a crowbar needs 2 s
                // without interruption.
                if (pry >= 2f) { pry = 0; ds.UnlockRpc(doorLook.index, false); }
            }
            else pry = 0;

            // E acts on one target, in priority order: pickup, secret button, key unlock, plain
            // door, carriage bell.
            if (kb.eKey.wasPressedThisFrame)
            {
                if (pickLook) pickLook.TakeRpc();
                else if (secLook) { if (ds != null) ds.ToggleRpc(secLook.doorIndex, true); }
                else if (locked && haveKey) ds.UnlockRpc(doorLook.index, true);
                else if (doorLook && !doorLook.secret) { if (ds != null) ds.ToggleRpc(doorLook.index); }
                else if (carLook) GameDirector.I?.BellRpc();
            }
        }

        /// <summary>
        /// At night, standing within .9 m horizontally of an open anomaly door sends the player to
        /// the far side of another door. It makes up to 12 random picks for a door that is not
        /// secret and not an anomaly, with a NavMesh point within 1.2 of a spot 1.3 in front of or
        /// behind it. The 4 s cooldown starts only when a teleport happens.
        /// </summary>
        void AnomalyCheck()
        {
            var ds = DoorSystem.I; if (!ds || Time.time < anomalyCd || !GameDirector.IsNight) return;
            var me = new Vector2(transform.position.x, transform.position.z);
            for (int i = 0; i < ds.doors.Length; i++)
            {
                if (!ds.IsAnomaly(i) || !ds.IsOpen(i)) continue;
                var dPos = ds.doors[i].Center;
                // The vertical band expects feet about 1.2 below the door centre; a centre at y
                // 2.2 accepts feet from y −1 to 3.
                if (Mathf.Abs(dPos.y - 1.2f - transform.position.y) > 2f ||
                    Vector2.Distance(me, new(dPos.x, dPos.z)) > .9f) continue;

                for (int t = 0; t < 12; t++)
                {
                    int j = Random.Range(0, ds.doors.Length);
                    if (j == i || ds.doors[j].secret || ds.IsAnomaly(j)) continue;
                    var dst = ds.doors[j];
                    var jc = dst.Center; var fwd = Random.value < .5f ? dst.transform.forward : -dst.transform.forward;
                    if (!NavMesh.SamplePosition(jc + fwd * 1.3f, out var nh, 1.2f, NavMesh.AllAreas)) continue;
                    anomalyCd = Time.time + 4f;
                    ScreenFX.Glitch(.6f); Sfx.UI("morwen_sussurro", .6f);
                    // The new yaw faces along the chosen side of the door, away from it.
                    TeleportRpc(nh.position, Quaternion.LookRotation(fwd).eulerAngles.y);
                    return;
                }
            }
        }

        /// <summary>
        /// Ghost input: free flight plus two actions (flicker lights, slam a door) behind a shared cooldown.
        /// </summary>
        void GhostUpdate(Keyboard kb, bool input, float dt)
        {
            // The ghost moves its transform directly with the controller disabled, so flight
            // ignores collisions; Shift sets speed even when input is blocked, but direction stays
            // zero.
            Hud.Prompt = "";
            Vector3 fly = Vector3.zero;
            if (input)
            {
                if (kb.wKey.isPressed) fly += head.forward;
                if (kb.sKey.isPressed) fly -= head.forward;
                if (kb.dKey.isPressed) fly += head.right;
                if (kb.aKey.isPressed) fly -= head.right;
                if (kb.spaceKey.isPressed) fly += Vector3.up;
                if (kb.leftCtrlKey.isPressed) fly -= Vector3.up;
            }
            float speed = kb.leftShiftKey.isPressed ? 9f : 4.5f;
            transform.position += fly.normalized * speed * dt;

            // One check gates both keys, so pressing E and Q in the same frame fires both actions
            // before the 6 s cooldown applies.
            if (input && Time.time > nextGhostAction)
            {
                if (kb.eKey.wasPressedThisFrame) { nextGhostAction = Time.time + 6f; GhostActionRpc(0, transform.position); }
                if (kb.qKey.wasPressedThisFrame) { nextGhostAction = Time.time + 6f; GhostActionRpc(1, transform.position); }
            }
        }

        /// <summary>
        /// Seconds until the next ghost action, or 0 when one is ready.
        /// </summary>
        public float GhostCooldown => Mathf.Max(0, nextGhostAction - Time.time);

        void OnDeadChanged(bool dead)
        {
            // A dead avatar is shown only to a dead local viewer who is someone else; a living
            // avatar is always shown.
            avatar.SetVisible(!dead || (Local != null && Local.Dead.Value && Local != this));
            // Ghosts move to their own layer and lose their capsule collider.
            gameObject.layer = dead ? Layers.Ghost : Layers.Player;
            if (TryGetComponent<CapsuleCollider>(out var col)) col.enabled = !dead;
            if (IsOwner)
            {
                // The owner disables its CharacterController while dead so GhostUpdate can move
                // the transform freely; on revive it refills the battery and re-enables the
                // controller.
                cc.enabled = !dead;
                ScreenFX.Ghost = dead;
                if (dead)
                {
                    grabPending = false;
                    Sfx.UI("morte", 1f);
                }
                else battery = 1f;
            }
            // living players never see ghosts, ghosts see everyone
            if (IsOwner)
                foreach (var p in All)
                    if (p != this) p.avatar.SetVisible(!p.Dead.Value || dead);
        }

        // ── rpcs ────────────────────────────────────────────────

        // noise pings: where hostile agents learn where the players are
        [Rpc(SendTo.Server)]
        void NoiseRpc(Vector3 pos, float radius, bool voice)
        {
            // Thunder cuts the radius to 35%, and Stats records the masked value.
            if (GameDirector.I && GameDirector.I.ThunderMasking) radius *= .35f;
            Stats.noise += radius;
            Noise.Emit(pos, radius, voice);
        }

        /// <summary>
        /// Unreliable delivery is used for these frequent updates, and a lost update is replaced by
        /// the next one.
        /// </summary>
        [Rpc(SendTo.Server, Delivery = RpcDelivery.Unreliable)]
        void HandRpc(Vector3 target)
        {
            HandTarget = target;
        }

        [Rpc(SendTo.Server)]
        void GrabRpc(NetworkObjectReference relicRef, Vector3 localPoint)
        {
            // The server rejects a grab when the player is dead or already holding.
            if (Dead.Value || HoldingId.Value != 0) return;
            if (!relicRef.TryGet(out var no) || !no.TryGetComponent(out Relic r)) return;
            Vector3 point = r.transform.TransformPoint(localPoint);
            // The server allows 3.5 m between head and grip, more than the 2.6 m client ray.
            if (Vector3.Distance(head.position, point) > 3.5f) return;
            HandTarget = point;
            // HoldingId is set only when the relic accepts the holder.
            if (r.AddHolder(this, localPoint)) HoldingId.Value = no.NetworkObjectId;
        }

        // The grabbing player hands its real world velocity to the server so the relic inherits it on release.
        Vector3 HeldVelocity()
        {
            var r = HeldRelic;
            // Only a client that is not the server and owns the relic's physics reports a
            // velocity; every other case sends zero.
            if (!r || !r.IsOwner || IsServer) return Vector3.zero;
            return r.GetComponent<Rigidbody>().linearVelocity;
        }

        public void RequestRelease() { grabPending = false; ReleaseRpc(false, HeldVelocity()); }

        [Rpc(SendTo.Server)]
        void ReleaseRpc(bool throwIt, Vector3 handoffVel)
        {
            // Client-reported release velocity is capped at 15.
            DropServer(throwIt, Vector3.ClampMagnitude(handoffVel, 15f));
        }

        /// <summary>Server-only release of the held relic; clears the holding id and the relic's holder entry.</summary>
        public void DropServer(bool throwIt = false, Vector3 handoffVel = default, bool applyFragility = true)
        {
            // Does nothing when nothing is held, so repeated drops from despawn, death and release
            // are harmless.
            if (HoldingId.Value == 0) return;
            var r = HeldRelic;
            // With applyFragility false the relic's fragility is zeroed before release.
            if (r && !applyFragility) r.fragility = 0f;
            // The id is cleared before RemoveHolder, so HeldRelic was captured first.
            HoldingId.Value = 0;
            if (r) r.RemoveHolder(this,
                throwIt ? (Quaternion.Euler(Pitch.Value, transform.eulerAngles.y, 0) * Vector3.forward) : Vector3.zero,
                handoffVel);
        }

        [Rpc(SendTo.Server)]
        void GhostActionRpc(int action, Vector3 pos)
        {
            // Only dead players may use these; action 0 flickers with 8 and 2.5, and any other
            // value calls SlamNearest with 6.
            if (!Dead.Value) return;
            if (action == 0) GameDirector.I?.FlickerRpc(pos, 8f, 2.5f);
            else DoorSystem.I?.SlamNearest(pos, 6f);
        }

        // What the microphone recognised; the house decides on the server what it does with it.
        [Rpc(SendTo.Server)]
        public void VoiceRpc(VoiceEvt e, byte arg) => HouseReactions.I?.OnVoice(this, e, arg);

        /// <summary>
        /// Runs on the owner because the owner drives the transform.
        /// </summary>
        [Rpc(SendTo.Owner)]
        public void TeleportRpc(Vector3 pos, float yawDeg)
        {
            // The CharacterController is switched off during the move, and its prior state is
            // restored afterward so a ghost keeps it disabled.
            bool cc0 = cc.enabled; cc.enabled = false;
            yaw = yawDeg; vel = Vector3.zero;
            // A ray from 2 above down through 6 units snaps the target to ground +0.1; if nothing
            // is hit, pos is used unchanged.
            if (Physics.Raycast(pos + Vector3.up * 2, Vector3.down, out var ground, 6f, Layers.Env, QueryTriggerInteraction.Ignore))
                pos = ground.point + Vector3.up * 0.1f;
            netTransform.Teleport(pos, Quaternion.Euler(0, yawDeg, 0), transform.localScale);
            cc.enabled = cc0;
        }

        [Rpc(SendTo.Owner)]
        void HurtRpc(int hpLeft)
        {
            ScreenFX.Hurt(hpLeft);
            Sfx.UI("dor", .9f);
        }

        /// <summary>
        /// Server-only. From 3 HP, a hit of 2 leaves 1 and sends HurtRpc(1), and a second hit of 2
        /// clamps to 0 and calls Die.
        /// </summary>
        public void Damage(int dmg, string cause)
        {
            if (!IsServer || Dead.Value || AutoTest.God) return;
            Hp.Value = Mathf.Max(0, Hp.Value - dmg);
            Stats.hits++;
            HurtRpc(Hp.Value);
            if (Hp.Value <= 0) Die(cause);
        }

        public void Die(string cause)
        {
            if (!IsServer || Dead.Value) return;
            // The relic is dropped before Dead is set, so the release runs while the holder still
            // counts as alive.
            DropServer(false);
            Dead.Value = true;
            Stats.deaths++;
            Stats.deathCause = cause;
            Stats.deathTime = Time.time;
            GameDirector.I?.OnPlayerDied(this, cause);
        }

        public void Revive(Vector3 pos, float yawDeg)
        {
            if (!IsServer) return;
            // Revive restores 3 HP, clears death, resets head scale and nightly stats, then has
            // the owner teleport and refill.
            Hp.Value = 3; Dead.Value = false;
            HeadScale.Value = 1f;
            Stats.ResetNight();
            TeleportRpc(pos, yawDeg);
            RefillRpc();
        }

        /// <summary>Blackout — the owner's lantern goes off.</summary>
        [Rpc(SendTo.Owner)]
        public void LightsOutRpc()
        {
            // Only the flag is cleared; battery charge is kept, so F can turn the light back on.
            FlashlightOn.Value = false;
            Sfx.UI("lanterna_click", .8f);
        }

        // Runs on the owner because FlashlightOn is owner-write.
        [Rpc(SendTo.Owner)]
        void RefillRpc()
        {
            // Unlike RefillBattery, this also forces the flashlight on.
            battery = 1f; FlashlightOn.Value = true;
        }
    }
}
