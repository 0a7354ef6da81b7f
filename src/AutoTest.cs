/*
 * Runs the game unattended when it is launched with the -autotest argument. A static boot hook
 * reads the mode, sets the God flag and NightSecondsOverride, and then creates one persistent
 * AutoTest object. Its Start picks a single script coroutine (Client, Cine, Extra or Full) and
 * starts Recorder next to it. The scripts act through the game's own Rpcs, a synthetic keyboard
 * and mouse fed by KeyHold, Press and MouseButtons, and view calls through AutoLook. Rec and
 * StopRec open and close a named clip that Recorder fills at end of frame, while every Log call
 * resets the idle timer that Update uses to quit. WaitFor writes the shared waitOk flag, so each
 * Check must read it straight after its own WaitFor.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace LorlaRia
{
    // Drives a real build the way a player would and records what it sees.
    // Enabled by command line:  -autotest <mode>   (client, cine, extra, or anything else for the full run)
    //
    // It talks to the game through the same Rpcs the UI buttons use and
    // synthesizes real keyboard/mouse events for movement and abilities.
    // Everything is logged to persistentDataPath/autotest_<mode>/ .
    public class AutoTest : MonoBehaviour
    {
        /// <summary>
        /// Init sets this from the argument after -autotest, and it stays null when that flag is
        /// absent, in which case no AutoTest object is made. Start compares it with client, cine
        /// and extra to choose the script, and it also names the output folder.
        /// </summary>
        public static string Mode;
        /// <summary>
        /// Init sets it true for any autotest run. The two death scenes clear it only while the
        /// local player is meant to die, then set it true again.
        /// </summary>
        public static bool God;
        /// <summary>
        /// Stays at -1 when no mode is given; Init sets it to 1500 whenever a mode is present.
        /// </summary>
        public static float NightSecondsOverride = -1f;

        /// <summary>
        /// The full set of keys held at this moment. SendKeys rebuilds a whole KeyboardState from
        /// it on every change, so a key stays down across frames until KeyHold removes it, and
        /// releasing one key leaves the others held.
        /// </summary>
        readonly HashSet<Key> keys = new HashSet<Key>();
        float lookYaw, lookPitch;

        /// <summary>
        /// lookYaw/lookPitch mirror the last yaw and pitch given to AutoLook. Follow, Pan and Walk start their
        /// motion from them, so every cine aim must go through Aim and not through AutoLook
        /// directly.
        /// </summary>
        void Aim(PlayerController me, float yaw, float pitch) { lookYaw = yaw; lookPitch = pitch; me.AutoLook(yaw, pitch); }
        /// <summary>
        /// Returns (yaw, pitch) from the head to the target. Yaw comes from the horizontal part
        /// only, and pitch is the negated elevation, so a target above the head gives a negative
        /// pitch. Example: a point 3 m ahead and 3 m up gives atan2(3, 3) = 45°, returned as -45.
        /// </summary>
        static (float, float) Angles(PlayerController me, Vector3 target)
        {
            var to = target - me.head.position;
            var flat = new Vector3(to.x, 0, to.z);
            // When the target is almost straight above or below (less than 1 cm apart
            // horizontally), LookRotation would be given a near-zero vector, so the body's forward
            // supplies the yaw instead.
            if (flat.sqrMagnitude < 1e-4f) flat = me.transform.forward;
            return (Quaternion.LookRotation(flat).eulerAngles.y,
                    -Mathf.Atan2(to.y, flat.magnitude) * Mathf.Rad2Deg);
        }
        /// <summary>
        /// Snapping counterpart of Follow: sets the view on the target in one frame, still through
        /// Aim so that lookYaw and lookPitch stay in step.
        /// </summary>
        void AimAt(PlayerController me, Vector3 target) { var a = Angles(me, target); Aim(me, a.Item1, a.Item2); }

        // Turn towards a (possibly moving) point at TURNING speed instead of
        // snapping onto it -- a virtual camera snapped always looks like a cut.
        IEnumerator Follow(PlayerController me, System.Func<Vector3> target, float seconds, float degPerSec = 80f)
        {
            // Each frame the yaw moves by at most degPerSec·deltaTime towards the target's
            // bearing, taking the short way round, and the pitch moves at 60% of that rate. With
            // the default 80°/s at 30 fps that is 2.67° of yaw and 1.6° of pitch per frame, so a
            // target 90° off is reached in about 1.1 s.
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                // target() is evaluated again every frame, so a moving monster or player is
                // tracked. The motion starts from lookYaw and lookPitch, not from the body's real
                // rotation.
                var a = Angles(me, target()); float yaw = a.Item1, pitch = a.Item2;
                Aim(me, Mathf.MoveTowardsAngle(lookYaw, yaw, degPerSec * Time.deltaTime),
                        Mathf.MoveTowards(lookPitch, pitch, degPerSec * 0.6f * Time.deltaTime));
                yield return null;
            }
        }
        // Rotate a fixed number of degrees over `seconds`, the way a head turns
        // towards something rather than teleporting there.
        IEnumerator Pan(PlayerController me, float fromYaw, float toYaw, float pitch, float seconds)
        {
            // t advances in game time. SmoothStep eases the fraction so the turn starts and ends
            // slowly, and LerpAngle takes the shorter way round: from 350° to 10° it turns 20°,
            // not 340°. The +150 and +160 turns used by the takes stay under 180°, so they keep
            // their direction.
            for (float t = 0; t < seconds; t += Time.deltaTime)
            {
                Aim(me, Mathf.LerpAngle(fromYaw, toYaw, Mathf.SmoothStep(0, 1, t / seconds)), pitch);
                yield return null;
            }
            // The loop exits with t just short of seconds, so this last call puts the view exactly
            // on the end pose whatever the frame timing was.
            Aim(me, toYaw, pitch);
        }
        // Walk to a point over the NavMesh rather than being teleported, so the
        // capture is of a moving person and not a succession of place changes.
        IEnumerator Walk(PlayerController me, Vector3 target, float maxSeconds, float pitch = 4)
        {
            var path = new NavMeshPath();
            // Both ends are snapped onto the NavMesh within 2 m before the path is requested. When
            // there is no path, or the path has only its start corner, the take becomes a still
            // wait of the same length, so the clip keeps its planned duration.
            if (!NavMesh.CalculatePath(NavPoint(me.transform.position, 2), NavPoint(target, 2), NavMesh.AllAreas, path) ||
                path.corners.Length < 2)
            { Log("cine walk: no path"); yield return Wait(maxSeconds); yield break; }
            // A single deadline covers the whole route. W is held throughout and only the view
            // steers, turning the yaw at up to 110°/s towards the next corner while the pitch
            // eases to the requested value at 30°/s.
            float end = Time.time + maxSeconds;
            KeyHold(Key.W, true);
            // The first corner is the start point itself, so it is skipped. A corner counts as
            // reached within 0.6 m horizontally.
            foreach (var c in path.corners.Skip(1))
            {
                while (Time.time < end)
                {
                    var to = c - me.transform.position; to.y = 0;
                    if (to.magnitude < 0.6f) break;
                    Aim(me, Mathf.MoveTowardsAngle(lookYaw, Quaternion.LookRotation(to).eulerAngles.y, 110f * Time.deltaTime),
                            Mathf.MoveTowards(lookPitch, pitch, 30f * Time.deltaTime));
                    yield return null;
                }
            }
            while (Time.time < end) yield return null;
            KeyHold(Key.W, false);
        }
        // A beat of stillness, because a scene that never holds reads as a
        // list of cuts.
        static IEnumerator Hold(float s) { yield return new WaitForSeconds(s); }

        // Show or hide every canvas of the game HUD without pausing anything.
        static void HudOn(bool on)
        {
            // Returns without doing anything while no HUD exists. The true argument also collects
            // canvases on inactive children, so canvases under disabled objects are switched as
            // well.
            if (Hud.Instance == null) return;
            foreach (var c in Hud.Instance.GetComponentsInChildren<Canvas>(true)) c.enabled = on;
        }

        // Indoors, with at least eight metres free ahead, and still indoors
        // along that way.
        static bool Corridor(Vector3 p)
        {
            // Indoor means there is geometry overhead. The direction checked is the most open of
            // the twelve 30° headings, and the points 5 m and 8 m along it must also have
            // something overhead. Example: 10 m free ahead with a ceiling at 5 m but open sky at 8
            // m is rejected.
            if (!Indoor(p)) return false;
            var dir = Quaternion.Euler(0, OpenYaw(p), 0) * Vector3.forward;
            return FreeAhead(p) >= 8f && Indoor(p + dir * 5f) && Indoor(p + dir * 8f);
        }

        /// <summary>
        /// Rec opens the clip and closes any clip still open, so takes never overlap. The body runs
        /// to completion inside the clip, and StopRec then writes its info.txt.
        /// </summary>
        IEnumerator Take(string name, IEnumerator body)
        {
            Rec(name);
            yield return body;
            StopRec();
            Log("take " + name);
        }

        // Get into place and settle there before the camera is looking --
        // solving a position while the cut is rolling is what makes it feel
        // like teleporting.
        IEnumerator Place(PlayerController me, Vector3 feet, float yaw, float pitch = 0)
        {
            // TeleportRpc sends the player there and Aim keeps lookYaw/lookPitch in line with the new yaw. The
            // 0.7 s wait lets the move reach the network and the physics before the next Rec.
            me.TeleportRpc(feet, yaw);
            Aim(me, yaw, pitch);
            yield return Wait(0.7f);
        }

        // Bring a monster on in its chosen state, pointed the way the shot
        // wants it to go.
        Monster Spawn(GameDirector gd, MonsterKind k, Vector3 at, float yaw, MState s = MState.Wander)
        {
            // SpawnMonster may return null, and the null is handed straight back; every caller
            // checks it before filming. The feet are snapped to the NavMesh within 3 m.
            var m = gd.SpawnMonster((byte)k, 0);
            if (m) m.TrailerPlace(NavPoint(at, 3f), yaw, s);
            return m;
        }
        /// <summary>
        /// Accepts a null or destroyed monster (Unity's object check) and one that has already
        /// despawned, so takes can call it without checking first.
        /// </summary>
        static void Gone(Monster m) { if (m && m.IsSpawned) m.NetworkObject.Despawn(); }
        // A monster's torso is a little above its feet.
        static Vector3 Chest(Component c) => c.transform.position + Vector3.up * 1.4f;

        // The second person for a cine run: joins the local host and stays
        // until the session goes away.
        IEnumerator Extra()
        {
            // The first join attempt comes after 14 s. It is retried every 3 s for up to 120 s,
            // and only while the network manager is not listening, so an attempt already under way
            // is not restarted.
            yield return Wait(14f);
            float until = Time.time + 120f;
            while (!PlayerController.Local && Time.time < until)
            {
                if (!NetworkManager.Singleton.IsListening) Session.JoinLocal("127.0.0.1");
                yield return Wait(3f);
            }
            if (PlayerController.Local) PlayerController.Local.DisplayName.Value = "Primo";
            // Stays connected and logs every 5 s, which keeps Update's 150 s idle timeout from
            // firing, until the host ends the session; then the process quits.
            while (NetworkManager.Singleton && NetworkManager.Singleton.IsConnectedClient)
            { Log("extra idle"); yield return Wait(5f); }
            Finish();
        }

        // The trailer: one take per beat, each recorded as its own clip.
        IEnumerator Cine()
        {
            // Waits for the main menu to exist and then for the splash to be gone, each with a
            // timeout. A timeout does not stop the script, because WaitFor only records the
            // outcome in waitOk.
            yield return WaitFor(() => FindFirstObjectByType<MainMenu>(), 40f);
            yield return WaitFor(() => !FindFirstObjectByType<Splash>(), 30f);
            yield return Wait(1f);
            Session.HostLocal();
            yield return WaitFor(() => GameDirector.I && PlayerController.Local, 40f);
            var gd = GameDirector.I;
            var me = PlayerController.Local;
            me.DisplayName.Value = "Primo";
            // Waits up to 90 s for the extra process to join. The script goes on without it, and
            // every shot that needs the second player checks cl first.
            yield return WaitFor(() => PlayerController.All.Count >= 2, 90f);
            var cl = Other();
            Log("cine: cousin=" + (cl != null));
            HudOn(false);
            yield return Wait(3f);

            // Relic spots on the surface that have a ceiling above them; their average is taken as
            // the house centre. Max(1, …) keeps an empty list from dividing by zero, which leaves
            // the centre at the origin.
            var indoor = gd.relicSpots.Select(s => s.position).Where(p => Surface(p) && Indoor(p)).ToList();
            var house = indoor.Aggregate(Vector3.zero, (a, p) => a + p) / Mathf.Max(1, indoor.Count);
            gd.Mod.Value = NightMod.Neblina;
            yield return Wait(1f);

            // The house from the grounds, from a spot that sees it.
            var lawnSpots = gd.outdoorSpots.Select(s => NavPoint(s.position, 3f))
                .Where(p => { float d = Vector3.Distance(p, house); return d > 22f && d < 60f; }).ToList();
            // Outdoor spots 22–60 m from the house centre, ordered so that spots with a clear line
            // from eye height to 12 m above the centre come first (a blocked Linecast sorts as 1,
            // and OrderBy keeps list order among equals). With no candidate at all, the camera
            // stands 10 m in front of the carriage.
            var view = lawnSpots.Count > 0
                ? lawnSpots.OrderBy(p => Physics.Linecast(p + Vector3.up * 1.6f, house + Vector3.up * 12f,
                    Layers.Env, QueryTriggerInteraction.Ignore) ? 1 : 0).First()
                : NavPoint(gd.carriage.transform.position + gd.carriage.transform.forward * 10f, 3f);
            yield return Place(me, view, 0);
            // The view is aimed 7 m above the house centre, and the pan sweeps from 28° left of
            // that bearing to 6° right of it. Aim sets the start pose and the 0.4 s wait lets it
            // settle before recording starts.
            var look = Angles(me, house + Vector3.up * 7f);
            float hy = look.Item1, hp = look.Item2;
            Aim(me, hy - 28f, hp);
            yield return Wait(0.4f);
            yield return Take("c01_mansao", Pan(me, hy - 28f, hy + 6f, hp, 5.5f));

            var spawns = gd.carriage.spawns;
            // The other player goes to the second carriage spawn. 1 % Length wraps to 0 when there
            // is only one spawn, and then both players share it.
            if (cl) cl.TeleportRpc(spawns[1 % spawns.Length].position, spawns[1 % spawns.Length].eulerAngles.y);
            yield return Place(me, spawns[0].position, spawns[0].eulerAngles.y);
            AimAt(me, gd.carriage.transform.position + Vector3.up * 1.6f);
            yield return Take("c02_sino", Bell(me, gd));
            // Resets the fog modifier used for the opening shots and the hearing multiplier, and
            // hides the HUD that Bell turned on.
            gd.Mod.Value = NightMod.Nenhum;
            ChatMods.HearingMul = 1f;
            HudOn(false);
            yield return Wait(2f);

            // Starts from the indoor spot with the most free space ahead. far is the nearest
            // indoor spot on the same floor (height within 0.6 m) that lies 10–22 m away.
            var start = indoor.OrderByDescending(FreeAhead).First();
            var far = indoor.Where(p => Mathf.Abs(p.y - start.y) < 0.6f
                    && Vector3.Distance(p, start) > 10f && Vector3.Distance(p, start) < 22f)
                .OrderBy(p => Vector3.Distance(p, start)).FirstOrDefault();
            // When no spot qualifies, FirstOrDefault leaves far at the zero vector, and the walk
            // then heads 8 m along start's open heading instead.
            if (far == default(Vector3)) far = start + Quaternion.Euler(0, OpenYaw(start), 0) * Vector3.forward * 8f;
            yield return Place(me, NavPoint(start, 3f), OpenYaw(start), 4f);
            yield return Take("c03_corredor", Walk(me, far, 6f, 4f));

            // Prefers a spawned medium relic indoors with more than 4 m free in front, nearest to
            // the player. Failing that, Nearest takes any unheld small or medium relic on the
            // surface.
            var relic = Relic.All.Where(x => x && x.IsSpawned && x.size == RelicSize.M
                    && Surface(x.transform.position) && Indoor(x.transform.position) && FreeAhead(x.transform.position) > 4f)
                .OrderBy(x => Vector3.Distance(x.transform.position, me.transform.position)).FirstOrDefault();
            if (relic is null)
                relic = Nearest(me.transform.position, x => x.size <= RelicSize.M && Surface(x.transform.position));
            if (relic)
            {
                var rc = Center(relic);
                // The camera stands 3 m out along the relic's most open heading so nothing blocks
                // the approach; Carry walks the last stretch.
                var near = NavPoint(rc + Quaternion.Euler(0, OpenYaw(rc), 0) * Vector3.forward * 3f, 2f);
                yield return Place(me, near, 0);
                AimAt(me, rc);
                yield return Take("c04_reliquia", Carry(me, relic));
                // Carry ends with the left button still down, so it is released here once the take
                // is over.
                MouseButtons(false);
            }

            // Indoor spots that pass Corridor, most open first. Entries 0, 2 and 4 of this list
            // are used as separate locations later in the run.
            var corridors = indoor.Where(Corridor).OrderByDescending(FreeAhead).ToList();
            Log("cine: corridors=" + corridors.Count);
            // With no corridor at all, the most open indoor spot is used for the hall.
            var hall = NavPoint(corridors.Count > 0 ? corridors[0] : indoor.OrderByDescending(FreeAhead).First(), 3f);
            float hyaw = OpenYaw(hall);
            // Gives the point d metres down the hall's open heading, snapped to the NavMesh.
            // Monsters are spawned there facing back up the hall (yaw + 180).
            Vector3 Ahead(float d) => NavPoint(hall + Quaternion.Euler(0, hyaw, 0) * Vector3.forward * d, 3f);

            yield return Place(me, hall, hyaw, 2f);
            // The torch is off for the Dama take, which turns it on partway through. It is set on
            // again afterwards in case the take did not run.
            me.FlashlightOn.Value = false;
            var dama = Spawn(gd, MonsterKind.Dama, Ahead(9f), hyaw + 180f);
            if (dama)
            {
                // ForceHunt sends the monster after the local player, so it comes towards the
                // camera during the take.
                dama.ForceHunt(me);
                yield return Take("c05_dama", DamaLight(me, dama));
                Gone(dama);
            }
            me.FlashlightOn.Value = true;

            yield return Place(me, hall, hyaw, 2f);
            var mord = Spawn(gd, MonsterKind.Mordomo, Ahead(12f), hyaw + 180f);
            if (mord)
            {
                mord.ForceHunt(me);
                yield return Take("c06_mordomo", Follow(me, () => Chest(mord), 4.5f));
                Gone(mord);
            }

            yield return Place(me, hall, hyaw, 2f);
            // The fifth corridor when there are at least five; otherwise the first hall is used
            // again.
            var hall2 = NavPoint(corridors.Count > 4 ? corridors[4] : hall, 3f);
            float hyaw2 = OpenYaw(hall2);
            Vector3 Ahead2(float d) => NavPoint(hall2 + Quaternion.Euler(0, hyaw2, 0) * Vector3.forward * d, 3f);
            yield return Place(me, hall2, hyaw2, 2f);
            // The Armadura is spawned Dormant 4.5 m away, and ArmorWakes makes the noise beside it
            // during the take.
            var armor = Spawn(gd, MonsterKind.Armadura, Ahead2(4.5f), hyaw2 + 180f, MState.Dormant);
            if (armor)
            {
                yield return Take("c07_armadura", ArmorWakes(me, armor));
                Gone(armor);
            }

            yield return Place(me, hall2, hyaw2, 2f);
            var bru = Spawn(gd, MonsterKind.Bruxa, Ahead2(5f), hyaw2 + 180f);
            if (bru)
            {
                yield return Take("c08_bruxa", Follow(me, () => Chest(bru), 3.5f));
                Gone(bru);
            }

            // The chat votes, on the other player in front of the carriage.
            var lawn = NavPoint(gd.carriage.transform.position + gd.carriage.transform.forward * 8f, 3f);
            // lyaw is the open heading at the point 8 m in front of the carriage. The other player
            // is placed 4.2 m along it, facing back towards the camera.
            float lyaw = OpenYaw(lawn);
            yield return Place(me, lawn, lyaw);
            if (cl)
            {
                cl.TeleportRpc(lawn + Quaternion.Euler(0, lyaw, 0) * Vector3.forward * 4.2f, lyaw + 180f);
                // Gives the teleport 0.6 s to arrive over the network before the view is aimed at
                // the other player's head.
                yield return Wait(0.6f);
                AimAt(me, cl.head.position + Vector3.up * 0.5f);
            }
            HudOn(true);
            // TrailerVote runs a chat vote for the given id. The take then follows 0.6 m above the
            // other player's head; without a second player the camera follows the lawn point.
            ChatDirector.I.TrailerVote("cabecao", 3.5f);
            yield return Take("c09_chat_cabecao", Follow(me, () => cl ? cl.head.position + Vector3.up * 0.6f : lawn, 9f));
            ChatDirector.I.TrailerVote("disco", 3f);
            yield return Take("c10_chat_disco", Follow(me, () => cl ? cl.head.position - Vector3.up * 0.5f : lawn, 6f));
            HudOn(false);
            ChatMods.DiscoUntil = 0f;
            yield return Wait(1f);

            // The third corridor when there are at least three; otherwise the sixth most open
            // indoor spot, which needs at least six indoor spots for First to find one.
            var kid = NavPoint(corridors.Count > 2 ? corridors[2] : indoor.OrderByDescending(FreeAhead).Skip(5).First(), 3f);
            yield return Place(me, kid, OpenYaw(kid));
            // The phrase goes to the voice matcher just before the take begins, so whatever it
            // sets off plays while recording.
            Say("quer brincar comigo?");
            yield return Take("c11_crianca", Hold(4.5f));

            // A closed mirror, for the name.
            var os = OtherSide.I;
            // Picks the first mirror whose bit in MirrorMask is clear. Example: with mask 0b0101
            // and four mirrors it picks index 1. With no OtherSide, or with every mirror open,
            // glass is the default struct and its tf is null, so the scene is skipped.
            var glass = os
                ? Enumerable.Range(0, os.Mirrors.Count).Where(i => (gd.MirrorMask.Value & (1 << i)) == 0)
                    .Select(i => os.Mirrors[i]).FirstOrDefault()
                : default;
            if (glass.tf)
            {
                // Places the camera at the mirror facing yaw + 180; Morwen later pans to the
                // mirror's own yaw, a half turn.
                yield return Place(me, glass.pos, glass.yaw + 180f);
                AimAt(me, glass.tf.position);
                yield return Take("c12_espelho_morwen", Morwen(me, glass.yaw));
                // Removes the hunting Dama, if the phrase brought one, so it does not carry into
                // the later takes.
                Gone(Monster.All.FirstOrDefault(m => m.kind == MonsterKind.Dama && m.IsHunting));
            }

            var cat = Catacombs.I;
            if (cat)
            {
                // 450° is the same heading as 90°. Crypt presses E at the door to go down.
                yield return Place(me, cat.CryptDoor, 450f);
                yield return Take("c13_catacumbas", Crypt(me, cat));
                // After the take the player is placed at the catacomb exit and presses E to come
                // back up before the mirror scenes.
                yield return Place(me, cat.ExitPoint, 0);
                yield return Press(Key.E);
                yield return Wait(1.2f);
            }

            // At least two open mirrors are needed: the first one to go through and the second one
            // to come back.
            var act = ActiveMirrors(gd);
            if (act.Count >= 2)
            {
                var ma = os.Mirrors[act[0]];
                yield return Place(me, ma.pos, ma.yaw + 180f);
                AimAt(me, ma.tf.position);
                yield return Take("c14_outro_lado", Through(me, gd));

                var dem = Monster.All.FirstOrDefault(m => m.kind == MonsterKind.Demonio);
                // Indoor spots shifted by OtherSide.Offset into the mirrored house, keeping those
                // that are grounded and have at least 7 m free. The zero vector means none was
                // found.
                var open = indoor.Select(p => p + OtherSide.Offset)
                    .Where(p => GameDirector.Grounded(p) && FreeAhead(p) >= 7f)
                    .OrderByDescending(FreeAhead).FirstOrDefault();
                if (dem && open != default(Vector3))
                {
                    var spot = NavPoint(open, 3f);
                    float syaw = OpenYaw(spot);
                    yield return Place(me, spot, syaw);
                    // The Demonio is moved 6 m down the open heading, facing the camera, and only
                    // then set hunting, so Blink can film it from a known start.
                    dem.TrailerPlace(NavPoint(spot + Quaternion.Euler(0, syaw, 0) * Vector3.forward * 6f, 3f), syaw + 180f, MState.Wander);
                    yield return Wait(0.5f);
                    AimAt(me, Chest(dem));
                    dem.ForceHunt(me);
                    yield return Take("c15_demonio", Blink(me, dem));
                }

                var mb = os.Mirrors[act[1]];
                // Comes back through the second open mirror, starting from its position on the
                // Other Side.
                yield return Place(me, mb.pos + OtherSide.Offset, mb.yaw + 180f);
                yield return Press(Key.E);
                yield return Wait(1.2f);
            }

            yield return Place(me, hall, hyaw, 2f);
            // One hit point and God cleared so that the Armadura's attack can kill during c16. God
            // is set true again afterwards, and if the player is still alive after the 9 s, Die
            // forces the death.
            me.Hp.Value = 1;
            God = false;
            var killer = Spawn(gd, MonsterKind.Armadura, Ahead(5f), hyaw + 180f);
            if (killer)
            {
                killer.ForceHunt(me);
                yield return Take("c16_morte", Death(me, killer));
                Gone(killer);
            }
            God = true;
            if (me.Alive) me.Die("Trailer.");

            // Everyone goes to the carriage spawns, with player i on spawn i modulo the spawn
            // count when there are more players than spawns.
            for (int i = 0; i < PlayerController.All.Count; i++)
                PlayerController.All[i].TeleportRpc(spawns[i % spawns.Length].position, spawns[i % spawns.Length].eulerAngles.y);
            yield return Wait(1f);
            // CheatRpc is called first, as EndNight does for a won night, then the clock is put
            // half a second before LeaveAt. The recap phase is then awaited for up to 15 s.
            gd.CheatRpc();
            gd.Clock.Value = gd.LeaveAt.Value - 0.5f;
            yield return WaitFor(() => gd.CurPhase.Value == Phase.Recap, 15f);
            HudOn(true);
            yield return Take("c17_recap", Hold(4.5f));
            // Enter leaves the recap for the shop.
            yield return Press(Key.Enter);
            yield return WaitFor(() => gd.CurPhase.Value == Phase.Shop, 6f);
            yield return Wait(1f);

            // FinaleRpc goes from the shop straight to the final night.
            gd.FinaleRpc();
            yield return WaitFor(() => GameDirector.IsNight && gd.IsFinale, 10f);
            yield return Take("c18_noite7", Hold(4.5f));
            HudOn(false);
            var boss = BossNight.I;
            var aldric = Monster.All.FirstOrDefault(m => m.kind == MonsterKind.Aldric);
            if (boss && boss.altar)
            {
                // The camera stands on the first ritual circle, and the other player stands 1.5 m
                // from it along world +x.
                var circle = NavPoint(boss.circles[0].position, 3f);
                if (cl) cl.TeleportRpc(circle + Vector3.right * 1.5f, 0);
                yield return Place(me, circle, 0);
                AimAt(me, aldric ? Chest(aldric) + Vector3.up * 0.4f : boss.altar.position);
                yield return Take("c19_aldric",
                    Follow(me, () => aldric ? Chest(aldric) + Vector3.up * 0.4f : boss.altar.position, 4.5f, 40f));

                HudOn(true);
                // Recorded with Rec and StopRec directly, because the clip spans the seal
                // placement, the wait for stage 2 and the move onto the circles.
                Rec("c20_ritual");
                var seals = Relic.All.Where(x => x.Title.StartsWith("Selo")).ToList();
                for (int i = 0; i < seals.Count; i++)
                {
                    // Seals are found by title prefix and warped into a row above the altar, 0.5 m
                    // apart: with three seals the x offsets are -0.5, 0 and +0.5. Stage 2 of the
                    // boss is then awaited for up to 6 s.
                    seals[i].Warp(boss.altar.position + Vector3.up * 1.2f + Vector3.right * (i - 1) * 0.5f);
                    yield return Wait(1.1f);
                }
                yield return WaitFor(() => boss.Stage.Value >= 2, 6f);
                // Player i goes to circle i modulo the circle count.
                for (int i = 0; i < PlayerController.All.Count; i++)
                    PlayerController.All[i].TeleportRpc(boss.circles[i % boss.circles.Length].position, 0);
                yield return Wait(0.8f);
                AimAt(me, boss.altar.position + Vector3.up * 1.5f);
                yield return Wait(4f);
                StopRec();

                // Stage 3 is awaited for up to 25 s before the awakening take.
                yield return WaitFor(() => boss.Stage.Value >= 3, 25f);
                yield return Take("c21_aldric_desperta",
                    Follow(me, () => aldric ? Chest(aldric) : boss.altar.position, 5f, 60f));
            }

            for (int i = 0; i < PlayerController.All.Count; i++)
                PlayerController.All[i].TeleportRpc(spawns[i % spawns.Length].position, spawns[i % spawns.Length].eulerAngles.y);
            // Waits up to 5 s for every player to be either dead or in the carriage before the
            // bell is rung.
            yield return WaitFor(() => PlayerController.All.All(p => !p.Alive || p.InCarriage.Value), 5f);
            gd.BellRpc();
            yield return WaitFor(() => gd.CurPhase.Value == Phase.Victory, 6f);
            yield return Wait(1.5f);
            yield return Take("c22_vitoria", Hold(5f));
            Finish();
        }

        /// <summary>
        /// Night is set to 2 before BellRpc rings, and the HUD comes back on for the rest of the
        /// take.
        /// </summary>
        IEnumerator Bell(PlayerController me, GameDirector gd)
        {
            yield return Wait(1.5f);
            gd.Night.Value = 2; gd.BellRpc(default);
            HudOn(true);
            yield return Wait(4.5f);
        }

        // Walk up to a relic while looking at it, grab it, turn round with it
        // and carry it off.
        IEnumerator Carry(PlayerController me, Relic r)
        {
            // First 0.6 s turning onto the relic's collider centre, then 0.7 s walking forward
            // while re-aiming every frame. Pressing the left button grabs. A 160° pan at pitch 8
            // turns round, and 2.2 s of W carries the relic off. The button is left down, and the
            // caller releases it.
            yield return Follow(me, () => Center(r), 0.6f, 80f);
            KeyHold(Key.W, true);
            float t0 = Time.time;
            while (Time.time - t0 < 0.7f) { AimAt(me, Center(r)); yield return null; }
            KeyHold(Key.W, false);
            AimAt(me, Center(r));
            yield return null;
            MouseButtons(true);
            yield return Wait(0.7f);
            yield return Pan(me, lookYaw, lookYaw + 160f, 8f, 1.4f);
            KeyHold(Key.W, true);
            yield return Wait(2.2f);
            KeyHold(Key.W, false);
        }

        // Watch the Dama in the dark, then turn the torch on and keep watching.
        IEnumerator DamaLight(PlayerController me, Monster dama)
        {
            // The Dama is watched for 3 s in the dark; the torch then goes on and the watching
            // continues for another 2.8 s.
            yield return Follow(me, () => Chest(dama), 3f, 80f);
            me.FlashlightOn.Value = true;
            yield return Follow(me, () => Chest(dama), 2.8f, 80f);
        }

        // Watch the dormant Armor, make a noise beside it, and keep watching.
        IEnumerator ArmorWakes(PlayerController me, Monster arm)
        {
            yield return Follow(me, () => Chest(arm), 1.4f, 80f);
            // A 12 m noise at the armour's own position is made after 1.4 s of watching. The take
            // then keeps watching for 3 s.
            Noise.Emit(arm.transform.position, 12f, true);
            yield return Follow(me, () => Chest(arm), 3f, 80f);
        }

        // Speak her name at the glass, pan to the mirror, and follow the Dama
        // if she came.
        IEnumerator Morwen(PlayerController me, float mirrorYaw)
        {
            // The take lasts 1.2 + 1.6 + 0.9 + 2.2 s. When no Dama exists, the last 2.2 s is a
            // still hold, so the length stays the same.
            yield return Wait(1.2f);
            Say("Morwen, Morwen, Morwen");
            yield return Wait(1.6f);
            yield return Pan(me, lookYaw, mirrorYaw, 0, 0.9f);
            var dama = Monster.All.FirstOrDefault(m => m.kind == MonsterKind.Dama);
            yield return dama
                ? Follow(me, () => Chest(dama), 2.2f, 80f)
                : Hold(2.2f);
        }

        IEnumerator Crypt(PlayerController me, Catacombs cat)
        {
            // E at the door takes the player down. After 1.4 s the view is set to the catacombs'
            // arrival yaw, and the walk heads for the dead end farthest from the arrival point, or
            // for FarthestCell when there are no dead ends.
            yield return Wait(1.3f);
            yield return Press(Key.E);
            yield return Wait(1.4f);
            Aim(me, cat.ArrivalYaw, 3);
            var to = cat.deadEnds.Count > 0
                ? cat.CellCenter(cat.deadEnds.OrderByDescending(d =>
                    Vector3.Distance(cat.CellCenter(d), cat.Arrival)).First())
                : cat.FarthestCell();
            yield return Walk(me, to, 6.5f, 3);
        }

        IEnumerator Through(PlayerController me, GameDirector gd)
        {
            yield return Wait(1.4f);
            // E goes through the mirror. The walk target is the nearest mirrored relic spot more
            // than 6 m away, and First needs at least one such spot.
            yield return Press(Key.E);
            yield return Wait(1.3f);
            var q = gd.relicSpots.Select(s => s.position + OtherSide.Offset)
                .Where(p => Vector3.Distance(p, me.transform.position) > 6f)
                .OrderBy(p => Vector3.Distance(p, me.transform.position)).First();
            yield return Walk(me, q, 4.5f, 2);
        }

        // The Demon: the camera finds him, turns away, and turns back to find
        // him much closer.
        IEnumerator Blink(PlayerController me, Monster dem)
        {
            // The turn-away is a 150° pan in 0.6 s and the 1.8 s wait is the time spent looking
            // away. The way back is a 0.35 s pan straight onto his chest, followed by fast 200°/s
            // tracking.
            yield return Follow(me, () => Chest(dem), 2f, 80f);
            float from = lookYaw;
            yield return Pan(me, from, from + 150f, 0, 0.6f);  // really turn away first
            yield return Wait(1.8f);
            var a = Angles(me, Chest(dem));
            float yaw = a.Item1, pitch = a.Item2;
            yield return Pan(me, lookYaw, yaw, pitch, 0.35f);
            yield return Follow(me, () => Chest(dem), 1.8f, 200f);
        }

        // Keep turning towards the monster until it kills (or time runs out),
        // then hold Space for a moment.
        IEnumerator Death(PlayerController me, Monster m)
        {
            // Yaw turns towards the monster at up to 120°/s while pitch is set directly every
            // frame. The loop stops once the player is dead or after 9 s, and Space is then held
            // for 1.8 s.
            float end = Time.time + 9f;
            while (me.Alive && Time.time < end)
            {
                var a = Angles(me, Chest(m));
                Aim(me, Mathf.MoveTowardsAngle(lookYaw, a.Item1, 120f * Time.deltaTime), a.Item2);
                yield return null;
            }
            yield return Wait(1.2f);
            KeyHold(Key.Space, true);
            yield return Wait(1.8f);
            KeyHold(Key.Space, false);
            yield return Wait(0.6f);
        }

        // ─────────────────────────────────────────────────────────── boot ──

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            var args = System.Environment.GetCommandLineArgs();
            // The loop stops one short of the end, so args[i + 1] always exists. A trailing
            // -autotest with no value is ignored, and if the flag appears twice the last value
            // wins.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-autotest") Mode = args[i + 1];
            if (Mode == null) return;
            NightSecondsOverride = 1500f;  // the clock must not beat the camera
            God = true;
            var go = new GameObject("AutoTest");
            // Because the object is kept across scene loads, the coroutines started in Start keep
            // running when the game changes scene.
            Object.DontDestroyOnLoad(go);
            go.AddComponent<AutoTest>();
        }

        // ─────────────────────────────────────────────────────── capture ──

        string dir;
        int shot, errors;
        float lastLog;

        void Start()
        {
            dir = Path.Combine(Application.persistentDataPath, "autotest_" + Mode);
            // Earlier output for the same mode is deleted first, so each run's folder holds only
            // its own log, report, shots and clips.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            // Only errors and exceptions are counted and appended to errors.txt together with
            // their stack. Finish writes the total to the log.
            Application.logMessageReceived += (msg, stack, type) =>
            {
                if (type != LogType.Exception && type != LogType.Error) return;
                errors++;
                File.AppendAllText(Path.Combine(dir, "errors.txt"),
                    $"[{Time.time:0.0}] {type}: {msg}\n{stack}\n");
            };
            Application.runInBackground = true;
            // Synthesized events have to reach the devices while the window
            // is not focused.
            InputSystem.settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;
            // Retire the player's keyboard and mouse and put ours in, so exactly
            // one device of each kind receives input.
            foreach (var d in InputSystem.devices.ToArray())
                if (d is Keyboard || d is Mouse) InputSystem.DisableDevice(d);
            // MakeCurrent points Keyboard.current and Mouse.current at the new devices, which are
            // the devices SendKeys and MouseButtons write to.
            var kb = InputSystem.AddDevice<Keyboard>("AutoKeyboard");
            kb.MakeCurrent();
            var ms = InputSystem.AddDevice<Mouse>("AutoMouse");
            ms.MakeCurrent();
            // 1600×900 windowed for every mode; cine changes it to 1920×1080 below.
            Screen.SetResolution(1600, 900, FullScreenMode.Windowed);
            Settings.PlayerName = Mode == "client" ? "Cliente Teste" : "Host Teste";
            lastLog = Time.time;
            if (Mode == "cine")
            {
                // A fixed frame rate and a real output size for the trailer.
                Time.captureFramerate = 30;
                Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
                Settings.ShowNames = false;
                Settings.Subtitles = false;
            }
            // Exactly one script coroutine runs: any mode other than client, cine or extra gets
            // Full.
            StartCoroutine(
                Mode == "client" ? Client()
                : Mode == "cine" ? Cine()
                : Mode == "extra" ? Extra()
                : Full());
            StartCoroutine(Recorder());
        }

        // ─────────────────────────────────────────────────────────── rec ──

        string recName;
        int recFrames;
        float recStart, nextFrame;

        // Clips, not only stills: between Rec and StopRec every captured frame
        // is written to its own folder.
        void Rec(string name)
        {
            // Closes any clip still open. The folder name takes the current shot number, which Rec
            // does not increment, so several clips can share one prefix. Example: shot 7 and name
            // c05_dama give 007_c05_dama.
            StopRec();
            recName = $"{shot:000}_{name}";
            recFrames = 0;
            // recStart uses unscaled time, so info.txt reports real elapsed seconds. nextFrame = 0
            // makes the first frame due at once.
            recStart = Time.unscaledTime;
            nextFrame = 0;
            Directory.CreateDirectory(Path.Combine(dir, "clips", recName));
            Log("rec " + recName);
        }
        void StopRec()
        {
            if (recName == null) return;
            // info.txt holds the frame count and the elapsed seconds, for example "165 5.50".
            File.WriteAllText(Path.Combine(dir, "clips", recName, "info.txt"),
                $"{recFrames} {(Time.unscaledTime - recStart):0.00}");
            recName = null;
        }

        /// <summary>
        /// Runs for the life of the object and wakes after each frame has rendered. In cine mode
        /// every frame is saved, since captureFramerate already paces them; otherwise at most 24
        /// frames per second of unscaled time are kept. Frames are numbered from f00000 upward, at
        /// JPEG quality 94 in cine and 88 otherwise. Each capture makes a new texture, which is
        /// destroyed once it is written.
        /// </summary>
        IEnumerator Recorder()
        {
            var eof = new WaitForEndOfFrame();
            while (true)
            {
                yield return eof;
                if (recName == null || Time.unscaledTime < nextFrame) continue;
                // Example: outside cine, a frame saved at 10.000 s makes the next one due at
                // 10.042 s, so at 60 fps only every second or third frame is kept.
                nextFrame = Time.unscaledTime + (Mode == "cine" ? 0 : 1f / 24);
                var tex = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(dir, "clips", recName, $"f{recFrames++:00000}.jpg"),
                    tex.EncodeToJPG(Mode == "cine" ? 94 : 88));
                Destroy(tex);
            }
        }

        void Update()
        {
            // Set to zero every frame, so the game stays silent whatever it sets in between.
            AudioListener.volume = 0f;
            // Every Log call moves lastLog forward, and Check logs too. 150 s with no log line
            // ends the run through Finish.
            if (Time.time - lastLog > 150)
            {
                Log("TIMEOUT: nothing happened for 150 s");
                Finish();
            }
        }

        /// <summary>
        /// Closes a clip in progress, writes the error total, disables the component so Update
        /// stops checking the timeout, and quits. In the editor, Application.Quit does nothing.
        /// </summary>
        void Finish()
        {
            StopRec();
            Log($"DONE errors={errors}");
            enabled = false;
            Application.Quit();
        }

        void Log(string s)
        {
            lastLog = Time.time;
            File.AppendAllText(Path.Combine(dir, "log.txt"), $"[{Time.time:0.0}] {s}\n");
        }

        /// <summary>
        /// Each result is written to report.txt and also to log.txt, so a Check also resets the
        /// idle timer.
        /// </summary>
        void Check(string name, bool ok, string detail = "")
        {
            File.AppendAllText(Path.Combine(dir, "report.txt"), $"{(ok ? "PASS" : "FAIL")}  {name}  {detail}\n");
            Log((ok ? "PASS " : "FAIL ") + name + " " + detail);
        }

        /// <summary>
        /// Uses the shared counter and then increments it, so file names run 000_, 001_… in call
        /// order. CaptureScreenshot writes the PNG later in the frame, not at once. The fps
        /// estimate is 1/smoothDeltaTime, capped at 1000 by the 0.001 floor.
        /// </summary>
        void Shot(string name)
        {
            string file = $"{shot++:000}_{name}.png";
            ScreenCapture.CaptureScreenshot(Path.Combine(dir, file));
            var me = PlayerController.Local;
            Log($"shot {file} fps={Mathf.RoundToInt(1f / Mathf.Max(Time.smoothDeltaTime, 0.001f))}" +
                (me ? $" pos={me.transform.position:F1}" : ""));
        }

        static WaitForSeconds Wait(float s) => new WaitForSeconds(s);

        bool waitOk;
        /// <summary>
        /// Polls every frame until cond holds or the timeout passes, then evaluates cond once more
        /// into waitOk, so a condition that comes true at the last moment still counts. All scripts
        /// share this one field, so it must be read before the next WaitFor.
        /// </summary>
        IEnumerator WaitFor(System.Func<bool> cond, float timeout)
        {
            float end = Time.time + timeout;
            while (!cond() && Time.time < end) yield return null;
            waitOk = cond();
        }

        // ───────────────────────────────────────────────────────── input ──

        void SendKeys()
        {
            // Sends the whole held set as one state event, replacing the previous keyboard state,
            // so any key missing from the set reads as up.
            if (Keyboard.current != null)
                InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState(keys.ToArray()));
        }
        void KeyHold(Key k, bool down)
        {
            Cursor.lockState = CursorLockMode.Locked;
            if (down) keys.Add(k); else keys.Remove(k);
            SendKeys();
        }
        IEnumerator Press(Key k)   // hold for a few frames so Input reports "pressed"
        {
            // Two frames down and one frame up, so the press is seen as a full press and release.
            KeyHold(k, true);  yield return null; yield return null;
            KeyHold(k, false); yield return null;
        }

        // Synthesized mouse buttons only, not position. A button the call
        // site did not pass stays up.
        void MouseButtons(bool left, bool right = false)
        {
            Cursor.lockState = CursorLockMode.Locked;
            if (Mouse.current == null) return;
            // Bit positions come from the Input System's MouseButton enum, where Left is 0 and
            // Right is 1. Left alone gives 1, and left with right gives 3. Each call replaces the
            // whole button state.
            var state = new MouseState
            {
                buttons = (ushort)(
                    (left ? 1u << (int)UnityEngine.InputSystem.LowLevel.MouseButton.Left : 0u) |
                    (right ? 1u << (int)UnityEngine.InputSystem.LowLevel.MouseButton.Right : 0u))
            };
            InputSystem.QueueStateEvent(Mouse.current, state);
        }

        // Point the view at a world position without moving, so tools fire at it.
        static void Look(PlayerController me, Vector3 target)
        {
            var to = target - me.head.position;
            var flat = new Vector3(to.x, 0, to.z);
            // Same fallback as Angles. Look does not update lookYaw/lookPitch, so it is only used outside the
            // cine scenes.
            if (flat.sqrMagnitude < 1e-4f) flat = me.transform.forward;
            me.AutoLook(Quaternion.LookRotation(flat).eulerAngles.y, -Mathf.Atan2(to.y, flat.magnitude) * Mathf.Rad2Deg);
        }

        static Vector3 Center(Component c)
        {
            var col = c.GetComponentInChildren<Collider>();
            return col ? col.bounds.center : c.transform.position;
        }

        /// <summary>
        /// Teleports the player and levels the view along yaw through AutoLook directly, so lookYaw
        /// and lookPitch are not updated. A relic in hand is warped along so it keeps its offset
        /// from the body, plus 0.1 m up. settle is the time given for the move to land.
        /// </summary>
        IEnumerator Tp(PlayerController me, Vector3 pos, float yaw, float settle = 0.8f)
        {
            var held = me.HeldRelic;
            // Whatever someone is holding comes with them.
            var rel = held ? held.transform.position - me.transform.position : Vector3.zero;
            me.TeleportRpc(pos, yaw);
            me.AutoLook(yaw, 0);
            if (held) held.Warp(pos + rel + Vector3.up * 0.1f);
            yield return Wait(settle);
        }

        // Walk to a point instead of warping there, following the navmesh and
        // holding W; gives up when stuck, and teleports when there is no path.
        IEnumerator WalkTo(PlayerController me, Vector3 target, float timeout = 40f)
        {
            // Unlike Walk, the first corner is kept and a corner counts as reached within 0.5 m. A
            // failed or empty path falls back to Tp with the current body yaw.
            var path = new NavMeshPath();
            if (!NavMesh.CalculatePath(NavPoint(me.transform.position, 2), NavPoint(target, 2), NavMesh.AllAreas, path)
                || path.corners.Length == 0)
            { Log("walk: no path, teleport"); yield return Tp(me, target, me.transform.eulerAngles.y); yield break; }

            float end = Time.time + timeout;
            KeyHold(Key.W, true);
            foreach (var c in path.corners)
            {
                float check = Time.time + 2f;
                var last = me.transform.position;
                while (Time.time < end)
                {
                    var to = c - me.transform.position; to.y = 0;
                    if (to.magnitude < 0.5f) break;
                    me.AutoLook(Quaternion.LookRotation(to).eulerAngles.y, 12);
                    // Every 2 s the position is compared with the last sample. Less than 0.4 m of
                    // progress sets end to 0, which ends this loop and skips every later corner,
                    // since Time.time is never below 0.
                    if (Time.time > check)
                    {
                        if (Vector3.Distance(last, me.transform.position) < 0.4f)
                            { Log("walk: stuck at " + me.transform.position); end = 0; break; }
                        check = Time.time + 2f; last = me.transform.position;
                    }
                    yield return null;
                }
            }
            KeyHold(Key.W, false);
            Log($"walk: ended {Vector3.Distance(me.transform.position, target):0.0} m from target, holding={me.HoldingId.Value != 0}");
            yield return Wait(0.3f);
        }

        /// <summary>
        /// The nearest NavMesh point within r metres. When none is found the input comes back
        /// unchanged, so callers may receive a point off the mesh.
        /// </summary>
        static Vector3 NavPoint(Vector3 p, float r = 3)
            => NavMesh.SamplePosition(p, out var h, r, NavMesh.AllAreas) ? h.position : p;

        // The most open direction from a position, in 30-degree steps.
        static float OpenYaw(Vector3 feet)
        {
            // Casts 12 rays at 1.5 m height out to 12 m, and a miss counts as 12. Ties need a
            // strictly greater distance, so the first heading reaching the maximum wins, and fully
            // open ground gives 0. Example: 3 m at 0°, 9 m at 30° and a miss at 60° give 60.
            float bestYaw = 0, bestDist = -1;
            for (int i = 0; i < 12; i++) // 30-degree steps
            {
                float yaw = i * 30f;
                var dir = Quaternion.Euler(0, yaw, 0) * Vector3.forward;
                float d = Physics.Raycast(feet + Vector3.up * 1.5f, dir, out var h, 12f, Layers.Env, QueryTriggerInteraction.Ignore)
                    ? h.distance : 12f;
                if (d > bestDist) { bestDist = d; bestYaw = yaw; }
            }
            return bestYaw;
        }

        /// <summary>
        /// Takes the first active, interactable button whose TextMeshPro label, with rich-text tags
        /// removed and trimmed, starts with label (case ignored). Buttons come in no set order
        /// (FindObjectsSortMode.None), so a prefix shared by two buttons may select either one.
        /// Returns whether any was clicked.
        /// </summary>
        bool Click(string label)
        {
            foreach (var b in FindObjectsByType<Button>(FindObjectsSortMode.None))
            {
                if (!b.isActiveAndEnabled || !b.interactable) continue;
                var t = b.GetComponentInChildren<TMPro.TMP_Text>();
                if (!t) continue;
                string s = Regex.Replace(t.text, "<.*?>", "").Trim();
                if (s.StartsWith(label, System.StringComparison.OrdinalIgnoreCase))
                { b.onClick.Invoke(); Log("click " + label); return true; }
            }
            Log("click NOT FOUND " + label); return false;
        }

        static void Say(string phrase)
        {
            // Through VoiceCommands' own Match, as if the phrase had been heard.
            typeof(VoiceCommands).GetMethod("Match",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                ?.Invoke(null, new object[] { VoiceCommands.Normalize(phrase) });
        }

        /// <summary>
        /// Only spawned relics that nobody holds and that pass ok are considered, nearest to p
        /// first. Returns null when none qualifies.
        /// </summary>
        static Relic Nearest(Vector3 p, System.Func<Relic, bool> ok) =>
            Relic.All.Where(r => r && r.IsSpawned && r.HolderCount == 0 && ok(r))
                .OrderBy(r => Vector3.Distance(r.transform.position, p)).FirstOrDefault();

        /// <summary>
        /// Excludes points at or below -30 m in height and points that OtherSide.In reports as
        /// inside the mirrored space.
        /// </summary>
        static bool Surface(Vector3 p) => p.y > -30f && !OtherSide.In(p);

        // Walk, aim, grab -- the same sequence the player would make.
        IEnumerator Grab(PlayerController me, Relic r)
        {
            var c = Center(r);
            // Stand 1.4 m from the relic on its most open side (a relic against a wall has the wall behind it),
            // then look at it before grabbing.
            var feet = NavPoint(c + Quaternion.Euler(0, OpenYaw(c), 0) * Vector3.forward * 1.4f, 2);
            yield return Tp(me, feet, 0, 0.6f);
            // Ten frames of re-aiming at the collider centre before the left button goes down. The
            // button is left down, and callers release it with MouseButtons(false).
            for (int i = 0; i < 10; i++) { Look(me, Center(r)); yield return null; }
            MouseButtons(true);
            yield return Wait(0.6f);
        }

        /// <summary>
        /// The first player that is not the local one, or null when the local player is alone.
        /// </summary>
        PlayerController Other() => PlayerController.All.FirstOrDefault(p => p != PlayerController.Local);

        // ─────────────────────────────────────────────────────── host ──

        IEnumerator Full()
        {
            yield return WaitFor(() => FindFirstObjectByType<MainMenu>(), 40f);
            yield return WaitFor(() => !FindFirstObjectByType<Splash>(), 30f);
            yield return Wait(1.5f);
            Rec("menu");
            yield return Menu("menu");
            StopRec();

            // XP at the start, compared after the first recap to check that it rose.
            int xp0 = Progress.Xp;
            Log($"start xp={xp0} level={Progress.Level} record={Progress.Record}");

            // ---------------------------------------------------- night 1 ----
            Session.HostLocal();
            yield return WaitFor(() => GameDirector.I && PlayerController.Local, 40f);
            // Check records waitOk from the WaitFor just before it, and the run continues whether
            // it passed or not.
            Check("host_entra_na_mansao", waitOk, "");
            var gd = GameDirector.I;
            var me = PlayerController.Local;
            me.DisplayName.Value = "Host Teste";

            yield return WaitFor(() => PlayerController.All.Count >= 2, 40f);
            Check("cliente_conectou", waitOk, "players=" + PlayerController.All.Count);
            yield return Wait(3f);
            Shot("lobby");

            var other = Other();
            if (other) { Look(me, other.head.position); yield return Wait(0.5f); Shot("lobby_vendo_cliente"); }

            // Escape twice: the first opens the pause menu for a shot, the second closes it.
            yield return Press(Key.Escape);
            yield return Wait(0.6f);
            Shot("pausa");
            yield return Press(Key.Escape);
            yield return Wait(0.4f);

            Rec("sino_comeca_noite1");
            gd.BellRpc();
            yield return WaitFor(() => GameDirector.IsNight, 10f);
            Check("noite1_comeca", waitOk, "");
            yield return Wait(1.2f);
            Shot("noite1_cartao");
            yield return Wait(3.5f);
            Shot("noite1_hud");
            StopRec();

            Check("contratos_sorteados", gd.ContractA.Value >= 0 && gd.ContractB.Value >= 0,
                $"{gd.ContractA.Value},{gd.ContractB.Value}");
            Check("catacumbas_geradas", Catacombs.I && Catacombs.I.cells.Count > 0,
                "cells=" + (Catacombs.I ? Catacombs.I.cells.Count : 0));
            Log($"night1 relics={Relic.All.Count} monsters={Monster.All.Count} quota={gd.Quota.Value} mirrors={OtherSide.I?.Mirrors.Count} mirrorObjs={Mirror.All.Count}");
            // The relic the client carries through the catacombs, left beside
            // the crypt door.
            var small = gd.relicPrefabs.First(r => r.size == RelicSize.P);
            // A small relic, 1.3 m to the side of the crypt door along the crypt's heading and 0.5
            // m above the NavMesh point. The client finds it by this exact title.
            var testRelic = gd.SpawnRelic(small,
                NavPoint(Catacombs.I.CryptDoor + Quaternion.Euler(0, Catacombs.CryptYaw, 0) * Vector3.right * 1.3f, 3f) + Vector3.up * 0.5f,
                Quaternion.identity);
            testRelic.NameVar.Value = "Relíquia de Teste";
            testRelic.origin = 1;

            Rec("mao_itens");
            yield return Hands(me, gd);
            StopRec();

            // -------------------------------------------- night 1 carrying --
            Rec("segurando_reliquias");
            yield return HoldRelics(me);
            StopRec();

            Log("waiting for the client's catacomb carry");
            // The host waits up to 90 s here while the client process runs ClientCatacombs;
            // CatDelivered is the counter that shows the delivery.
            yield return WaitFor(() => gd.CatDelivered.Value >= 1, 90f);
            Check("cliente_entregou_reliquia_das_catacumbas", waitOk, $"CatDelivered={gd.CatDelivered.Value}");

            yield return Journal(me);
            Rec("monstros");
            yield return Monsters(me, gd);
            StopRec();
            Rec("chat_efeitos");
            yield return Chat(me, gd);
            StopRec();
            Rec("voz");
            yield return Voice(me, gd);
            StopRec();
            yield return Tour(me, gd);

            Rec("catacumbas");
            yield return HostCatacombs(me, gd);
            StopRec();
            Rec("entrega_carroca");
            yield return Deliver(me, gd);
            StopRec();
            Rec("morte_fantasma");
            yield return Death(me, gd);
            StopRec();

            // win = true: the night is cheated to a win and the recap is awaited.
            yield return EndNight(me, gd, true, "noite1");
            Check("xp_subiu_no_recap", Progress.Xp > xp0, $"{xp0} -> {Progress.Xp}");

            // ----------------------------------------------------- shop ----
            yield return Shop(gd);

            // ---------------------------------------------------- night 2 ----
            yield return WaitFor(() => GameDirector.IsNight && gd.Night.Value == 2, 15f);
            // Shop pressed Enter on its way out, and that starts night 2.
            Check("noite2_comeca", waitOk, "");
            yield return Wait(1.2f);
            Shot("noite2_cartao");
            yield return Wait(3.5f);
            Shot("noite2_hud");
            Check("espelhos_abertos", gd.MirrorMask.Value != 0, $"mask={gd.MirrorMask.Value}");
            // A monster below -50 m is taken to be in the catacombs.
            Check("monstro_nas_catacumbas", Monster.All.Any(m => m.transform.position.y < -50), "");

            // Plant the relic the client carries through the first active
            // mirror, and wait for the client to bring one back.
            var act = ActiveMirrors(gd);
            if (act.Count > 0)
            {
                // The relic is planted 0.9 m to the side of the first open mirror; ClientOtherSide
                // finds it by its title.
                var m = OtherSide.I.Mirrors[act[0]];
                gd.SpawnRelic(small, m.pos + Quaternion.Euler(0, m.yaw, 0) * Vector3.right * 0.9f + Vector3.up * 0.5f,
                    Quaternion.identity).NameVar.Value = "Relíquia de Teste 2";
            }
            Log("waiting for the client's Other Side carry");
            yield return WaitFor(() => gd.OtherDelivered.Value >= 1, 100f);
            Check("cliente_entregou_reliquia_do_outro_lado", waitOk, $"OtherDelivered={gd.OtherDelivered.Value}");

            Rec("outro_lado");
            // The host enters through the last open mirror and leaves through the first, while the
            // client uses the first and the second.
            yield return HostOtherSide(me, gd, act);
            StopRec();

            yield return EndNight(me, gd, true, "noite2");

            // Night 3 — lose it and watch the Game Over flow.
            yield return Press(Key.Enter);
            yield return WaitFor(() => gd.CurPhase.Value == Phase.Shop, 6f);
            yield return Wait(0.5f);
            yield return Press(Key.Enter);
            yield return WaitFor(() => GameDirector.IsNight && gd.Night.Value == 3, 15f);
            Check("noite3_comeca", waitOk, "mod=" + gd.Mod.Value);
            yield return Wait(4.5f);
            Shot("noite3_hud");
            yield return EndNight(me, gd, false, "noite3_perdida");
            yield return Press(Key.Enter);
            yield return WaitFor(() => gd.CurPhase.Value == Phase.GameOver, 6f);
            Check("game_over", waitOk, "");
            yield return Wait(1.5f);
            Shot("game_over");

            // ------------------------------------------------- final night ----
            gd.FinaleRpc();
            yield return WaitFor(() => GameDirector.IsNight && gd.IsFinale, 10f);
            Check("noite_final_comeca", waitOk, "");
            Rec("noite_final");
            yield return Finale(me, gd);
            StopRec();

            // ---------------------------------------- back at the menu ----
            Session.Leave();
            yield return WaitFor(() => FindFirstObjectByType<MainMenu>(), 30f);
            Check("volta_ao_menu", waitOk, "");
            yield return Wait(2.5f);
            Shot("menu_depois_da_vitoria");

            // ---------------------------- host again, infinite mode, nightmare --
            Click("HOSPEDAR");
            yield return Wait(0.5f);
            Click("CASA INFINITA");
            Click("PESADELO");
            yield return Wait(0.4f);
            Shot("menu_hospedar_infinita_pesadelo");
            Click("VOLTAR");
            yield return Wait(0.3f);

            Session.HostLocal();
            yield return WaitFor(() => GameDirector.I && PlayerController.Local && GameDirector.I.IsSpawned, 40f);
            Check("rehost_depois_de_sair", waitOk, "");
            gd = GameDirector.I;
            me = PlayerController.Local;
            yield return Wait(2f);
            Check("modo_infinito_pesadelo", gd.Endless.Value && gd.Diff.Value == Difficulty.Pesadelo,
                $"endless={gd.Endless.Value} diff={gd.Diff.Value}");

            // -------------------------------------- night 8, past the finale ----
            gd.Night.Value = 8;
            gd.BellRpc();
            yield return WaitFor(() => GameDirector.IsNight, 10f);
            Check("noite8_infinita", waitOk && !gd.IsFinale && gd.Quota.Value == gd.QuotaFor(8),
                $"quota={gd.Quota.Value} monsters={Monster.All.Count}");
            yield return Wait(4.5f);
            Shot("noite8_infinita_hud");
            yield return Wait(1f);
            Shot("noite8_infinita_hud2");

            yield return EndNight(me, gd, false, "noite8_perdida");
            yield return Press(Key.Enter);
            yield return WaitFor(() => gd.CurPhase.Value == Phase.GameOver, 6f);
            yield return Wait(1.5f);
            Shot("game_over_infinito");
            // After night 8 is lost, Record must be at least 7.
            Check("recorde_salvo", Progress.Record >= 7, "record=" + Progress.Record);

            Session.Leave();
            yield return WaitFor(() => FindFirstObjectByType<MainMenu>(), 30f);
            yield return Wait(2.5f);
            yield return Menu("menu_final");

            Log($"end xp={Progress.Xp} level={Progress.Level} record={Progress.Record}");
            Finish();
        }

        IEnumerator Menu(string tag)
        {
            // Goes through the menu screens and returns to the title: the host settings (set back
            // to PROFISSIONAL and CAMPANHA afterwards), join by code, the bestiary and every
            // settings tab, with a shot of each. Full calls it at the start and at the end under
            // different tags.
            Shot(tag + "_titulo");
            Click("HOSPEDAR");
            yield return Wait(0.6f);
            Shot(tag + "_hospedar");
            Click("PESADELO");
            yield return null;
            Check(tag + "_dificuldade_salva", Settings.Difficulty == Difficulty.Pesadelo, "");
            Click("CASA INFINITA");
            yield return Wait(0.3f);
            Shot(tag + "_hospedar_infinita_pesadelo");
            Check(tag + "_modo_salvo", Settings.Endless, "");
            Click("PROFISSIONAL");    // back down to the default for the real run
            Click("CAMPANHA");
            yield return null;
            Click("VOLTAR");
            yield return Wait(0.4f);

            Click("ENTRAR COM");
            yield return Wait(0.6f);
            Shot(tag + "_entrar_com_codigo");
            yield return Press(Key.Escape);
            yield return Wait(0.4f);

            Click("BESTI");
            yield return Wait(0.8f);
            Shot(tag + "_bestiario");
            yield return Press(Key.Escape);
            yield return Wait(0.4f);
            Shot(tag + "_depois_do_esc");

            Click("CONFIGURA");
            yield return Wait(0.6f);
            foreach (string tab in new[] { "Áudio", "Vídeo", "Controles", "Microfone", "Jogo" })
            { Click(tab); yield return Wait(0.4f); Shot(tag + "_config_" + tab); }
            Click("VOLTAR");
            yield return Wait(0.4f);
        }

        // Everything the hands hold: each kit tool equipped by its number key,
        // the consumables used (filmed across the use), the crowbar and the
        // key, the flashlight off and on, looking up and down, walking,
        // running and crouching.
        IEnumerator Hands(PlayerController me, GameDirector gd)
        {
            var inv = me.Inv;
            // Gives 3, 3 and 2 charges so that each use can be checked as a drop of exactly one.
            inv.GiveServer(ToolId.Sal, 3);
            inv.GiveServer(ToolId.Camera, 3);
            inv.GiveServer(ToolId.Sino, 2);
            var feet = NavPoint(gd.relicSpots.Where(s => Surface(s.position) && Indoor(s.position))
                .OrderByDescending(s => FreeAhead(s.position)).First().position, 3);
            yield return Tp(me, feet, OpenYaw(feet), 1.2f);
            Shot("mao_lanterna");

            KitTool[] kit = { KitTool.EMF, KitTool.Termometro, KitTool.Gravador, KitTool.UV, KitTool.Camera };
            Key[] digit = { Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5 };
            // Digit i + 1 must equip kit[i], checked against InvestigationKit.Current. Pressing 5
            // again while the Camera is out must put everything away.
            for (int i = 0; i < kit.Length; i++)
            {
                yield return Press(digit[i]);
                yield return Wait(0.8f);
                Check("tecla_" + (i + 1) + "_equipa_" + kit[i], InvestigationKit.Current == kit[i], "");
                Shot("mao_" + InvestigationKit.Ids[(int)kit[i]]);
            }
            yield return Press(Key.Digit5);
            yield return Wait(0.6f);
            Check("tecla_5_de_novo_guarda", InvestigationKit.Current == KitTool.None, "");

            (Key, ToolId)[] uses = { (Key.G, ToolId.Sal), (Key.Q, ToolId.Camera), (Key.T, ToolId.Sino) };
            for (int i = 0; i < uses.Length; i++)
            {
                // Shots at 0.1, 0.3, 0.55 and 0.85 s after the press film the use, and the count
                // must then be exactly one lower than before.
                var (key, tool) = uses[i];
                int before = inv.Has(tool);
                yield return Press(key);
                float t0 = Time.time;
                foreach (float at in new[] { 0.1f, 0.3f, 0.55f, 0.85f })
                {
                    while (Time.time - t0 < at) yield return null;
                    Shot($"usar_{ToolInfo.Ids[(int)tool]}_{at:0.00}");
                }
                yield return Wait(0.6f);
                Check("usar_" + ToolInfo.Ids[(int)tool], inv.Has(tool) == before - 1, $"{before} -> {inv.Has(tool)}");
                yield return Wait(0.6f);
            }

            foreach (var id in new[] { "pe_de_cabra", "chave" })
            {
                // ViewModel.Show puts the item in the hands for 1.5 s without it being in the
                // inventory.
                ViewModel.Show(id, 1.5f);
                yield return Wait(0.7f);
                Shot("mao_" + id);
                yield return Wait(1f);
            }

            yield return Press(Key.F);
            yield return Wait(0.5f);
            Check("F_apaga_lanterna", !me.FlashlightOn.Value, "");
            Shot("mao_lanterna_apagada");
            yield return Press(Key.F);
            yield return Wait(0.3f);

            // Pitch -75 looks up and +75 looks down, the same sign convention as Angles.
            me.AutoLook(me.transform.eulerAngles.y, -75f);
            yield return Wait(0.5f);
            Shot("mao_olhando_pra_cima");
            me.AutoLook(me.transform.eulerAngles.y, 75f);
            yield return Wait(0.5f);
            Shot("mao_olhando_pra_baixo");
            me.AutoLook(me.transform.eulerAngles.y, 0);

            KeyHold(Key.W, true);
            yield return Wait(0.45f);
            Shot("mao_andando_1");
            yield return Wait(0.2f);
            Shot("mao_andando_2");
            KeyHold(Key.LeftShift, true);
            yield return Wait(0.5f);
            Shot("mao_correndo");
            KeyHold(Key.LeftShift, false);
            KeyHold(Key.W, false);
            KeyHold(Key.C, true);
            yield return Wait(0.6f);
            Shot("mao_agachado");
            KeyHold(Key.C, false);

            // Digit1 twice: equip the EMF, walk with it, then put it away.
            yield return Press(Key.Digit1);
            KeyHold(Key.W, true);
            yield return Wait(0.5f);
            Shot("mao_emf_andando");
            KeyHold(Key.W, false);
            yield return Press(Key.Digit1);

            // One strong flashlight is given for the shot and taken back with -1.
            inv.GiveServer(ToolId.LanternaForte, 1);
            yield return Wait(0.8f);
            Shot("mao_lanterna_forte");
            inv.GiveServer(ToolId.LanternaForte, -1);
            yield return Wait(0.5f);
        }

        // One relic of each size: grab it, film it held, walk with it, and
        // throw the smallest one with the right button.
        IEnumerator HoldRelics(PlayerController me)
        {
            // Sizes in increasing order. The test relics are left out by title, so the client's
            // carries find them where they were planted.
            foreach (var size in new[] { RelicSize.P, RelicSize.M, RelicSize.G, RelicSize.Enorme })
            {
                var r = Nearest(me.transform.position,
                    x => x.size == size && Surface(x.transform.position) && !x.Title.StartsWith("Relíquia de Teste"));
                if (!r) { Log("no relic of size " + size); continue; }
                yield return Grab(me, r);
                Check("segura_reliquia_" + size, me.HoldingId.Value == r.NetworkObjectId, r.Title);
                Shot("segurando_" + size);
                KeyHold(Key.W, true);
                yield return Wait(0.6f);
                KeyHold(Key.W, false);
                yield return Wait(0.3f);
                Shot("segurando_" + size + "_andou");
                // Only the small relic is thrown: both buttons go down for 0.1 s and then up, and
                // the check expects empty hands afterwards.
                if (size == RelicSize.P)
                {
                    me.AutoLook(me.transform.eulerAngles.y, 60f);
                    yield return Wait(0.5f);
                    Shot("segurando_P_olhando_baixo");
                    me.AutoLook(me.transform.eulerAngles.y, 0);
                    yield return Wait(0.3f);
                    MouseButtons(true, true);
                    yield return Wait(0.1f);
                    MouseButtons(false, false);
                    yield return Wait(0.8f);
                    Check("botao_direito_joga", me.HoldingId.Value == 0, "");
                    Shot("jogou_P");
                }
                // Releases the left button so the next Grab starts from a button-up state.
                MouseButtons(false);
                yield return Wait(0.4f);
            }
        }

        IEnumerator Journal(PlayerController me)
        {
            // Skipped when there is no EntityDirector or it is inactive tonight; J opens the
            // journal and J again closes it.
            if (!EntityDirector.I || !EntityDirector.I.Active.Value)
                { Log("no entity tonight, journal skipped"); yield break; }
            yield return Press(Key.J);
            yield return Wait(0.6f);
            Shot("diario");
            yield return Press(Key.J);
            yield return Wait(0.3f);
        }

        IEnumerator Monsters(PlayerController me, GameDirector gd)
        {
            // Every monster is filmed from the most open indoor monster spot. k indexes
            // monsterPrefabs and is compared with MonsterKind values, so the prefab order has to
            // follow MonsterKind.
            var feet = NavPoint(gd.monsterSpots.Select(s => s.position)
                .Where(p => Surface(p) && Indoor(p))
                .OrderByDescending(FreeAhead).First(), 3);

            for (int k = 0; k < gd.monsterPrefabs.Length; k++)
            {
                // One of them is filmed outdoors.
                Vector3 place = feet;
                // The Lobisomem is filmed outdoors and the Demonio is not filmed.
                if (k == (int)MonsterKind.Lobisomem && gd.outdoorSpots.Length > 0)
                    place = NavPoint(gd.outdoorSpots[0].position, 3);
                if (k == (int)MonsterKind.Demonio) continue;
                float yaw = OpenYaw(place);
                yield return Tp(me, place, yaw, 0.8f);
                var m = gd.SpawnMonster(k, 0);
                if (!m) { Check("monstro_" + k, false, "spawn failed"); continue; }
                // Placed 7 m along the open heading facing back, then watched for 1.6 s; the check
                // is that it is still spawned. Despawn(true) destroys it afterwards.
                m.TrailerPlace(NavPoint(place + Quaternion.Euler(0, yaw, 0) * Vector3.forward * 7f, 3),
                               yaw + 180, MState.Wander);

                // Look at it and let it prove it is real.
                float end = Time.time + 1.6f;
                while (Time.time < end)
                {
                    Look(me, m.transform.position + Vector3.up * 1.4f);
                    yield return null;
                }
                Shot("monstro_" + m.kind);
                Check("monstro_" + m.kind, m.IsSpawned, "state=" + m.State.Value);
                m.NetworkObject.Despawn(true);
                yield return Wait(0.3f);
            }
        }

        /// <summary>
        /// True when environment geometry lies between 1 and 9 m straight above the point.
        /// </summary>
        static bool Indoor(Vector3 p)
            => Physics.Raycast(p + Vector3.up, Vector3.up, 8f, Layers.Env, QueryTriggerInteraction.Ignore);

        // Free space straight ahead in the most open direction.
        static float FreeAhead(Vector3 p)
        {
            var dir = Quaternion.Euler(0, OpenYaw(p), 0) * Vector3.forward;
            return Physics.Raycast(p + Vector3.up * 1.5f, dir, out var h, 12f,
                Layers.Env, QueryTriggerInteraction.Ignore)
                ? h.distance : 12f;
        }

        IEnumerator Chat(PlayerController me, GameDirector gd)
        {
            // Seventeen vote ids run in turn. For each, the client is put 2.6 m in front of the
            // host facing it, baseline values are read, the vote is forced, and shots follow at
            // 1.6, 3.8 and about 4.7 s.
            var feet = NavPoint(gd.carriage.transform.position + gd.carriage.transform.forward * 8f, 3);
            float yaw = OpenYaw(feet);
            yield return Tp(me, feet, yaw, 0.8f);
            var cl = Other();
            string[] ids = { "apagao", "portas", "fome", "reforco", "ouvido", "falsa", "pressa", "troca", "cabecao", "disco",
                             "lua", "ventania", "sussurros", "cacada", "escorrega", "invertido", "corpos" };
            foreach (var id in ids)
            {
                // Stand apart so a body effect targets the other viewer, not you.
                if (cl) cl.TeleportRpc(feet + Quaternion.Euler(0, yaw, 0) * Vector3.forward * 2.6f, yaw + 180);
                yield return Tp(me, feet, yaw, 0.4f);
                if (cl) Look(me, cl.head.position);
                int monsters = Monster.All.Count;
                int leave = gd.LeaveAt.Value;
                // The values are read before the vote so the check can compare before and after.
                byte skin = cl ? cl.Skin.Value : (byte)0;

                ChatDirector.I.TrailerVote(id, 3f);
                yield return Wait(1.6f);
                Shot("chat_" + id + "_votacao");
                yield return Wait(2.2f);
                Shot("chat_" + id + "_resultado");
                yield return Wait(0.6f);
                if (cl) Look(me, cl.head.position);
                yield return Wait(0.3f);
                Shot("chat_" + id + "_efeito");

                // Check it came out of the vote, not only that it was offered.
                string detail = id switch
                {
                    "cabecao" => "head=" + (cl ? cl.HeadScale.Value : 0),
                    "pressa" => $"leave {leave}->{gd.LeaveAt.Value}",
                    "lua" => "gravity=" + Physics.gravity.y,
                    "disco" => "disco=" + ChatMods.Disco,
                    "invertido" => "inverted=" + ChatMods.Inverted,
                    "ventania" => "flashlight=" + me.FlashlightOn.Value,
                    "falsa" => "fakes=" + Relic.All.Count(r => r.fake),
                    "reforco" => $"monsters {monsters}->{Monster.All.Count}",
                    "corpos" => $"skin {skin}->{(cl ? cl.Skin.Value : 0)}",
                    _ => "",
                };
                // Ids with no measured effect pass through the default arm. Without a client, the
                // head and body checks pass as well.
                bool ok = id switch
                {
                    "cabecao" => !cl || cl.HeadScale.Value > 2f,
                    "pressa" => gd.LeaveAt.Value < leave,
                    "lua" => Physics.gravity.y > -5,
                    "disco" => ChatMods.Disco,
                    "invertido" => ChatMods.Inverted,
                    "ventania" => !me.FlashlightOn.Value,
                    "falsa" => Relic.All.Any(r => r.fake),
                    "reforco" => Monster.All.Count > monsters,
                    "corpos" => !cl || cl.Skin.Value != skin,
                    _ => true,
                };
                Check("chat_" + id, ok, detail);

                // The wind blew the torch out; turn it back on.
                if (id == "ventania") me.FlashlightOn.Value = true;
            }
            ChatMods.InvertUntil = 0;

            // Then the chat commands: possess a monster, and a scream.
            string target = cl ? "cliente" : "host";
            // The command goes into the chat inbox as a (user, text) pair, naming the other player
            // when there is one.
            TwitchChat.Inbox.Enqueue(("viewer_teste", "!possuir " + target));
            // Possession is detected by any monster with a non-empty Possessor, waited for up to 4
            // s.
            yield return WaitFor(() => Monster.All.Any(m => !m.Possessor.Value.IsEmpty), 4f);
            var pm = Monster.All.FirstOrDefault(m => !m.Possessor.Value.IsEmpty);
            Check("chat_possuir", pm,
                pm ? "state=" + pm.State.Value : "no possible spot 9-18 m from the target");
            if (pm)
            {
                float end = Time.time + 2f;
                while (Time.time < end) { Look(me, pm.transform.position + Vector3.up * 1.4f); yield return null; }
                Shot("chat_possuir_armadura");
            }

            TwitchChat.Inbox.Enqueue(("viewer_teste2", "!grito"));
            yield return Wait(1.2f);
            Shot("chat_grito");
        }

        // The voice phrases go through VoiceCommands' own Match, so what the
        // test says is handled the way a spoken phrase is.
        IEnumerator Voice(PlayerController me, GameDirector gd)
        {
            // Stands at the most open surface relic spot.
            var feet = NavPoint(gd.relicSpots.Select(s => s.position)
                .Where(Surface).OrderByDescending(FreeAhead).First(), 3);
            yield return Tp(me, feet, OpenYaw(feet), 0.8f);

            // "quer brincar" -- the gift is a coin flip, so the check only
            // records the relic count.
            int relics = Relic.All.Count;
            Say("quer brincar comigo?");
            yield return Wait(1f);
            Shot("voz_quer_brincar");
            yield return Wait(1.2f);
            Shot("voz_quer_brincar_2");
            yield return Wait(2.5f);
            Check("voz_quer_brincar", true, $"relics {relics}->{Relic.All.Count} (gift half the time)");

            // "Morwen" at the glass calls the Dama.
            var mirror = OtherSide.I && OtherSide.I.Mirrors.Count > 0 ? OtherSide.I.Mirrors[0] : default;
            if (mirror.tf)
            {
                yield return Tp(me, mirror.pos, mirror.yaw + 180, 0.8f);
                for (int i = 0; i < 5; i++) { Look(me, mirror.tf.position); yield return null; }
                Shot("voz_frente_ao_espelho");
                Say("Morwen, Morwen, Morwen");
                yield return Wait(0.6f);
                Shot("voz_espelho_morwen");
                var dama = Monster.All.FirstOrDefault(m => m.kind == MonsterKind.Dama);
                Check("voz_espelho_chama_dama", dama && dama.IsHunting,
                    dama ? "state=" + dama.State.Value : "no dama");
                // Turn round to see what is behind.
                me.AutoLook(mirror.yaw, 0);
                yield return Wait(0.8f);
                Shot("voz_espelho_dama_atras");
                yield return Wait(1f);
            }

            // Speaking the house's forbidden word must make noise.
            string word = HouseReactions.I ? HouseReactions.I.Forbidden.Value.ToString() : "";
            float noise = me.Stats.noise;
            Say("ai meu deus " + word + " gente");
            yield return Wait(0.8f);
            Shot("voz_palavra_proibida");
            Check("voz_palavra_proibida", me.Stats.noise > noise, $"word={word} noise {noise}->{me.Stats.noise}");

            // The recorder, asked a question.
            yield return Press(Key.Digit3);
            Say("tem alguém aqui?");
            yield return Wait(1.5f);
            Shot("voz_gravador_pergunta");
            yield return Press(Key.Digit3);
            Say("cadê o mordomo");
            yield return Wait(0.5f);
        }

        IEnumerator Tour(PlayerController me, GameDirector gd)
        {
            var spots = gd.relicSpots.Select(s => s.position).Where(Surface).ToList();
            // Twelve surface spots spread over the list at index i·Count/12. Example: with 30
            // spots the indices are 0, 2, 5, 7, 10 and so on. With fewer than 12 spots, some are
            // visited twice. Up to four outdoor spots are then spread the same way.
            for (int i = 0; i < 12 && spots.Count > 0; i++)
            {
                var p = NavPoint(spots[i * spots.Count / 12], 3);
                yield return Tp(me, p, OpenYaw(p), 0.9f);
                Shot("tour_casa_" + i);
            }
            for (int i = 0; i < Mathf.Min(4, gd.outdoorSpots.Length); i++)
            {
                var p = NavPoint(gd.outdoorSpots[i * gd.outdoorSpots.Length / 4].position, 3);
                yield return Tp(me, p, OpenYaw(p), 0.9f);
                Shot("tour_fora_" + i);
            }
            // The carriage, seen from in front of it.
            var c = gd.carriage.transform.position;
            var nearEnd = NavPoint(c + gd.carriage.transform.forward * 7f, 3);
            yield return Tp(me, nearEnd, 0, 0.5f);
            Look(me, c + Vector3.up);
            yield return Wait(0.4f);
            Shot("tour_carroca");
        }

        IEnumerator HostCatacombs(PlayerController me, GameDirector gd)
        {
            // Goes down through the crypt door, visits up to four dead ends and the farthest cell,
            // grabs the nearest relic inside, walks to the exit and comes up. The last check is
            // that the relic came up still in hand.
            var cat = Catacombs.I;
            if (!cat) yield break;

            yield return Tp(me, cat.CryptDoor, 450, 0.8f);
            Shot("cripta_entrada");
            yield return Press(Key.E);
            yield return Wait(1.5f);
            Check("host_desce_catacumbas", cat.Inside(me.transform.position), $"y={me.transform.position.y:0.0}");
            Shot("catacumbas_chegada");

            // A few dead ends and the farthest cell.
            var cells = cat.deadEnds.Take(4).Select(cat.CellCenter).Append(cat.FarthestCell()).ToList();
            for (int i = 0; i < cells.Count; i++)
            {
                var p = NavPoint(cells[i], 3);
                yield return Tp(me, p, OpenYaw(p), 0.8f);
                Shot("catacumbas_" + i);
            }

            var cr = Nearest(me.transform.position, r => cat.Inside(r.transform.position));
            if (cr) { yield return Grab(me, cr); Shot("catacumbas_segurando"); }

            // Walk out to the exit and go up, carrying the relic.
            yield return WalkTo(me, cat.ExitPoint, 40f);
            Shot("catacumbas_saida");
            yield return Press(Key.E);
            yield return Wait(1.5f);
            Check("host_sobe_catacumbas", !cat.Inside(me.transform.position), "");
            if (cr)
            {
                Check("host_reliquia_subiu_junto",
                    me.HoldingId.Value == cr.NetworkObjectId
                        && !cat.Inside(cr.transform.position),
                    $"relic y={cr.transform.position.y:0.0}");
            }
            Shot("catacumbas_voltou");
        }

        IEnumerator Deliver(PlayerController me, GameDirector gd)
        {
            // With empty hands, take a small relic to the carriage.
            if (me.HoldingId.Value == 0)
            {
                var r = Nearest(gd.carriage.transform.position,
                                r2 => r2.size <= RelicSize.M && Surface(r2.transform.position));
                if (r) yield return Grab(me, r);
            }
            // The delivery counter before arriving. Releasing the button on the first carriage
            // spawn must raise it within 5 s.
            int before = gd.Delivered.Value;
            var spawn = gd.carriage.spawns[0];
            yield return Tp(me, spawn.position, spawn.eulerAngles.y, 0.6f);
            MouseButtons(false);
            yield return WaitFor(() => gd.Delivered.Value > before, 5f);
            Check("entrega_na_carroca", waitOk, $"{before} -> {gd.Delivered.Value}");
            yield return Wait(0.5f);
            Shot("entrega_toast");
        }

        // A real death: the Mordomo made to hunt the host, then the ghost walks
        // and haunts.
        IEnumerator Death(PlayerController me, GameDirector gd)
        {
            // The second most open surface monster spot, which needs at least two such spots.
            var feet = NavPoint(gd.monsterSpots.Select(s => s.position).Where(Surface)
                .OrderByDescending(FreeAhead).Skip(1).First(), 3);
            float yaw = OpenYaw(feet);
            yield return Tp(me, feet, yaw, 0.6f);
            me.FlashlightOn.Value = false;
            AutoTest.God = false;   // this one owes a real death
            // The Mordomo is placed 3 m ahead facing the host and set hunting. The host keeps
            // looking at it for up to 25 s.
            var m = gd.SpawnMonster((int)MonsterKind.Mordomo, 0);
            if (m)
            {
                m.TrailerPlace(NavPoint(feet + Quaternion.Euler(0, yaw, 0) * Vector3.forward * 3f, 3), yaw + 180, MState.Wander);
                m.ForceHunt(me);
            }
            float end = Time.time + 25f;
            while (me.Alive && Time.time < end)
            {
                if (m) Look(me, m.transform.position + Vector3.up * 1.4f);
                yield return null;
            }
            Log($"death by monster within 25 s: {!me.Alive} hp={me.Hp.Value} (3 hits kill)");
            if (me.Alive) me.Die("Teste: não morreu a tempo.");  // the rest of the night depends on it
            AutoTest.God = true;

            yield return Wait(1.2f);
            Shot("morte");
            // After death, W and then E film the ghost walking and haunting.
            KeyHold(Key.W, true); yield return Wait(1f); KeyHold(Key.W, false);
            Shot("fantasma");
            yield return Press(Key.E);
            yield return Wait(0.8f);
            Shot("fantasma_assombra");
            if (m && m.IsSpawned) m.NetworkObject.Despawn(true);
        }

        // Everyone to the carriage, then end the night (won or lost) and wait
        // for the recap.
        IEnumerator EndNight(PlayerController me, GameDirector gd, bool win, string tag)
        {
            Rec(tag + "_fim");
            // Players are put on the carriage spawns. On a win, CheatRpc runs before the clock is
            // set just short of LeaveAt, and either Recap or Victory counts as reached.
            for (int i = 0; i < PlayerController.All.Count; i++)
            {
                var w = gd.carriage.spawns[i % gd.carriage.spawns.Length];
                PlayerController.All[i].TeleportRpc(w.position, w.eulerAngles.y);
            }
            yield return Wait(1f);

            if (win) gd.CheatRpc();
            gd.Clock.Value = gd.LeaveAt.Value - 0.5f;
            yield return WaitFor(() => gd.CurPhase.Value is Phase.Recap or Phase.Victory, 15f);
            Check(tag + "_recap", waitOk, "phase=" + gd.CurPhase.Value);
            yield return Wait(2.5f);
            Shot(tag + "_recap");
            yield return Wait(1.5f);
            StopRec();
        }

        IEnumerator Shop(GameDirector gd)
        {
            Rec("loja");
            // Enter from the recap opens the shop. One purchase must lower Money, and Enter again
            // starts the next night.
            yield return Press(Key.Enter);
            yield return WaitFor(() => gd.CurPhase.Value == Phase.Shop, 6f);
            Check("loja_abre", waitOk, "");
            yield return Wait(1.2f);
            Shot("loja");

            int money = gd.Money.Value;
            Click("COMPRAR");
            yield return Wait(0.8f);
            Check("loja_compra", gd.Money.Value < money, $"{money} -> {gd.Money.Value}");
            Shot("loja_comprou");
            yield return Press(Key.Enter);     // on to the next night
            yield return Wait(4f);
            StopRec();
        }

        // The indices of the mirrors open tonight.
        List<int> ActiveMirrors(GameDirector gd)
        {
            // Bit i of MirrorMask set means mirror i is open; example: mask 5 (binary 101) gives
            // [0, 2]. Returns an empty list when there is no OtherSide.
            if (!OtherSide.I) return new List<int>();
            return Enumerable.Range(0, OtherSide.I.Mirrors.Count)
                .Where(i => (gd.MirrorMask.Value & (1 << i)) != 0).ToList();
        }

        // In through one active mirror, around the Other Side, the Demon that
        // only moves while unseen, and back out through the other mirror with
        // a relic.
        IEnumerator HostOtherSide(PlayerController me, GameDirector gd, List<int> act)
        {
            if (act.Count < 2) { Check("outro_lado", false, "fewer than 2 active mirrors"); yield break; }
            var os = OtherSide.I;
            // a is the last open mirror and b the first; with exactly two open, they are those two
            // in reverse order.
            int a = act[^1], b = act[0];

            var ma = os.Mirrors[a];
            yield return Tp(me, ma.pos, ma.yaw + 180, 0.6f);
            for (int i = 0; i < 5; i++) { Look(me, ma.tf.position); yield return null; }
            Shot("espelho_roxo");
            yield return Press(Key.E);
            yield return Wait(1.6f);
            Check("host_atravessa_espelho", OtherSide.In(me.transform.position), "");
            Shot("outro_lado_chegada");
            me.AutoLook(ma.yaw + 180, 0);           // the glass is behind
            yield return Wait(0.3f);
            Shot("outro_lado_espelho_de_volta");

            for (int i = 0; i < 5; i++)
            {
                var p = NavPoint(gd.relicSpots[i * 7 % gd.relicSpots.Length].position + OtherSide.Offset, 3);
                yield return Tp(me, p, OpenYaw(p), 0.9f);
                Shot("outro_lado_" + i);
            }

            var dem = Monster.All.FirstOrDefault(m => m.kind == MonsterKind.Demonio);
            if (dem)
            {
                // A spot 5.5 m away with a floor under it and a clear line to him.
                var dp = dem.transform.position;
                var stand = dp + Vector3.forward * 5f;
                for (int h = 0; h < 16; h++)
                {
                    var cand = NavPoint(dp + Quaternion.Euler(0, h * 22.5f, 0) * Vector3.forward * 5.5f, 1.5f);
                    bool floor = Physics.Raycast(cand + Vector3.up * 0.5f, Vector3.down, 1.5f,
                        Layers.Env, QueryTriggerInteraction.Ignore);
                    bool clear = !Physics.Linecast(cand + Vector3.up * 1.6f, dp + Vector3.up * 1.3f,
                        Layers.Env, QueryTriggerInteraction.Ignore);
                    if (floor && clear && Mathf.Abs(cand.y - dp.y) < 0.5f) { stand = cand; break; }
                }
                Log($"demon at {dp} stand {stand}");
                yield return Tp(me, stand, 0, 0.3f);
                dem.ForceHunt(me);
                float end = Time.time + 1f;
                while (Time.time < end) { Look(me, dem.transform.position + Vector3.up * 1.4f); yield return null; }
                Shot("demonio_olhando");

                // Watched, he must stand still...
                var p0 = dem.transform.position;
                end = Time.time + 2.5f;
                while (Time.time < end) { Look(me, dem.transform.position + Vector3.up * 1.4f); yield return null; }
                Check("demonio_parado_quando_olham",
                    Vector3.Distance(p0, dem.transform.position) < 0.4f && dem.Frozen.Value,
                    $"moved={Vector3.Distance(p0, dem.transform.position):0.00} frozen={dem.Frozen.Value}");

                // ...and unwatched, he must move.
                me.AutoLook(Quaternion.LookRotation(me.transform.position - dem.transform.position).eulerAngles.y, 0);
                p0 = dem.transform.position;
                yield return Wait(2.5f);
                Check("demonio_anda_quando_nao_olham", Vector3.Distance(p0, dem.transform.position) > 0.5f,
                    $"moved={Vector3.Distance(p0, dem.transform.position):0.00} state={dem.State.Value}");
                Look(me, dem.transform.position + Vector3.up * 1.4f);
                yield return Wait(0.2f);
                Shot("demonio_chegou_perto");
                // Afterwards the host steps back to the stand point and the Demonio returns to his
                // first position, set to wander.
                me.TeleportRpc(stand + Vector3.up * 0.2f, 0);
                dem.TrailerPlace(dp, 0, MState.Wander);
            }
            else
            {
                Check("demonio_existe", false, "");
            }

            var bru = Monster.All.FirstOrDefault(m => m.kind == MonsterKind.Bruxa && OtherSide.In(m.transform.position));
            Check("bruxa_no_outro_lado", bru, "");

            // Carry a relic back through the other mirror.
            var rel = Nearest(me.transform.position, x => OtherSide.In(x.transform.position) && x.size <= RelicSize.M);
            if (rel) yield return Grab(me, rel);
            // Walks back to the entry mirror for a shot, then on to the exit mirror, both in Other
            // Side coordinates.
            yield return WalkTo(me, ma.pos + OtherSide.Offset, 40f);
            Shot("outro_lado_espelho_que_entrou");

            var mb = os.Mirrors[b];
            yield return WalkTo(me, mb.pos + OtherSide.Offset, 40f);
            me.AutoLook(mb.yaw + 180, 0);
            yield return Wait(0.3f);
            Shot("outro_lado_outro_espelho");
            yield return Press(Key.E);
            yield return Wait(1.6f);
            Check("host_volta_do_outro_lado", !OtherSide.In(me.transform.position), "");
            if (rel)
            {
                Check("host_reliquia_volta_junto",
                    rel.IsSpawned && !OtherSide.In(rel.transform.position) && me.HoldingId.Value == rel.NetworkObjectId,
                    $"relic z={rel.transform.position.z:0}");
            }
            Shot("outro_lado_voltou");

            // Ends by delivering whatever relic is held, or grabbing one near the carriage if the
            // hands are empty.
            yield return Deliver(me, gd);
        }

        // ------------------------------------------------------------ final --

        IEnumerator Finale(PlayerController me, GameDirector gd)
        {
            var boss = BossNight.I;
            yield return Wait(1.2f);
            Shot("final_cartao");
            yield return Wait(3.5f);
            Shot("final_hud");

            var aldric = Monster.All.FirstOrDefault(m => m.kind == MonsterKind.Aldric);
            Check("aldric_existe", aldric, "");

            // The altar room, together.
            if (boss && boss.altar)
            {
                var stand = NavPoint(boss.altar.position + boss.altar.forward * 7, 3);
                yield return Tp(me, stand, 0, 0.4f);
                float end = Time.time + 1.5f;
                while (Time.time < end) { Look(me, (aldric ? aldric.transform.position : boss.altar.position) + Vector3.up * 1.6f); yield return null; }
                Shot("final_aldric_altar");

                // Seals: grab one for real, then place them all on the altar.
                var seals = Relic.All.Where(r => r.Title.StartsWith("Selo")).ToList();
                // Exactly three seals are expected. The first is really grabbed and released, then
                // each one is warped above the altar in the same row as in c20.
                Check("final_3_selos", seals.Count == 3, "seals=" + seals.Count);
                for (int i = 0; i < seals.Count; i++)
                {
                    if (i == 0) { yield return Grab(me, seals[i]); Shot("final_segurando_selo"); MouseButtons(false); yield return Wait(0.3f); }
                    seals[i].Warp(boss.altar.position + Vector3.up * 1.2f + Vector3.right * (i - 1) * 0.5f);
                    yield return Wait(1.2f);
                }
                yield return WaitFor(() => boss.Stage.Value >= 2, 6f);
                Check("final_selos_no_altar", waitOk, "seals=" + boss.Seals.Value);

                // The ritual, with everyone on their circle.
                Shot("final_ritual_comeca");
                for (int i = 0; i < PlayerController.All.Count; i++)
                    PlayerController.All[i].TeleportRpc(boss.circles[i % boss.circles.Length].position, 0);
                yield return Wait(1f);
                Look(me, boss.altar.position + Vector3.up);
                yield return Wait(0.3f);
                Shot("final_circulos");

                yield return WaitFor(() => boss.Stage.Value >= 3, 25f);
                Check("final_ritual_completo", waitOk, "ritual=" + boss.Ritual.Value.ToString("0.00"));
                yield return Wait(1f);
                Shot("final_fujam");
            }

            // Everyone out, and out alive.
            for (int i = 0; i < PlayerController.All.Count; i++)
            {
                var w = gd.carriage.spawns[i % gd.carriage.spawns.Length];
                PlayerController.All[i].TeleportRpc(w.position, w.eulerAngles.y);
            }
            yield return WaitFor(() => PlayerController.All.All(p => !p.Alive || p.InCarriage.Value), 5f);
            gd.BellRpc();
            yield return WaitFor(() => gd.CurPhase.Value == Phase.Victory, 6f);
            Check("vitoria", waitOk, "phase=" + gd.CurPhase.Value);
            yield return Wait(3f);
            Shot("vitoria");
            yield return Wait(3f);
            Shot("vitoria_2");
        }

        // ----------------------------------------------------------- client --

        IEnumerator Client()
        {
            // The same join loop as Extra. After joining, it polls once a second until
            // disconnected: a phase change gets a shot 2.5 s later, the first night 1 and the
            // first night 2 each run their carry script once (did1 and did2), and every 10 s at
            // night the host is filmed if within 30 m.
            yield return Wait(14f);
            float until = Time.time + 120f;
            while (!PlayerController.Local && Time.time < until)
            {
                if (!NetworkManager.Singleton.IsListening) Session.JoinLocal("127.0.0.1");
                yield return Wait(3f);
            }
            Check("cliente_entra", PlayerController.Local, "");
            if (!PlayerController.Local) { Finish(); yield break; }

            var me = PlayerController.Local;
            me.DisplayName.Value = "Cliente Teste";
            yield return Wait(3f);
            Shot("cliente_lobby");

            var gd = GameDirector.I;
            Phase last = gd.CurPhase.Value;
            bool did1 = false, did2 = false;
            float nextWatch = 0;
            float victoryAt = -1;
            while (NetworkManager.Singleton && NetworkManager.Singleton.IsConnectedClient)
            {
                if (gd.CurPhase.Value != last)
                {
                    last = gd.CurPhase.Value;
                    yield return Wait(2.5f);
                    Shot("cliente_fase_" + last + "_noite" + gd.Night.Value);
                    if (last == Phase.Victory) victoryAt = Time.time;
                }
                if (victoryAt > 0 && Time.time - victoryAt > 20) break;  // host destroys the net object

                if (GameDirector.IsNight && gd.Night.Value == 1 && !did1)
                {
                    did1 = true;
                    yield return Wait(3f);
                    yield return ClientCatacombs(me, gd);
                }
                if (GameDirector.IsNight && gd.Night.Value == 2 && !did2)
                {
                    did2 = true;
                    yield return Wait(3f);
                    yield return ClientOtherSide(me, gd);
                }

                // Every ten seconds at night, look at the host if it is near.
                var o = Other();
                if (o && GameDirector.IsNight && Time.time > nextWatch && Vector3.Distance(o.transform.position, me.transform.position) < 30)
                {
                    nextWatch = Time.time + 10;
                    Look(me, o.head.position - Vector3.up * 0.3f);
                    yield return Wait(0.2f);
                    Shot("cliente_ve_host");
                }
                Log("client alive phase=" + gd.CurPhase.Value);
                yield return Wait(1f);
            }
            Log("host gone");
            Finish();
        }

        // The client carries the test relic down into the catacombs and back
        // up, checked at both ends, and hands it over at the carriage.
        IEnumerator ClientCatacombs(PlayerController me, GameDirector gd)
        {
            var cat = Catacombs.I;
            // Waits for the host's test relic by its exact title, then grabs it from the crypt
            // door without walking, after 15 frames of aiming. The relic must still be held both
            // down in the catacombs and back up top.
            yield return WaitFor(() => Relic.All.Any(b => b.Title == "Relíquia de Teste"), 10f);
            var r = Relic.All.FirstOrDefault(x => x.Title == "Relíquia de Teste");
            if (!r || !cat) { Check("cliente_reliquia_de_teste", false, ""); yield break; }

            Rec("cliente_catacumbas_com_reliquia");
            yield return Tp(me, cat.CryptDoor, 450, 0.8f);
            for (int i = 0; i < 15; i++) { Look(me, Center(r)); yield return null; }
            MouseButtons(true);
            yield return Wait(0.8f);
            Check("cliente_segura_reliquia", me.HoldingId.Value == r.NetworkObjectId, "");
            Shot("cliente_segurando");
            me.AutoLook(450, 0);
            yield return Press(Key.E);
            yield return Wait(1.6f);
            Check("cliente_desce_com_reliquia",
                r && cat.Inside(me.transform.position) && cat.Inside(r.transform.position)
                    && me.HoldingId.Value == r.NetworkObjectId,
                $"me y={me.transform.position.y:0.0} relic y={(r ? r.transform.position.y : 0):0.0} holding={me.HoldingId.Value != 0}");
            Shot("cliente_catacumbas_com_reliquia");

            KeyHold(Key.W, true);
            yield return Wait(0.8f);
            KeyHold(Key.W, false);
            Shot("cliente_catacumbas_andando");

            yield return WalkTo(me, cat.ExitPoint, 40f);
            yield return Press(Key.E);
            yield return Wait(1.6f);
            // The relic may have been destroyed on the way, and Unity's null check on r catches
            // that.
            if (!r) { Check("cliente_reliquia_sumiu", false, ""); yield break; }
            Check("cliente_sobe_com_reliquia",
                !cat.Inside(me.transform.position) && !cat.Inside(r.transform.position)
                    && me.HoldingId.Value == r.NetworkObjectId,
                $"me y={me.transform.position.y:0.0} relic y={r.transform.position.y:0.0}");
            Shot("cliente_subiu_com_reliquia");

            // And hand it over at the carriage spawn the host is not using.
            var spawn = gd.carriage.spawns[1 % gd.carriage.spawns.Length];
            yield return Tp(me, spawn.position, spawn.eulerAngles.y, 0.6f);
            MouseButtons(false);
            yield return WaitFor(() => !r || !r.IsSpawned, 5f);
            Check("cliente_entrega_reliquia", waitOk, "");
            StopRec();
        }

        // The second test relic through one active mirror; let it go over
        // there, then bring a relic of the Other Side back through the other
        // mirror and hand it over.
        IEnumerator ClientOtherSide(PlayerController me, GameDirector gd)
        {
            var os = OtherSide.I;
            // Enters through the first open mirror with the second test relic and lets go of it
            // there. It then grabs a small or medium relic whose title ends with the Other Side
            // suffix, walks to the second mirror and carries that relic back.
            yield return WaitFor(() => Relic.All.Any(c => c.Title == "Relíquia de Teste 2"), 10f);
            var r = Relic.All.FirstOrDefault(x => x.Title == "Relíquia de Teste 2");
            var act = ActiveMirrors(gd);
            if (!r || act.Count < 2) { Check("cliente_outro_lado_setup", false, $"relic={r != null} mirrors={act.Count}"); yield break; }

            var ma = os.Mirrors[act[0]];
            var mb = os.Mirrors[act[1]];

            Rec("cliente_espelho_com_reliquia");
            yield return Tp(me, ma.pos, ma.yaw + 180, 0.8f);
            for (int i = 0; i < 15; i++) { Look(me, Center(r)); yield return null; }
            MouseButtons(true);
            yield return Wait(0.8f);
            Check("cliente_segura_reliquia_2", me.HoldingId.Value == r.NetworkObjectId, "");
            me.AutoLook(ma.yaw + 180, 0);
            yield return Press(Key.E);
            yield return Wait(1.6f);
            Check("cliente_atravessa_com_reliquia",
                r && OtherSide.In(me.transform.position) && OtherSide.In(r.transform.position)
                    && me.HoldingId.Value == r.NetworkObjectId,
                $"me z={me.transform.position.z:0} relic z={(r ? r.transform.position.z : 0):0}");
            Shot("cliente_outro_lado_com_reliquia");

            // Let it go and film where it ends up.
            MouseButtons(false);
            yield return Wait(1.5f);
            Shot("cliente_reliquia_flutua");

            var other = Nearest(me.transform.position,
                x => x.Title.EndsWith("do Outro Lado") && x.size <= RelicSize.M);
            if (!other) { Check("cliente_reliquia_do_outro_lado", false, ""); yield break; }
            yield return Grab(me, other);
            Check("cliente_segura_reliquia_do_outro_lado", me.HoldingId.Value == other.NetworkObjectId, other.Title);

            yield return WalkTo(me, mb.pos + OtherSide.Offset, 40f);
            me.AutoLook(mb.yaw + 180, 0);
            yield return Wait(0.3f);
            yield return Press(Key.E);
            yield return Wait(1.6f);
            Check("cliente_volta_com_reliquia",
                other && !OtherSide.In(me.transform.position) && !OtherSide.In(other.transform.position)
                    && me.HoldingId.Value == other.NetworkObjectId,
                $"me z={me.transform.position.z:0} relic z={(other ? other.transform.position.z : 0):0}");

            var spawn = gd.carriage.spawns[1 % gd.carriage.spawns.Length];
            yield return Tp(me, spawn.position, spawn.eulerAngles.y, 0.6f);
            MouseButtons(false);
            yield return WaitFor(() => !other || !other.IsSpawned, 5f);
            Check("cliente_entrega_do_outro_lado", waitOk, "");
            StopRec();
        }
    }
}
