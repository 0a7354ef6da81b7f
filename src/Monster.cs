/*
 * Runs a networked monster whose decisions are made only on the server. Update wakes about every
 * 0.15 s and checks per-kind overrides first: the demon freezing while watched, the Ghoul's own
 * cycle, light on the Dama and salt on any of them. After that a state switch moves it between
 * dormant, wandering, investigating, chasing, winding up, retreating and stunned. Sight (Look,
 * CanSee), noise events (Hear) and viewer commands feed StartChase and Investigate, and these go
 * through SetState so the replicated State and Target stay in step with the private target.
 * Clients read State, Frozen and Possessor to drive animation, visibility, volume and a label, and
 * RPCs carry one-shot sounds and screen effects to every peer.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using TMPro;
using UnityEngine;
using UnityEngine.AI;

namespace LorlaRia
{
    // Server-driven monster: wanders, investigates noises, chases what it sees, winds up and strikes,
    // then retreats. Light stuns the lady, salt holds any of them, and each kind has its own quirks.
    public class Monster : NetworkBehaviour
    {
        /// <summary>
        /// Holds monsters between OnNetworkSpawn, which adds them, and OnNetworkDespawn, which
        /// removes them.
        /// </summary>
        public static readonly List<Monster> All = new List<Monster>();

        public MonsterKind kind;
        public string displayName = "Monstro";
        public float walkSpeed = 1.6f;
        public float chaseSpeed = 3.6f;
        /// <summary>
        /// CanSee scales this base range down for players in the dark or crouching.
        /// </summary>
        public float sightRange = 12f;
        /// <summary>
        /// This is the full width of the view cone; CanSee compares against half of it, so 90 means
        /// 45 degrees either side of forward.
        /// </summary>
        public float sightAngle = 90f;
        /// <summary>
        /// Hear multiplies this with ChatMods.HearingMul and a doubling during a hearing boost to
        /// scale each noise's radius.
        /// </summary>
        public float hearing = 1f;
        /// <summary>
        /// Seconds after chaseStart at which a chase is abandoned for Retreat.
        /// </summary>
        public float chaseMax = 30f;
        public int damage = 1;
        public string deathCause = "Foi pego.";

        /// <summary>
        /// Only the server writes this, through SetState; clients react to it in
        /// OnStateChangedClient and ClientVisuals.
        /// </summary>
        public NetworkVariable<MState> State =
            new NetworkVariable<MState>(MState.Dormant, NetworkVariableReadPermission.Everyone);

        /// <summary>
        /// OwnerClientId of the chased player, or ulong.MaxValue when not in Chase or Windup,
        /// because SetState clears it on every other state.
        /// </summary>
        public NetworkVariable<ulong> Target =
            new NetworkVariable<ulong>(ulong.MaxValue, NetworkVariableReadPermission.Everyone);

        // The viewer whose word woke this one. Shown above it so the crowd sees who they named.
        public NetworkVariable<FixedString32Bytes> Possessor =
            new NetworkVariable<FixedString32Bytes>(default, NetworkVariableReadPermission.Everyone);

        /// <summary>
        /// Set on the server only for the Demonio while Watched is true; every peer stops the
        /// animator while it is set.
        /// </summary>
        public NetworkVariable<bool> Frozen =
            new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone);

        public Animator anim;
        /// <summary>
        /// The hashes are computed once so the per-frame animator calls in ClientVisuals skip
        /// string lookups.
        /// </summary>
        static readonly int MoveSpeed = Animator.StringToHash("MoveSpeed");
        static readonly int Gait = Animator.StringToHash("CurrentGait");
        static readonly int InputHeld = Animator.StringToHash("MovementInputHeld");
        static readonly int Stopped = Animator.StringToHash("IsStopped");
        static readonly int Walking = Animator.StringToHash("IsWalking");
        static readonly int Grounded = Animator.StringToHash("IsGrounded");
        static readonly int StrafeZ = Animator.StringToHash("StrafeDirectionZ");
        static readonly int FwdStrafe = Animator.StringToHash("ForwardStrafe");
        public AudioSource voice;
        /// <summary>
        /// possessLabel is created on demand by ShowPossessor; rends is filled on the first
        /// ClientVisuals pass for the Ghoul.
        /// </summary>
        TextMeshPro possessLabel; Renderer[] rends;

        NavMeshAgent agent;
        /// <summary>
        /// Server-side reference to the chased player, kept alongside the replicated Target id.
        /// </summary>
        PlayerController target;
        Vector3 investigatePos, lastSeenPos;
        /// <summary>
        /// stateTime is when the current state began, and t in Update is measured from it; Wander
        /// also resets it whenever it picks a new roam point.
        /// </summary>
        float stateTime, chaseStart, lastSeen, nextThink, nextRepath, hearingBoostUntil;
        float nextHowl;
        /// <summary>
        /// Global speed factor applied to every agent speed, falling back to 1 when no GameDirector
        /// instance exists.
        /// </summary>
        static float Spd => GameDirector.I ? GameDirector.I.MonsterSpeedMul : 1f;

        public bool IsHunting =>
            State.Value == MState.Chase || State.Value == MState.Windup;
        Vector3 lastPos, smoothVel;

        /// <summary>
        /// Written by Stun and read by the Stunned case to decide when the stun ends.
        /// </summary>
        float stunLength = 1.3f;

        void Awake()
        {
            agent = GetComponent<NavMeshAgent>();
        }

        public override void OnNetworkSpawn()
        {
            All.Add(this);
            // The agent runs only on the server, so clients infer movement from position changes
            // in ClientVisuals.
            agent.enabled = IsServer;
            if (IsServer)
            {
                // Only the server subscribes to noise, so only it reacts in Hear.
                Noise.OnNoise += Hear;
                // Armadura and Ghoul start asleep and wait to be woken; every other kind starts
                // wandering at once.
                SetState(kind == MonsterKind.Armadura || kind == MonsterKind.Ghoul ? MState.Dormant : MState.Wander);
            }
            State.OnValueChanged += (_, s) => OnStateChangedClient(s);
            Possessor.OnValueChanged += (_, v) => ShowPossessor(v.ToString());
            // The change handler fires only on later changes, so the current name is shown here
            // for clients that join after it was set.
            ShowPossessor(Possessor.Value.ToString());
            if (voice && voice.clip == null)
            {
                // The signature clip is assigned only when none was set in the inspector.
                voice.clip = Sfx.Get("sig_" + KindId);
                if (voice.clip) voice.Play();
            }
            // Seeding lastPos keeps the first velocity sample from measuring a jump from the
            // origin.
            lastPos = transform.position;
        }

        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            // On clients this removal has no effect, since only the server subscribed.
            Noise.OnNoise -= Hear;
        }

        // Trailer staging: place and walk the monster by hand.
        public void TrailerPlace(Vector3 pos, float yaw, MState s)
        {
            // Warp moves the agent straight to the point without building a path.
            agent.Warp(pos);
            transform.rotation = Quaternion.Euler(0, yaw, 0);
            SetState(s);
        }
        /// <summary>
        /// Uses the normal Investigate path, so the monster walks there and returns to its usual
        /// state afterwards.
        /// </summary>
        public void TrailerWalkTo(Vector3 pos) { Investigate(pos); }

        void SetState(MState s)
        {
            State.Value = s; stateTime = Time.time;
            // Leaving Chase or Windup drops both the reference and the id, so later states never
            // act on a stale player.
            if (s != MState.Chase && s != MState.Windup) { Target.Value = ulong.MaxValue; target = null; }
            // Dormant, Windup and Stunned hold the agent still; the guard skips agents that are
            // disabled on clients or off the mesh.
            if (agent.enabled && agent.isOnNavMesh)
                agent.isStopped = s == MState.Dormant || s == MState.Windup || s == MState.Stunned;
        }

        // A viewer's command sharpens its hearing for a while.
        public void BoostHearing(float seconds) { hearingBoostUntil = Time.time + seconds; }

        // A viewer's word that lands: he heard it, so he goes.
        public void ForceHunt(PlayerController p)
        {
            // Dead or missing players are ignored.
            if (p == null || !p.Alive) return;
            // If already chasing, StartChase only retargets and keeps the original chaseStart, so
            // the chaseMax timer is not reset.
            StartChase(p);
        }

        // Someone alive is looking straight at it, with nothing in between.
        bool Watched()
        {
            // Tests against a point 1.3 above the pivot, roughly the monster's chest.
            Vector3 me = transform.position + Vector3.up * 1.3f;
            foreach (var p in PlayerController.All)
            {
                if (!p.Alive) continue;
                Vector3 to = me - p.head.position;
                float d = to.magnitude; if (d > 30f) continue;
                // The player's head must face within 38 degrees of the monster.
                if (Vector3.Angle(p.head.forward, to) > 38f) continue;
                // The ray stops 0.6 short of the target point; any Env hit before that blocks this
                // player's view.
                if (Physics.Raycast(p.head.position, to / d, d - 0.6f, Layers.Env, QueryTriggerInteraction.Ignore)) continue;
                return true;
            }
            return false;
        }

        void Update()
        {
            // Visuals run on every peer, the server included, before the server-only checks below.
            ClientVisuals();
            // Runs after ClientVisuals has set the animator speed for this frame, so a watched
            // demon stays frozen.
            if (anim && Frozen.Value) anim.speed = 0f;
            if (!IsServer) return;
            // Off the navmesh the agent cannot path, so the whole tick is skipped.
            if (!agent.isOnNavMesh) return;

            // AI ticks about 6.7 times per second; the per-tick 0.15 added to Stats.chased below
            // assumes this interval.
            if (Time.time < nextThink) return; nextThink = Time.time + 0.15f;
            float t = Time.time - stateTime;

            // The demon will not move while it is seen.
            if (kind == MonsterKind.Demonio)
            {
                // Frozen is written only when it changes, which avoids sending the same value
                // every tick.
                bool s = Watched();
                if (Frozen.Value != s) Frozen.Value = s;
                agent.isStopped = s;
                // While watched it does nothing else, including attacks already wound up.
                if (s) return;
            }

            // The Lurker runs its own cycle.
            if (kind == MonsterKind.Ghoul && GhoulThink(t)) return;
            // The lady cannot stand light.
            if (kind == MonsterKind.Dama && State.Value != MState.Stunned && State.Value != MState.Retreat && IsLit())
            { Stun(1.3f, scream: true); return; }
            // Salt holds it in place.
            if (State.Value != MState.Stunned && State.Value != MState.Retreat && GameDirector.I && GameDirector.I.InSalt(transform.position))
            { Stun(2f, kind == MonsterKind.Dama); return; }

            // Retreat and Stunned are exempt from the light and salt checks above, so a stun
            // cannot restart itself every tick.
            switch (State.Value)
            {
                case MState.Dormant:
                    // Dormant monsters wake here only by sight; noise wakes them through Hear.
                    var opener = Look(); if (opener) StartChase(opener);
                    break;

                case MState.Wander:
                    // nextHowl starts at zero, so the werewolf howls on its first wandering tick
                    // and then every 35 to 70 seconds.
                    if (kind == MonsterKind.Lobisomem && Time.time > nextHowl)
                    { nextHowl = Time.time + Random.Range(35f, 70f); HowlRpc(); }
                    agent.speed = walkSpeed * Spd;
                    // A new roam point is chosen when there is no path, when it has arrived, or
                    // after 14 seconds; resetting stateTime restarts that 14-second count.
                    if (!agent.hasPath || agent.remainingDistance < 1f || t > 14f)
                    { Roam(20f); stateTime = Time.time; }
                    if (kind == MonsterKind.Mordomo) CloseDoorsBehind();
                    // The Dama warps toward a victim only when nobody is within 22 units and more
                    // than 12 seconds have passed since the last roam choice.
                    if (kind == MonsterKind.Dama && t > 12f && NearestAlive(22f) == null)
                    {
                        HauntSomeone();
                    }
                    // Seeing anyone interrupts wandering at once.
                    var spot = Look(); if (spot) StartChase(spot);
                    break;

                case MState.Investigate:
                    // Armadura investigates at full chase speed, the others at 1.4 times walking
                    // speed.
                    agent.speed = (kind == MonsterKind.Armadura ? chaseSpeed : walkSpeed * 1.4f) * Spd;
                    // It leaves only once within 1.2 of the spot and past 6 seconds in the state;
                    // arriving at 3 s means lingering there until 6 s.
                    if (agent.remainingDistance < 1.2f && t > 1f) { if (t > 6f) SetState(kind == MonsterKind.Armadura ? MState.Dormant : MState.Wander); }
                    var seen = Look(); if (seen) StartChase(seen);
                    break;

                case MState.Chase:
                    agent.speed = chaseSpeed * Spd;
                    // A dead or missing target ends the chase.
                    if (target == null || !target.Alive) { SetState(MState.Wander); break; }
                    // time spent being chased
                    target.Stats.chased += 0.15f;
                    // lastSeen feeds the five-second lost-track test; lastSeenPos is the point the
                    // agent heads for.
                    if (CanSee(target)) { lastSeen = Time.time; lastSeenPos = target.transform.position; }
                    // Repaths every 0.25 s to the last seen position, not the live one, so a
                    // hidden player is followed only to where they were seen.
                    if (Time.time > nextRepath) { nextRepath = Time.time + 0.25f; agent.SetDestination(lastSeenPos); }
                    // gives up after a while and backs off
                    if (Time.time - chaseStart > chaseMax) { Retreat(); break; }
                    // lost track
                    if (Time.time - lastSeen > 5f) { Investigate(lastSeenPos); break; }
                    // Closer than 1.6 starts the windup; the agent stops there because SetState
                    // halts it in Windup.
                    if (Vector3.Distance(transform.position, target.transform.position) < 1.6f)
                    { SetState(MState.Windup); WindupRpc(); }
                    // Reached only on ticks that did not leave the chase above.
                    OpenDoorsAhead();
                    break;

                case MState.Windup:
                    // Turns halfway toward the target each tick, yaw only because Flat removes
                    // height.
                    if (target != null) transform.rotation = Quaternion.Slerp(transform.rotation,
                        Quaternion.LookRotation(Flat(target.transform.position - transform.position)), 0.5f);
                    // The strike lands after 0.65 s if the target is within 2.3; that reach is
                    // wider than the 1.6 trigger, so a small step back still gets hit.
                    if (t > 0.65f)
                    {
                        if (target != null && target.Alive && Vector3.Distance(transform.position, target.transform.position) < 2.3f)
                        { target.Damage(damage, deathCause); HitRpc(target.transform.position); Retreat(); }
                        else SetState(MState.Chase);
                    }
                    break;

                case MState.Retreat:
                    // After Retreat it wanders again at 12 s, or 4 s for Aldric; Armadura goes
                    // back to Dormant instead.
                    agent.speed = walkSpeed * 1.5f * Spd;
                    // Aldric is back on his rounds sooner than the others.
                    if (t > (kind == MonsterKind.Aldric ? 4f : 12f)) SetState(kind == MonsterKind.Armadura ? MState.Dormant : MState.Wander);
                    break;

                case MState.Stunned:
                    // The Dama jumps away before retreating; other kinds retreat from where they
                    // stand.
                    if (t > stunLength) { if (kind == MonsterKind.Dama) TeleportFar(); Retreat(); }
                    break;
            }
        }

        /// <summary>
        /// A near-zero flat vector becomes forward so LookRotation is never handed a zero
        /// direction.
        /// </summary>
        static Vector3 Flat(Vector3 v) { v.y = 0; return v.sqrMagnitude < 0.001f ? Vector3.forward : v; }

        void StartChase(PlayerController p)
        {
            // Records whether this begins a new chase, so chaseStart and the chase sound fire only
            // then.
            bool fresh = State.Value != MState.Chase;
            // Resetting lastSeen gives five seconds before the lost-track rule can fire.
            target = p; Target.Value = p.OwnerClientId; lastSeen = Time.time; lastSeenPos = p.transform.position;
            if (fresh)
            {
                chaseStart = Time.time; SetState(MState.Chase);
                Target.Value = p.OwnerClientId; ChaseRpc(p.OwnerClientId);
            }
        }

        /// <summary>
        /// State is set before the destination so SetState's isStopped update does not halt the new
        /// path.
        /// </summary>
        void Investigate(Vector3 pos) { investigatePos = pos; SetState(MState.Investigate); agent.SetDestination(pos); }

        void Retreat()
        {
            // Aims 20 units directly away from the nearest player within 40; with nobody near, it
            // samples around its own position.
            SetState(MState.Retreat);
            Vector3 away = transform.position;
            var nearest = NearestAlive(40f);
            if (nearest) away += (transform.position - nearest.transform.position).normalized * 20f;
            // Within 10 units of that aim point; failing that it falls back to a random roam.
            if (NavMesh.SamplePosition(away, out var hit, 10f, NavMesh.AllAreas)) agent.SetDestination(hit.position);
            else Roam(25f);
        }

        void Roam(float radius)
        {
            // Up to eight random tries inside a sphere of the radius; if all fail, the agent keeps
            // its current destination.
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = transform.position + Random.insideUnitSphere * radius;
                // The werewolf refuses roam points that have a roof above them.
                if (kind == MonsterKind.Lobisomem && !Outdoors(p)) continue;
                if (NavMesh.SamplePosition(p, out var hit, 4f, NavMesh.AllAreas)) { agent.SetDestination(hit.position); return; }
            }
        }

        // A noise within its radius, scaled by hearing, sends it to look.
        void Hear(Vector3 pos, float radius, bool voice)
        {
            // Non-voice noises are ignored by the Bruxa.
            if (kind == MonsterKind.Bruxa && !voice) return;   // she only hears voices
            // A monster that is busy retreating, stunned, striking or emerging ignores noise.
            if (State.Value == MState.Retreat || State.Value == MState.Stunned || State.Value == MState.Windup ||
                State.Value == MState.Emerging) return;
            // With hearing 1 and HearingMul 1, a boosted monster hears a noise of radius 10 up to
            // 20 units away.
            float mul = hearing * ChatMods.HearingMul * (Time.time < hearingBoostUntil ? 2f : 1f);
            if (Vector3.Distance(transform.position, pos) > radius * mul) return;
            // A sleeping Ghoul is not sent to look; its next appearance is pulled to within 3
            // seconds instead.
            if (kind == MonsterKind.Ghoul && State.Value == MState.Dormant)
            { ghoulNext = Mathf.Min(ghoulNext, Time.time + 3f); return; }   // brings its next appearance forward
            // During a chase only the Bruxa uses noise, treating the voice's position as a fresh
            // sighting.
            if (State.Value == MState.Chase) { if (kind == MonsterKind.Bruxa) { lastSeen = Time.time; lastSeenPos = pos; } return; }
            // The wake sound plays only when a dormant monster is roused.
            if (State.Value == MState.Dormant) WakeRpc();
            Investigate(pos);
        }

        PlayerController Look()
        {
            // Picks the nearest player that CanSee accepts, or null if none.
            PlayerController best = null; float bd = float.MaxValue;
            foreach (var p in PlayerController.All)
            {
                if (!p.Alive || !CanSee(p)) continue;
                float d = Vector3.Distance(transform.position, p.transform.position);
                if (d < bd) { bd = d; best = p; }
            }
            return best;
        }

        bool CanSee(PlayerController p)
        {
            // The werewolf only sees those who are outdoors.
            if (kind == MonsterKind.Lobisomem && !Outdoors(p.transform.position)) return false;
            // Sight starts 1.6 above the pivot.
            Vector3 eye = transform.position + Vector3.up * 1.6f;
            Vector3 to = p.head.position - eye;
            float dist = to.magnitude;
            // Within 2.2 the player counts as seen regardless of angle, light or walls; only the
            // werewolf's outdoor rule comes first.
            if (dist < 2.2f) return true;                     // hears/feels you close
            float range = sightRange;
            if (!p.FlashlightOn.Value) range *= 0.6f;          // dark makes you harder to pick out
            // With sightRange 12, a crouching player with the light off is seen only within 12 ×
            // 0.6 × 0.6 = 4.32.
            if (p.Crouching.Value) range *= 0.6f;
            if (dist > range) return false;
            // Outside half of sightAngle from forward counts as unseen.
            if (Vector3.Angle(transform.forward, to) > sightAngle * 0.5f) return false;
            return !Physics.Raycast(eye, to / dist, dist, Layers.Env, QueryTriggerInteraction.Ignore);
        }

        PlayerController NearestAlive(float within)
        {
            // Starting at the limit means only players closer than within are returned; otherwise
            // null.
            PlayerController best = null; float bd = within;
            foreach (var p in PlayerController.All)
            {
                if (!p.Alive) continue;
                float d = Vector3.Distance(transform.position, p.transform.position);
                if (d < bd) { bd = d; best = p; }
            }
            return best;
        }

        // Flashlight beam near enough to blind something.
        bool IsLit()
        {
            Vector3 me = transform.position + Vector3.up * 1.3f;
            foreach (var p in PlayerController.All)
            {
                if (!p.Alive || !p.FlashlightOn.Value) continue;
                Vector3 to = me - p.head.position;
                float d = to.magnitude; if (d > 13f) continue;
                // The beam is built from the replicated pitch and the body's yaw rather than from
                // the head transform.
                Vector3 beam = Quaternion.Euler(p.Pitch.Value, p.transform.eulerAngles.y, 0) * Vector3.forward;
                // Counts as lit only within 13 units and a 16-degree cone of the beam.
                if (Vector3.Angle(beam, to) > 16f) continue;
                if (Physics.Raycast(p.head.position, to / d, d, Layers.Env, QueryTriggerInteraction.Ignore)) continue;
                return true;
            }
            return false;
        }

        // ---- fight hooks ----
        public void Enrage() { walkSpeed *= 1.5f; chaseSpeed *= 1.4f; }
        public void Stun(float seconds, bool scream)
        {
            // Only the server applies stuns, and Aldric ignores them.
            if (!IsServer || kind == MonsterKind.Aldric) return;           // Aldric is never stunned
            stunLength = seconds; SetState(MState.Stunned);
            if (scream) StunRpc();
        }

        void TeleportFar()
        {
            // Tries up to ten spawn spots for one whose nearest living player is over 18 away; if
            // none qualifies, it stays put.
            var spots = GameDirector.I ? GameDirector.I.monsterSpots : null;
            if (spots == null || spots.Length == 0) return;
            for (int i = 0; i < 10; i++)
            {
                var s = spots[Random.Range(0, spots.Length)].position;
                var nearest = NearestTo(s);
                if (nearest == null || Vector3.Distance(nearest.transform.position, s) > 18f)
                { agent.Warp(s); return; }
            }
        }

        void HauntSomeone()
        {
            var spots = GameDirector.I ? GameDirector.I.monsterSpots : null;
            if (spots == null || spots.Length == 0 || PlayerController.AliveCount == 0) return;
            // Players in the carriage are never chosen as victims.
            var v = PlayerController.All.FindAll(p => p.Alive && !p.InCarriage.Value);
            if (v.Count == 0) return;
            var vict = v[Random.Range(0, v.Count)];
            // a spot near the victim, but not on top of him
            for (int i = 0; i < 12; i++)
            {
                var s = spots[Random.Range(0, spots.Length)].position;
                float d = Vector3.Distance(s, vict.transform.position);
                // The spot must be between 10 and 22 units from the victim; after twelve misses
                // nothing happens.
                if (d > 10f && d < 22f)
                {
                    // It then walks toward where the victim stood at this moment.
                    agent.Warp(s); Investigate(vict.transform.position); return;
                }
            }
        }

        static PlayerController NearestTo(Vector3 pos)
        {
            PlayerController best = null; float bd = float.MaxValue;
            foreach (var p in PlayerController.All)
            {
                if (!p.Alive) continue;
                float d = Vector3.Distance(pos, p.transform.position);
                if (d < bd) { bd = d; best = p; }
            }
            return best;
        }

        void OpenDoorsAhead()
        {
            var doors = DoorSystem.I; if (!doors) return;
            // Looks one unit ahead for a door within 1.8 and opens it on the server.
            int i = doors.Nearest(transform.position + transform.forward, 1.8f, false);
            if (i >= 0) doors.SetServer(i, true);   // he brushes past a door, he doesn't stop until it's open
        }

        void CloseDoorsBehind()
        {
            var doors = DoorSystem.I; if (!doors) return;
            int i = doors.Nearest(transform.position - transform.forward * 1.5f, 1.5f, true);
            // A door 1.5 behind is closed with a 30% chance on each wandering tick.
            if (i >= 0 && Random.value < 0.3f) doors.SetServer(i, false);
        }

        void ClientVisuals()
        {
            // Movement first, so the walk cycle is right from frame one.
            float dtC = Mathf.Max(Time.deltaTime, 1e-4f);
            // Velocity comes from position change because clients have no running agent; dtC has a
            // floor so the division never uses zero.
            var v = (transform.position - lastPos) / dtC; lastPos = transform.position;
            // Jumps above 15 units per second come from warps and are not treated as walking.
            if (v.magnitude > 15f) v = Vector3.zero;            // teleport, not locomotion
            // Lerp weight is dtC × 8, about 0.13 per frame at 60 fps, which smooths frame-to-frame
            // jitter.
            smoothVel = Vector3.Lerp(smoothVel, v, dtC * 8f);
            float sp = new Vector3(smoothVel.x, 0, smoothVel.z).magnitude;
            if (anim)
            {
                var moving = sp > 0.15f;   // locomotion IS the net transform now — no inferred intent
                anim.SetFloat(MoveSpeed, sp);
                // Gait bands: stopped below 0.15, then 1 below 2, 2 below 4.2, and 3 above; a
                // speed of 3 gives gait 2.
                anim.SetInteger(Gait, !moving ? 0 : (sp < 2f ? 1 : sp < 4.2f ? 2 : 3));
                anim.SetBool(InputHeld, moving);
                anim.SetBool(Stopped, !moving);
                anim.SetBool(Walking, sp < 2f);
                anim.SetBool(Grounded, true);
                anim.SetFloat(StrafeZ, 1f); anim.SetFloat(FwdStrafe, 1f);
                // Stopping the animator here holds the stunned pose; Update may override this for
                // a frozen demon.
                anim.speed = State.Value == MState.Stunned ? 0f : 1f;   // freeze while stunned
            }
            // Lurker: invisible and silent while dormant or emerging.
            if (kind == MonsterKind.Ghoul)
            {
                // The Ghoul's renderers and voice are off while it is Dormant or Emerging, on
                // every peer.
                var hidden = State.Value == MState.Dormant || State.Value == MState.Emerging;
                if (rends == null) rends = GetComponentsInChildren<Renderer>();
                foreach (var r in rends) if (r) r.enabled = !hidden;
                if (voice) voice.mute = hidden;
            }
            // Louder while hunting, quieter otherwise.
            if (voice)
            {
                // Volume moves at one unit per second toward 1 while hunting and 0.35 otherwise.
                voice.volume = Mathf.MoveTowards(voice.volume, IsHunting ? 1f : 0.35f, dtC);
            }
        }

        // Above its head: the viewer who summoned it.
        void ShowPossessor(string viewer)
        {
            // The label is built once; later Possessor changes do not rename an existing label.
            if (string.IsNullOrEmpty(viewer) || possessLabel) return;
            var o = new GameObject("Possessor");
            // Layer 2 is Unity's built-in Ignore Raycast layer, so the label does not block
            // raycasts.
            o.layer = 2;
            // Parenting without keeping world position lets the local offset place it above the
            // monster.
            o.transform.SetParent(transform, false);
            o.transform.localPosition = Vector3.up * 2.35f;   // above the head
            possessLabel = o.AddComponent<TextMeshPro>();
            possessLabel.font = UIKit.Fell;
            possessLabel.fontSize = 3.0f;
            possessLabel.alignment = TextAlignmentOptions.Center;
            possessLabel.color = UIKit.Twitch;
            possessLabel.rectTransform.sizeDelta = new Vector2(6, 1);
            possessLabel.text = "@" + viewer;
            // A small light in the same colour so the label reads in the dark.
            var lt = o.AddComponent<Light>();
            lt.type = LightType.Point; lt.range = 4; lt.intensity = 3; lt.color = UIKit.Twitch;
            Sfx.At("sig_armadura", transform.position, 1f, 35f);
        }

        void LateUpdate()
        {
            // Matches the camera's rotation each frame so the text always faces the viewer.
            if (possessLabel && Camera.main) possessLabel.transform.rotation = Camera.main.transform.rotation;
        }

        void OnStateChangedClient(MState s)
        {
            // Every peer hears the kind's signature sound when the chase begins.
            if (s == MState.Chase) Sfx.At("sig_" + KindId, transform.position, 1f, 35f);
        }

        // ---- Lurker ----
        float ghoulNext = 20f;
        bool GhoulThink(float t)
        {
            switch (State.Value)
            {
                case MState.Dormant:
                    // Holds still until ghoulNext, which starts at 20, so the first appearance
                    // comes at least 20 seconds into play.
                    agent.isStopped = true;
                    if (Time.time < ghoulNext) return true;
                    var v = PlayerController.All.FindAll(p => p.Alive && !p.InCarriage.Value);
                    if (v.Count == 0) { ghoulNext = Time.time + 5f; return true; }
                    ghoulVictim = v[Random.Range(0, v.Count)];
                    // Appears 4 to 7 units behind a random victim; if no navmesh lies within 3 of
                    // that spot, it retries in 3 seconds.
                    if (!NavMesh.SamplePosition(ghoulVictim.transform.position - ghoulVictim.transform.forward * Random.Range(4f, 7f),
                        out var hit, 3f, NavMesh.AllAreas))
                    { ghoulNext = Time.time + 3f; return true; }
                    agent.Warp(hit.position); SetState(MState.Emerging);
                    // The scratch plays at the spawn point while the body is still hidden.
                    ScratchRpc(hit.position + Vector3.up);
                    return true;
                case MState.Emerging:
                    // After 2.4 s emerging it hunts the chosen victim, or hides again if that
                    // victim is gone or dead.
                    if (t > 2.4f)
                    {
                        if (ghoulVictim && ghoulVictim.Alive) { chaseStart = Time.time; StartChase(ghoulVictim); }
                        else Hide();
                    }
                    return true;
                case MState.Retreat: case MState.Stunned:
                    // Retreat and Stunned last only 0.6 s for the Ghoul before it vanishes.
                    if (t > 0.6f) Hide();
                    return true;
                case MState.Chase:
                    if (IsLit()) { Hide(); return true; }   // the light his victim carries drives him off
                    // Losing sight of the victim for 5 s sends him back into the walls.
                    if (Time.time - lastSeen > 5f) { Hide(); return true; }
                    // Returning false lets the salt check and the Chase case in Update run as
                    // usual.
                    return false;
            }
            return false;
        }
        /// <summary>
        /// Each hiding lasts between 18 and 35 seconds before the next appearance.
        /// </summary>
        void Hide() { SetState(MState.Dormant); ghoulNext = Time.time + Random.Range(18f, 35f); }

        [Rpc(SendTo.Everyone)] void ScratchRpc(Vector3 at) => Sfx.At("sig_ghoul", at, 1f, 18f);

        PlayerController ghoulVictim;
        /// <summary>
        /// Builds the per-kind sound keys used by the signature, chase and windup sounds.
        /// </summary>
        string KindId => kind == MonsterKind.Dama ? "dama" : kind == MonsterKind.Armadura ? "armadura" :
                         kind == MonsterKind.Lobisomem ? "lobisomem" : kind == MonsterKind.Ghoul ? "ghoul" :
                         kind == MonsterKind.Bruxa ? "bruxa" :
                         kind == MonsterKind.Aldric ? "aldric" : kind == MonsterKind.Demonio ? "aldric" : "mordomo";

        /// <summary>
        /// Outdoors means no Env geometry within 15 units straight up from 1.2 above the point.
        /// </summary>
        static bool Outdoors(Vector3 p) { return !Physics.Raycast(p + Vector3.up * 1.2f, Vector3.up, 15f, Layers.Env, QueryTriggerInteraction.Ignore); }

        [Rpc(SendTo.Everyone)]
        void ChaseRpc(ulong chased)
        {
            // Only the chased player's screen shakes; everyone else hears nothing from this call.
            // The target comes with the call, since Target's update may reach a client after it.
            if (PlayerController.Local && chased == PlayerController.Local.OwnerClientId)
            {
                // Runs only on the client that owns the chased player.
                ScreenFX.Shake(0.2f, 0.3f);
            }
        }
        [Rpc(SendTo.Everyone)]
        void WindupRpc() { Sfx.At("ataque_" + KindId, transform.position, 1f, 25f); }
        [Rpc(SendTo.Everyone)]
        void HitRpc(Vector3 at) { Sfx.At("golpe", at, 1f, 25f); }
        [Rpc(SendTo.Everyone)]
        void HowlRpc() { Sfx.At("uivo", transform.position, 1f, 120f); }
        [Rpc(SendTo.Everyone)]
        void WakeRpc() { Sfx.At("sig_armadura", transform.position, 1f, 30f); }
        [Rpc(SendTo.Everyone)]
        void StunRpc() { Sfx.At("dama_grito", transform.position, 1f, 40f); ScreenFX.Glitch(0.4f); }
    }
}
