// A hosted night played through keys and mouse (the input stand-in, as AutoTest drives it) on the stand-in
// physics and navigation: moving, the light, relics, delivery, doors, the kit, monsters, catacombs, the
// Other Side and the ghost; plus the rules those rest on.
using System.Linq;
using LorlaRia;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Input is driven by queuing state events on a keyboard and mouse that this test instance
    /// adds, then stepping frames; Night sets up a quiet hosted night first.
    /// </summary>
    public class PlayTests : GameTest
    {
        Keyboard kb;
        Mouse mouse;

        /// <summary>
        /// Both AutoTest fields are static, so they are put back here or they would carry into
        /// later tests.
        /// </summary>
        public override void Dispose() { AutoTest.God = false; AutoTest.NightSecondsOverride = -1; base.Dispose(); }

        /// <summary>Holds exactly these keys from the next frame on (AutoTest's KeyHold).</summary>
        void Keys(params Key[] keys)
        {
            // Added once and made current so the game reads these devices; the mouse is created
            // here too, which Buttons relies on.
            if (kb == null) { kb = InputSystem.AddDevice<Keyboard>(); kb.MakeCurrent(); mouse = InputSystem.AddDevice<Mouse>(); mouse.MakeCurrent(); }
            // A KeyboardState carries the whole key set, so Keys() with no arguments releases
            // every key.
            InputSystem.QueueStateEvent(kb, new KeyboardState(keys));
        }

        /// <summary>Down for two frames, up for one (AutoTest's Press).</summary>
        void Tap(Key key) { Keys(key); Frames(2); Keys(); Frames(1); }

        /// <summary>
        /// Bit 1 is the left button and bit 2 the right, so both together send 3; calling Keys
        /// first releases the keyboard and creates the mouse if it is still missing.
        /// </summary>
        void Buttons(bool left, bool right = false)
        {
            Keys();
            InputSystem.QueueStateEvent(mouse, new MouseState { buttons = (ushort)((left ? 1 : 0) | (right ? 2 : 0)) });
        }

        /// <summary>Starts night 1 as host with the player standing at pos, facing yaw.</summary>
        PlayerController Night(Vector3? at = null, float yaw = 0)
        {
            AutoTest.NightSecondsOverride = 1e5f;   // no hour strikes (and chat effects) mid-test
            var me = HostLocal();
            StartNight();
            Keys();
            Frames(2);
            // A quiet house: no monsters and no anomalous doors unless a test brings them.
            foreach (var m in Monster.All.ToArray()) m.NetworkObject.Despawn(true);
            // The private anomaly list is reached by reflection and cleared for every door.
            for (int i = 0; i < DoorSystem.I.doors.Length; i++) DoorList("anomaly")[i] = false;
            if (at.HasValue) Tp(me, at.Value, yaw);
            return me;
        }

        static void Tp(PlayerController me, Vector3 at, float yaw)
        {
            // The yaw goes to both calls, so the view faces where the body was turned and starts
            // level; three frames let the move apply.
            me.TeleportRpc(at, yaw);
            me.AutoLook(yaw, 0);
            Frames(3);
        }

        /// <summary>Aims the head at a point, as AutoTest's Look does.</summary>
        static void Look(PlayerController me, Vector3 target)
        {
            var to = target - me.head.position;
            var flat = new Vector3(to.x, 0, to.z);
            // Pitch is the negative elevation angle: a target 1 m below at 1 m across gives
            // Atan2(-1, 1) = -45°, so +45, which looks down.
            me.AutoLook(Quaternion.LookRotation(flat).eulerAngles.y, -Mathf.Atan2(to.y, flat.magnitude) * Mathf.Rad2Deg);
            Frames(2);
        }

        /// <summary>
        /// The aim point is the centre of the relic's collider bounds.
        /// </summary>
        static Vector3 Center(Relic r) => r.GetComponentInChildren<Collider>().bounds.center;

        /// <summary>A relic of the given name placed on the floor at pos (as the director spawns them).</summary>
        static Relic Put(string name, Vector3 pos)
        {
            // A prefix match, so "Vaso" finds "Vaso Chinês".
            var prefab = GameDirector.I.relicPrefabs.First(p => p.displayName.StartsWith(name));
            var r = GameDirector.I.SpawnRelic(prefab, pos, Quaternion.identity);
            Frames(2);
            return r;
        }

        // J14
        [Fact]
        public void WalksCrouchesAndJumps()
        {
            var me = Night(new Vector3(7.5f, 0, 5f), 0);
            var start = me.transform.position;
            Keys(Key.W); Frames(30);
            float walked = me.transform.position.z - start.z;
            // Walking covers 2–3.2 m in 30 frames; crouched, the same 30 frames must cover only
            // 1–1.7 m.
            Assert.InRange(walked, 2f, 3.2f);
            Assert.True(me.Stats.noise > 0, "footsteps make noise");
            Keys(Key.W, Key.C); Frames(30);
            Assert.True(me.Crouching.Value);
            Assert.InRange(me.GetComponent<CharacterController>().height, 1f, 1.3f);
            float crouched = me.transform.position.z - start.z - walked;
            Assert.InRange(crouched, 1f, 1.7f);
            // Releasing C stands the player back up within 10 frames.
            Keys(); Frames(10);
            Assert.False(me.Crouching.Value);
            float ground = me.transform.position.y, top = ground;
            // Space is held for only two frames; the peak over the next 20 frames must be 0.3–1.5
            // m, and 20 frames later the player is back on the ground to two decimals.
            Keys(Key.Space); Frames(2); Keys();
            for (int i = 0; i < 20; i++) { Frames(1); top = Mathf.Max(top, me.transform.position.y); }
            Assert.InRange(top - ground, 0.3f, 1.5f);
            Frames(20);
            Assert.Equal(ground, me.transform.position.y, 2);
        }

        // J15
        [Fact]
        public void FlashlightTogglesDrainsAndSwapsSpare()
        {
            var me = Night();
            foreach (var r in Relic.All.ToArray()) r.NetworkObject.Despawn(true);   // five minutes of physics we do not need
            Assert.True(me.FlashlightOn.Value);
            Tap(Key.F);
            Assert.False(me.FlashlightOn.Value);
            Tap(Key.F);
            Assert.True(me.FlashlightOn.Value);
            // 24 steps of 2.5 s make 60 s; at 300 s for a full battery that drains 0.2 and leaves
            // about 0.8.
            Frames(24, 2.5f);
            Assert.InRange(me.Battery, 0.75f, 0.85f);   // 300 s of light
            // Once the charge reaches zero the light turns off by itself, and F cannot turn it
            // back on.
            Until(() => me.Battery <= 0, 250, 2.5f);
            Frames(1);
            Assert.False(me.FlashlightOn.Value);
            Tap(Key.F);
            Assert.False(me.FlashlightOn.Value);
            // A spare battery in the inventory is used at once: the charge returns to 1 and the
            // spare is gone.
            me.Inv.GiveServer(ToolId.Bateria, 1);
            Frames(2);
            Assert.Equal(1f, me.Battery);
            Assert.Equal(0, me.Inv.Has(ToolId.Bateria));
            Assert.True(Shows("Bateria trocada."));
            Tap(Key.F);
            Assert.True(me.FlashlightOn.Value);
        }

        // J16
        [Fact]
        public void HoldingLeftButtonGrabsARelicInFrontButNotFromFourMetres()
        {
            var me = Night(new Vector3(7.5f, 0, 13f), 0);
            var r = Put("Candelabro", new Vector3(7.5f, 0, 17f));
            Look(me, Center(r));
            // From about 4 m the grab fails.
            Buttons(true); Frames(5);
            Assert.Equal(0ul, me.HoldingId.Value);
            Buttons(false); Frames(2);
            // Now 1.4 m from where the relic was placed.
            Tp(me, new Vector3(7.5f, 0, 15.6f), 0);
            Frames(40);
            Look(me, Center(r));
            Buttons(true); Frames(5);
            Assert.Equal(r.NetworkObjectId, me.HoldingId.Value);
            Assert.Equal(1, r.HolderCount);
            // Looking level again lifts the held relic up to hand height.
            me.AutoLook(0, 0); Frames(20);
            Assert.True(r.transform.position.y > 0.5f, "the relic is lifted to the hand");
            // Thrown at the back wall it loses value.
            Frames(40);
            int before = r.Value.Value;
            // Left and right together for two frames throws it, and the release follows.
            Buttons(true, true); Frames(2); Buttons(false); Frames(20);
            Assert.Equal(0ul, me.HoldingId.Value);
            // The throw must cost at least 10 yet leave at least 1, so the relic is damaged but
            // not broken.
            Assert.InRange(r.Value.Value, 1, before - 10);
        }

        [Fact]
        public void ImpactsCostValueByFragilityAndAWeakRelicBreaks()
        {
            var me = Night(new Vector3(7.5f, 0, 5f), 0);
            var r = Put("Vaso", new Vector3(7.5f, 0, 9f));
            var floor = r.transform.position;
            Frames(62);
            // A known value of 300, so the loss from each drop can be measured.
            r.Value.Value = 300;
            // A 0.3 m drop costs nothing.
            r.Warp(floor + Vector3.up * 0.3f); Frames(30);
            Assert.Equal(300, r.Value.Value);
            r.Warp(floor + Vector3.up * 2.5f); Frames(40);
            // About 7 m/s on landing: 90 * 0.07 * (7 - 3.2) * fragility 2.5 = 60.
            Assert.InRange(300 - r.Value.Value, 50, 70);
            // With only 40 left, the same drop's loss of about 60 breaks it: it is despawned,
            // Broken counts 1, and a notice is shown.
            r.Value.Value = 40;
            r.Warp(floor + Vector3.up * 2.5f); Frames(40);
            Assert.False(r.IsSpawned);
            Assert.Equal(1, GameDirector.I.Broken.Value);
            Assert.True(Shows("Vaso Chinês quebrou!"));
        }

        [Fact]
        public void HandsGrowWithSizeButNeverPastTheLiving()
        {
            var me = Night();
            // Hands needed per size group, smallest to largest and with the piano included, must
            // be 1, 1, 2, 3.
            Assert.Equal(new[] { 1, 1, 2, 3 }, GameDirector.I.relicPrefabs.Concat(new[] { GameDirector.I.pianoPrefab })
                .GroupBy(p => p.size).OrderBy(g => g.Key).Select(g => g.First().HandsRequired));
            var piano = Relic.All.First(x => x.size == RelicSize.Enorme);
            // With one living player, even the piano's hands needed right now is 1.
            Assert.Equal(1, piano.HandsRequiredNow);
            Tp(me, piano.transform.position - Vector3.forward * 2.3f, 0);
            Look(me, Center(piano));
            Buttons(true); Frames(3);
            Assert.Equal(piano.NetworkObjectId, me.HoldingId.Value);
            me.AutoLook(0, 0); Frames(30);
            Assert.True(piano.transform.position.y > 0.3f, "one living player lifts the piano alone");
        }

        // J17
        [Fact]
        public void ARelicDroppedInTheCarriageZoneIsDelivered()
        {
            var me = Night(new Vector3(5f, 0, -17.5f), 0);
            var gd = GameDirector.I;
            var r = Put("Testamento", new Vector3(5f, 0, -16.2f));   // never the notary's request
            int value = r.Value.Value;
            Look(me, Center(r));
            Buttons(true); Frames(3);
            me.AutoLook(0, 0);
            // Carrying the relic forward into the zone; while it is held, Delivered stays at 0.
            Keys(Key.W); Frames(40); Keys(); Frames(5);
            Assert.Equal(r.NetworkObjectId, me.HoldingId.Value);
            Assert.Equal(0, gd.Delivered.Value);   // held relics do not count
            // Releasing it in the zone delivers it: the relic despawns and its value is added.
            Buttons(false); Frames(20);
            Assert.False(r.IsSpawned);
            Assert.Equal(value, gd.Delivered.Value);
            // The notary's request pays +150 once; a fake pays nothing.
            var asked = gd.relicPrefabs.First(p => p.displayName == gd.Request.Value.ToString());
            int total = value;
            // Two copies of the requested relic are placed straight in the zone. Only the first
            // adds 150 on top of its value; with values 80 and 90, for example, the total grows by
            // 230 and then by 90.
            for (int i = 0; i < 2; i++)
            {
                var q = Put(asked.displayName, gd.carriage.zone.bounds.center);
                total += q.Value.Value + (i == 0 ? 150 : 0);
                Frames(10);
                Assert.Equal(total, gd.Delivered.Value);
            }
            // Marked fake before any frame runs, it adds nothing and shows "era FALSA!".
            gd.SpawnRelic(asked, gd.carriage.zone.bounds.center, Quaternion.identity).fake = true;
            Frames(10);
            Assert.Equal(total, gd.Delivered.Value);
            Assert.True(Shows("era FALSA!"));
        }

        /// <summary>
        /// Reads DoorSystem's private NetworkList fields by name.
        /// </summary>
        static Unity.Netcode.NetworkList<bool> DoorList(string name) => (Unity.Netcode.NetworkList<bool>)typeof(DoorSystem)
            .GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(DoorSystem.I);

        /// <summary>
        /// Locks and closes the door together, then gives the doors 15 frames to follow.
        /// </summary>
        static void Lock(int door) { DoorList("locked")[door] = true; DoorList("open")[door] = false; Frames(15); }

        // J18
        [Fact]
        public void LockedDoorsOpenWithTheKeyOrTheCrowbar()
        {
            var me = Night(new Vector3(13.6f, 0, 10f), 90);
            var ds = DoorSystem.I;
            Lock(1);
            // With no key, E leaves door 1 closed and says it needs one.
            Tap(Key.E); Frames(15);
            Assert.False(ds.IsOpen(1));
            Assert.True(Shows("Trancada. Precisa de chave"));
            // The key on the floor ahead: E takes it, E again opens the door with it.
            var key = Object.Instantiate(GameDirector.I.keyPrefab, new Vector3(14.4f, 0.6f, 10f), Quaternion.identity);
            key.NetworkObject.Spawn(true);
            Look(me, key.transform.position);
            // E with the key in view takes it into the inventory and removes it from the world.
            Tap(Key.E);
            Assert.Equal(1, me.Inv.Has(ToolId.Chave));
            Assert.False(key.IsSpawned);
            // Turned back to the door, the next E opens it and uses up the key.
            me.AutoLook(90, 0); Frames(2);
            Tap(Key.E);
            Assert.True(ds.IsOpen(1) && !ds.IsLocked(1));
            Assert.Equal(0, me.Inv.Has(ToolId.Chave));
            // The crowbar: hold E for two seconds.
            Tp(me, new Vector3(28.6f, 0, 10f), 90);
            Lock(2);
            me.Inv.GiveServer(ToolId.PeDeCabra, 1);
            // Still locked after 30 frames of holding E; it opens by 65, and the crowbar is kept.
            Keys(Key.E); Frames(30);
            Assert.True(ds.IsLocked(2));
            Frames(35); Keys(); Frames(2);
            Assert.True(ds.IsOpen(2) && !ds.IsLocked(2));
            Assert.Equal(1, me.Inv.Has(ToolId.PeDeCabra));
            // An open anomalous door throws whoever steps into it out at another door.
            for (int i = 0; i < 4; i++) DoorList("anomaly")[i] = i == 3;
            DoorList("open")[3] = true; Frames(15);
            var at = ds.doors[3].Center; at.y = 0;
            // Half a metre along the door's forward puts the player inside the doorway.
            Tp(me, at + ds.doors[3].transform.forward * 0.5f, 90);
            Frames(3);
            // The player is thrown more than 5 m from that door.
            Assert.True(Vector3.Distance(me.transform.position, at) > 5f);
        }

        [Fact]
        public void OnlyTheBustOpensTheSecretDoor()
        {
            Night(new Vector3(73.4f, 0, 18.4f), 90);
            var ds = DoorSystem.I;
            // The secret door is the last one in the list.
            int secret = ds.doors.Length - 1;
            Assert.True(ds.doors[secret].secret && !ds.IsOpen(secret));
            Assert.True(Shows("[E] Girar o busto"));
            Tap(Key.E); Frames(15);
            Assert.True(ds.IsOpen(secret));
            // ToggleRpc leaves the secret door open; only E at the bust closes it again.
            ds.ToggleRpc(secret); Frames(2);
            Assert.True(ds.IsOpen(secret));
            Tap(Key.E); Frames(15);
            Assert.False(ds.IsOpen(secret));
        }

        // J20
        [Fact]
        public void KitKeysShowReadingsDropTheDiaryAndAskTheRecorder()
        {
            var me = Night(new Vector3(7.5f, 0, 5f), 0);
            Tap(Key.Digit1);
            Assert.Equal(KitTool.EMF, InvestigationKit.Current);
            Assert.True(Shows("Medidor EMF") && Shows("EMF  "));
            Tap(Key.Digit2);
            Assert.True(Shows("Termômetro") && Shows("°C"));
            Tap(Key.Digit4);
            Assert.True(Shows("pegadas aparecem no chão"));
            Tap(Key.Digit5);
            Assert.True(Shows("procure orbes"));
            // Pressing the current tool's key again puts the tool away.
            Tap(Key.Digit5);
            Assert.Equal(KitTool.None, InvestigationKit.Current);
            Tap(Key.Digit6);
            Assert.True(Shows("Diário deixado no chão"));
            // The dropped diary is found by its name and must lie at floor height.
            var book = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == "Diario");
            Assert.NotNull(book);
            Assert.InRange(book.transform.position.y, -0.05f, 0.05f);
            Tap(Key.Digit3);
            Assert.True(Shows("Gravador ligado"));
            Tap(Key.R);
            Assert.True(Shows("Tem alguém aqui?"));
        }

        /// <summary>A monster of that kind placed at pos facing yaw, as AutoTest stages one.</summary>
        static Monster Spawn(MonsterKind kind, Vector3 pos, float yaw, MState state = MState.Wander)
        {
            // SpawnMonster takes the kind as an int; TrailerPlace then sets the position, facing
            // and starting state.
            var m = GameDirector.I.SpawnMonster((int)kind, 0);
            m.TrailerPlace(pos, yaw, state);
            Frames(1);
            return m;
        }

        // J25
        [Fact]
        public void AMonsterNearbyWalksToThePlayerAndHitsUnlessGodMode()
        {
            var me = Night(new Vector3(7.5f, 0, 4f), 0);
            var m = Spawn(MonsterKind.Mordomo, new Vector3(7.5f, 0, 14f), 180);
            Until(() => m.State.Value == MState.Chase, 2f);
            // One hit takes HP from 3 to 2, and right after it the monster is close and
            // retreating.
            Until(() => me.Hp.Value < 3, 8f);
            Assert.Equal(2, me.Hp.Value);
            Assert.True(Vector3.Distance(m.transform.position, me.transform.position) < 2.3f);
            Assert.Equal(MState.Retreat, m.State.Value);
            // It must first get 6 m away; then, with God on, a forced hunt ends in Retreat with HP
            // still at 2.
            Until(() => Vector3.Distance(m.transform.position, me.transform.position) > 6f, 6f);
            AutoTest.God = true;
            m.ForceHunt(me);
            Until(() => m.State.Value == MState.Retreat, 10f);
            Assert.Equal(2, me.Hp.Value);
        }

        [Fact]
        public void MonstersWakeOnNoiseHearVoicesAndFleeTheLight()
        {
            var me = Night(new Vector3(7.5f, 0, 3f), 0);
            // The armour sleeps with its back to us until our running steps reach it.
            var armour = Spawn(MonsterKind.Armadura, new Vector3(7.5f, 0, 10f), 0, MState.Dormant);
            Frames(10);
            Assert.Equal(MState.Dormant, armour.State.Value);
            // Four frames of running wake the sleeping armour.
            Keys(Key.W, Key.LeftShift); Frames(4); Keys();
            Assert.Equal(MState.Investigate, armour.State.Value);
            armour.NetworkObject.Despawn(true);
            // The blind witch ignores steps and turns to a voice.
            var witch = Spawn(MonsterKind.Bruxa, new Vector3(26f, 0, 8f), 0);
            Tp(me, new Vector3(17f, 0, 3f), 0);
            // Running 9 m away leaves the witch wandering; only the noise emitted with its last
            // argument true makes her investigate.
            Keys(Key.W, Key.LeftShift); Frames(12); Keys(); Frames(10);
            Assert.Equal(MState.Wander, witch.State.Value);
            Noise.Emit(me.head.position, 6f, true);
            Frames(10);
            Assert.Equal(MState.Investigate, witch.State.Value);
            witch.NetworkObject.Despawn(true);
            // The lady, lit by the flashlight, is stunned; in the dark she is not.
            Tp(me, new Vector3(37f, 0, 3f), 0);
            // The flashlight starts on, so this F turns it off and she stays in the dark; the
            // second F lights her.
            Tap(Key.F);
            var lady = Spawn(MonsterKind.Dama, new Vector3(37f, 0, 12f), 90);
            Look(me, lady.transform.position + Vector3.up * 1.3f);
            Frames(10);
            Assert.Equal(MState.Wander, lady.State.Value);
            Tap(Key.F);
            Frames(10);
            Assert.Equal(MState.Stunned, lady.State.Value);
            Assert.Equal(0f, lady.anim.speed);   // the stun freezes her
        }

        [Fact]
        public void TheLurkerGoesBackIntoTheWallsWhenItLosesItsVictim()
        {
            var me = Night(new Vector3(7.5f, 0, 4f), 180);   // its back to it, so the flashlight does not drive it off
            var ghoul = Spawn(MonsterKind.Ghoul, new Vector3(7.5f, 0, 12f), 180, MState.Dormant);
            ghoul.ForceHunt(me);
            Frames(2);
            Assert.Equal(MState.Chase, ghoul.State.Value);
            Tp(me, new Vector3(70f, 0, 4f), 0);   // far out of its sight
            Until(() => ghoul.State.Value != MState.Chase, 6f);
            // Losing its victim sends the ghoul back to Dormant, not to wandering.
            Assert.Equal(MState.Dormant, ghoul.State.Value);
        }

        // J27
        [Fact]
        public void TheCryptDoorLeadsDownToTheCatacombsAndBackButNotWithABigRelic()
        {
            var me = Night();
            var cat = Catacombs.I;
            // Standing at the crypt door facing 180° away from the crypt's yaw.
            Tp(me, cat.CryptDoor, Catacombs.CryptYaw + 180);
            Assert.True(Shows("[E] Descer às catacumbas"));
            Tap(Key.E);
            Assert.True(cat.Inside(me.transform.position));
            Assert.True(Vector3.Distance(me.transform.position, cat.Arrival) < 0.5f);
            Assert.True(Shows("As catacumbas."));
            Frames(50);
            Tp(me, cat.ExitPoint, 180);
            Assert.True(Shows("[E] Subir para o cemitério"));
            Tap(Key.E);
            Assert.False(cat.Inside(me.transform.position));
            // Compared on x and z only, so the height may differ.
            Assert.True(Vector2.Distance(new Vector2(me.transform.position.x, me.transform.position.z), new Vector2(cat.CryptDoor.x, cat.CryptDoor.z)) < 0.5f);
            Frames(50);
            // A clock relic beside the door; while it is held the stairs refuse, and E leaves the
            // player above.
            var clock = Put("Relógio", cat.CryptDoor + new Vector3(-1.5f, 0, 0));
            Tp(me, cat.CryptDoor + new Vector3(0.1f, 0, 0), 270);
            Look(me, Center(clock));
            Buttons(true); Frames(3);
            Assert.Equal(clock.NetworkObjectId, me.HoldingId.Value);
            Assert.True(Shows("Grande demais para a escada estreita."));
            Keys(Key.E); Frames(2); Keys(); Frames(2);
            Assert.False(cat.Inside(me.transform.position));
        }

        [Fact]
        public void CatacombsAreTheSameForTheSameSeedAndEveryCellIsReachable()
        {
            var a = new GameObject("A").AddComponent<Catacombs>();
            var b = new GameObject("B").AddComponent<Catacombs>();
            // The low five bits of each seed hold the cell count: 7 << 5 | 16 asks for 16 cells
            // and 123457 << 5 | 26 for 26, and seed & 31 reads it back.
            foreach (var seed in new[] { 7 << 5 | 16, 123457 << 5 | 26 })
            {
                a.Generate(seed, seed & 31); b.Generate(seed, seed & 31);
                Assert.Equal(a.cells, b.cells);
                Assert.Equal(seed & 31, a.cells.Count);
                // A breadth-first walk from start that follows only links; both instances must
                // agree on every link it tests.
                var seen = new System.Collections.Generic.HashSet<Vector2Int> { a.start };
                var todo = new System.Collections.Generic.Queue<Vector2Int>(seen);
                while (todo.Count > 0)
                {
                    var c = todo.Dequeue();
                    foreach (var d in new[] { Vector2Int.up, Vector2Int.right, Vector2Int.down, Vector2Int.left })
                    {
                        Assert.Equal(a.LinkOf(c, c + d), b.LinkOf(c, c + d));
                        if (a.LinkOf(c, c + d) != Catacombs.Link.None && seen.Add(c + d)) todo.Enqueue(c + d);
                    }
                }
                // The walk reaches exactly the generated cells, so every cell can be reached.
                Assert.True(seen.SetEquals(a.cells));
            }
            // A 16-cell layout from another seed, compared against b's last layout, which has 26
            // cells.
            a.Generate(1 << 5 | 16, 16);
            Assert.NotEqual(a.cells, b.cells);
        }

        /// <summary>Night 2 reached the way the game gets there: the quota met, the carriage leaves, Enter twice.</summary>
        PlayerController NightTwo()
        {
            var me = HostLocal();
            StartNight();
            // God keeps the player alive through night 1.
            AutoTest.God = true;
            GameDirector.I.CheatRpc();
            // Steps of 0.25 for up to 30.
            Until(() => GameDirector.I.CurPhase.Value == Phase.Recap, 30f, 0.25f);
            // The first Enter goes from Recap to Shop, the second from Shop to Night.
            Tap(Key.Enter);
            Until(() => GameDirector.I.CurPhase.Value == Phase.Shop);
            Tap(Key.Enter);
            Until(() => GameDirector.I.CurPhase.Value == Phase.Night);
            Frames(2);
            return me;
        }

        // J25 (introductions) and J28
        [Fact]
        public void OnNightTwoMirrorsCrossToTheCopyAndTheSameMirrorWillNotBringYouBack()
        {
            var me = NightTwo();
            Assert.Equal(2, GameDirector.I.Night.Value);
            Assert.True(Shows("Novo na casa: Armadura Viva."));
            // Progress marks both Armadura and Demonio as seen by night 2.
            Assert.True(Progress.SeenMonster((int)MonsterKind.Armadura) && Progress.SeenMonster((int)MonsterKind.Demonio));
            foreach (var m in Monster.All.ToArray()) m.NetworkObject.Despawn(true);
            var os = OtherSide.I;
            // Mirror i can be used when bit i of MirrorMask is set; a mask of 0b0101 opens mirrors
            // 0 and 2.
            var open = Enumerable.Range(0, os.Mirrors.Count).Where(i => (GameDirector.I.MirrorMask.Value & (1 << i)) != 0).ToList();
            Assert.True(open.Count >= 2);
            var (pos, yaw, _) = os.Mirrors[open[0]];
            Tp(me, pos, yaw);
            Assert.True(Shows("[E] Atravessar o espelho"));
            Tap(Key.E);
            Assert.True(OtherSide.In(me.transform.position));
            // The copy lies at the mirror's position plus OtherSide.Offset.
            Assert.True(Vector3.Distance(me.transform.position, pos + OtherSide.Offset) < 0.5f);
            Frames(50);
            Assert.True(Shows("Este espelho não te leva de volta."));
            Tap(Key.E);
            Assert.True(OtherSide.In(me.transform.position));
            // Another open mirror's copy, which does lead back.
            Tp(me, os.Mirrors[open[1]].pos + OtherSide.Offset, 0);
            Assert.True(Shows("[E] Voltar pelo espelho"));
            Tap(Key.E);
            Assert.False(OtherSide.In(me.transform.position));
        }

        [Fact]
        public void EvidenceTableAndTheEmfAndTemperatureReadings()
        {
            Assert.True(Entities.Has(EntityType.Sombra, Evidence.EMF) && Entities.Has(EntityType.Sombra, Evidence.Frio));
            Assert.False(Entities.Has(EntityType.Poltergeist, Evidence.Frio));
            // Three clues each, and no two entities share the same three.
            var sets = Enumerable.Range(0, 8).Select(t => string.Concat(System.Enum.GetValues(typeof(Evidence)).Cast<Evidence>()
                .Select(e => Entities.Has((EntityType)t, e) ? "1" : "0"))).ToList();
            Assert.All(sets, x => Assert.Equal(3, x.Count(c => c == '1')));
            Assert.Equal(8, sets.Distinct().Count());

            Night();
            var ed = EntityDirector.I;
            var room = new Vector3(52f, 0, 10f);
            ed.Room.Value = room;
            ed.Type.Value = EntityType.Poltergeist;
            // A Poltergeist reads 2 at 3 m from its room and 1 at 12 m.
            Assert.Equal(2, ed.EmfAt(room + Vector3.right * 3));
            Assert.Equal(1, ed.EmfAt(room + Vector3.right * 12));
            Assert.InRange(ed.TemperatureAt(room), 7f, 8.5f);
            Assert.InRange(ed.TemperatureAt(room + Vector3.right * 20), 15f, 16.5f);
            ed.Type.Value = EntityType.Sombra;
            Assert.InRange(ed.TemperatureAt(room), -6f, -4.5f);
            // An event at the room spikes the EMF there to 5 for five seconds, with the EMF clue.
            Until(() => EntityDirector.RecentEvents.Count > 0, 25f, 0.1f);
            Assert.Equal(5, ed.EmfAt(room));
            // Six one-second steps pass the five-second spike, and the reading falls back to 2.
            Frames(6, 1f);
            Assert.Equal(2, ed.EmfAt(room));
        }

        // J30
        [Fact]
        public void TheDeadFlyAsGhostsThatFlickerLightsAndSlamDoorsEverySixSeconds()
        {
            var me = Night(new Vector3(12f, 0, 5f), 90);
            // Damage of 3 from full health kills.
            me.Damage(3, "Teste.");
            Frames(2);
            Assert.True(me.Dead.Value);
            Assert.Equal(Layers.Ghost, me.gameObject.layer);
            Assert.True(Shows("Teste."));
            // 60 frames of W from x = 12 facing 90° must carry the ghost past x = 20.
            Keys(Key.W); Frames(60); Keys(); Frames(1);
            Assert.True(me.transform.position.x > 20f, "a ghost goes through walls");
            var lamp = Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Where(l => l.name == "RoomLight")
                .OrderBy(l => Vector3.Distance(l.transform.position, me.transform.position)).First();
            float bright = lamp.intensity;
            Tap(Key.E);
            // E as a ghost flickers the nearest room light and starts a cooldown just under 6 s.
            Assert.InRange(me.GhostCooldown, 5.5f, 6f);
            bool flickered = false;
            for (int i = 0; i < 30; i++) { Frames(1); flickered |= lamp.intensity < bright * 0.2f; }
            Assert.True(flickered);
            var ds = DoorSystem.I;
            Tp(me, new Vector3(14f, 1f, 12f), 90);
            bool wasOpen = ds.IsOpen(1);
            // Q during the cooldown leaves door 1 as it was.
            Tap(Key.Q);
            Assert.Equal(wasOpen, ds.IsOpen(1));   // still cooling down
            // Nobody is left alive: the night ends, and the next one starts with everyone back.
            Until(() => GameDirector.I.CurPhase.Value == Phase.Recap, 8f);
            Tap(Key.Enter); Tap(Key.Enter);
            Until(() => GameDirector.I.CurPhase.Value == Phase.Night);
            // Everyone comes back alive for the next night.
            Assert.True(me.Alive);
            me.Die("Teste.");
            Tp(me, new Vector3(14f, 1f, 12f), 90);
            // Once this death's cooldown reaches 0, Q toggles the door.
            Until(() => me.GhostCooldown == 0);
            wasOpen = ds.IsOpen(1);
            Tap(Key.Q);
            Assert.NotEqual(wasOpen, ds.IsOpen(1));
        }
    }
}
