/*
 * Runs a scripted, self-recording gameplay sequence when the process is started with a -trailer
 * argument. Init creates a persistent object, and Start resets a few settings, recreates the
 * output folder, locks the capture frame rate and then starts two coroutines that run side by
 * side. Record saves every rendered frame to disk, while Script hosts a local session, takes over
 * the local player and the main camera, and stages one shot after another. Scout ranks candidate
 * standing spots once, and each shot then takes one through TakeSpot. Cue lines are stamped
 * against the shared VT clock and written out with a frame count just before the application
 * quits.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaRia
{
    /// <summary>
    /// `-trailer` => dry run do trailer: sobe Host + mansão, assume o Caio em primeira pessoa,
    /// caminha de verdade pelo mapa e filma. Salva um .jpg por frame + cues.txt na pasta
    /// persistentDataPath/trailer.
    /// </summary>
    public class Trailer : MonoBehaviour
    {
        /// <summary>
        /// Raised in Start and never cleared in this class, so it stays true for the rest of the
        /// process once a trailer run begins.
        /// </summary>
        public static bool Active;

        /// <summary>
        /// Runs after the first scene loads and returns at once without the -trailer argument, so
        /// normal runs create nothing; DontDestroyOnLoad keeps the recorder and its coroutines
        /// alive if the scene changes later.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Init()
        {
            if (!System.Environment.GetCommandLineArgs().Contains("-trailer")) return;
            var go = new GameObject("Trailer"); DontDestroyOnLoad(go); go.AddComponent<Trailer>();
        }

        /// <summary>
        /// Output root: frames go into its frames subfolder, while cues.txt and done.txt go into
        /// the root itself.
        /// </summary>
        string dir;
        /// <summary>
        /// Index of the next captured image, bumped once per saved frame; its final value is
        /// written to done.txt as the frame count.
        /// </summary>
        int frame;
        /// <summary>
        /// Time.time taken at the end of Start; VT measures from this point.
        /// </summary>
        float t0;
        Image black;
        TextMeshProUGUI title, sub, caption;
        /// <summary>
        /// Time.time after which Update begins fading the caption out.
        /// </summary>
        float captionUntil;
        /// <summary>
        /// Full-screen end card that is built hidden and shown only in the closing shot of Script.
        /// </summary>
        RectTransform endCard;
        /// <summary>
        /// One line per Cue call, kept in call order.
        /// </summary>
        readonly List<string> cues = new List<string>();

        // ---- gameplay camera state ----
        PlayerController me;
        /// <summary>
        /// Main camera, which Script moves between the player's head and free-standing positions.
        /// </summary>
        Camera cam;
        /// <summary>
        /// Base head pitch in degrees; Walk adds its sway on top of this value instead of replacing
        /// it.
        /// </summary>
        float pitch;
        /// <summary>
        /// A scouted standing point: pos is the marker position, dir the flat direction with the
        /// longest clear view, len that distance, and lights the number of point lights near the
        /// middle of the view.
        /// </summary>
        struct Spot { public Vector3 pos, dir; public float len; public int lights; }
        /// <summary>
        /// Sorted best first by Scout and shrunk by every TakeSpot call.
        /// </summary>
        List<Spot> spots;

        /// <summary>
        /// Hashed animator parameter names, set on the cousin figures so their animators play a
        /// walk while their movement components are disabled.
        /// </summary>
        static readonly int MoveSpeed = Animator.StringToHash("MoveSpeed");
        static readonly int Gait = Animator.StringToHash("CurrentGait");
        static readonly int Strafing = Animator.StringToHash("IsStrafing");
        static readonly int StrafeZ = Animator.StringToHash("StrafeDirectionZ");
        static readonly int FwdStrafe = Animator.StringToHash("ForwardStrafe");
        static readonly int InputHeld = Animator.StringToHash("MovementInputHeld");
        static readonly int Stopped = Animator.StringToHash("IsStopped");
        static readonly int Walking = Animator.StringToHash("IsWalking");
        static readonly int Grounded = Animator.StringToHash("IsGrounded");

        /// <summary>
        /// Order matters here: the frames folder must exist before Record writes, and t0 is taken
        /// after the overlay is built so the cue clock starts together with both coroutines.
        /// </summary>
        void Start()
        {
            Active = true;
            // Fixes the player name and brightness and empties the channel setting, so the
            // conditions are the same on every run.
            Settings.PlayerName = "Caio"; Settings.TwitchChannel = ""; Settings.Brightness = 0.55f;
            dir = System.IO.Path.Combine(Application.persistentDataPath, "trailer");
            // Deletes the previous run's output recursively so that no frames from an earlier,
            // longer run are left mixed in.
            if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(dir, "frames"));
            // With captureFramerate set, game time advances by exactly 1/30 s per rendered frame
            // no matter how long capturing takes, so Time.deltaTime is always 1/30 and the saved
            // frames play back at real speed at 30 fps.
            Time.captureFramerate = 30;
            BuildOverlay();
            t0 = Time.time;
            StartCoroutine(Record());
            StartCoroutine(Script());
        }

        /// <summary>
        /// Script time in seconds; since game time is locked to 30 fps, a VT of 2.0 lines up with
        /// roughly frame f00060.
        /// </summary>
        float VT => Time.time - t0;
        /// <summary>
        /// Uses the invariant culture so the decimal separator stays a dot; a badalada cue at VT
        /// 12.3456 gives "12.346 badalada 1.00".
        /// </summary>
        void Cue(string id, float vol = 1) { cues.Add(System.FormattableString.Invariant($"{VT:0.000} {id} {vol:0.00}")); }

        /// <summary>
        /// Waits for end of frame so the capture includes the overlay canvas, then saves the screen
        /// as a JPEG at quality 92 and destroys the texture so that one texture is not left behind
        /// per frame.
        /// </summary>
        IEnumerator Record()
        {
            var wait = new WaitForEndOfFrame();
            while (true)
            {
                yield return wait;
                var tex = ScreenCapture.CaptureScreenshotAsTexture();
                // The five-digit zero padding (f00000.jpg, f00001.jpg, and so on) keeps the files
                // sorting in frame order.
                System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, "frames", $"f{frame++:00000}.jpg"),
                    tex.EncodeToJPG(92));
                Destroy(tex);
            }
        }

        void BuildOverlay()
        {
            // Parented to this object so the overlay lives as long as the recorder; the children
            // are created in drawing order, so the black fader sits under the text and the end
            // card ends up on top.
            Transform root = UIKit.Canvas("TrailerOverlay", 200).transform;
            root.SetParent(transform, false);
            var c = new Vector2(.5f, .5f);
            black = UIKit.Stretch(root, "Black").gameObject.AddComponent<Image>();
            // Starts fully transparent and ignores raycasts; FadeBlack only ever changes its
            // alpha.
            black.sprite = UIKit.White; black.color = new Color(0, 0, 0, 0); black.raycastTarget = false;
            title = UIKit.Text(root, "Title", "", UIKit.Fell, 76, UIKit.Parchment, c, new Vector2(0, 40), new Vector2(1600, 200), TextAlignmentOptions.Center);
            sub = UIKit.Text(root, "Sub", "", UIKit.Garamond, 44, UIKit.A(UIKit.Parchment, .8f), c, new Vector2(0, -80), new Vector2(1500, 120), TextAlignmentOptions.Center);
            sub.fontStyle = FontStyles.Italic;
            caption = UIKit.Text(root, "Caption", "", UIKit.Garamond, 46, UIKit.Parchment,
                new Vector2(0, 0), new Vector2(110, 130), new Vector2(1300, 80), TextAlignmentOptions.BottomLeft, new Vector2(0, 0));
            caption.fontStyle = FontStyles.Italic;
            // A dark outline keeps the italic caption readable over bright scenery.
            caption.outlineWidth = .18f; caption.outlineColor = new Color32(13, 10, 11, 220);
            endCard = UIKit.Stretch(root, "End");
            var eb = endCard.gameObject.AddComponent<Image>(); eb.sprite = UIKit.White; eb.color = UIKit.Ink;
            // The logo is optional; if the resource fails to load, the end card is built without
            // it.
            var logo = Resources.Load<Texture2D>("UI/logo");
            if (logo) UIKit.Rect(endCard, "Logo", c, new Vector2(0, 190), new Vector2(620, 455))
                .gameObject.AddComponent<RawImage>().texture = logo;
            UIKit.Text(endCard, "Tag", "<i>Herdaram uma mansão. A mansão herdou vocês.</i>", UIKit.Garamond, 44,
                UIKit.A(UIKit.Parchment, .8f), c, new Vector2(0, -70), new Vector2(1600, 60), TextAlignmentOptions.Center);
            UIKit.Text(endCard, "Date", "AO VIVO  ·  SÁBADO 31/10", UIKit.Mono, 40, UIKit.Rec,
                c, new Vector2(0, -160), new Vector2(1600, 60), TextAlignmentOptions.Center).characterSpacing = 12;
            // Pílula da Lantarel Labs
            var labsLogo = Resources.Load<Texture2D>("UI/lantarellabs");
            var pill = UIKit.Img(endCard, "Pill", UIKit.Hex("FBFBFA"), new Vector2(.5f, 0), new Vector2(0, 70), new Vector2(520, 180), new Vector2(.5f, 0));
            // The height follows the texture's aspect ratio at a width of 480, so a 960 by 480
            // image is drawn at 480 by 240.
            if (labsLogo) UIKit.Rect(pill.transform, "Logo", c, Vector2.zero, new Vector2(480, 480f * labsLogo.height / labsLogo.width))
                .gameObject.AddComponent<RawImage>().texture = labsLogo;
            // Kept hidden until the closing shot, where Script adds a CanvasGroup to fade it in.
            endCard.gameObject.SetActive(false);
        }

        void Update()
        {
            // After the caption's time runs out, its alpha drops by 3 per second, so a fully shown
            // caption disappears in about a third of a second.
            if (caption && Time.time > captionUntil)
                caption.alpha = Mathf.MoveTowards(caption.alpha, 0, Time.deltaTime * 3);
        }

        void Caption(string text, float seconds)
        {
            // Each call replaces the current text and restarts the timer, so captions never stack.
            caption.text = text; caption.alpha = 1; captionUntil = Time.time + seconds;
        }

        IEnumerator FadeBlack(float to, float seconds)
        {
            // Starts from the current alpha so a fade can pick up from any level; the assignment
            // after the loop only matters when seconds is zero or less and the loop never runs.
            float from = black.color.a;
            for (float t = 0; t < seconds;)
            {
                t += Time.deltaTime;
                black.color = new Color(0, 0, 0, Mathf.Lerp(from, to, t / seconds));
                yield return null;
            }
            black.color = new Color(0, 0, 0, to);
        }

        IEnumerator TitleLines(string a, string b, float hold)
        {
            // Fades both lines in over 0.6 s, holds them, fades them out over 0.6 s and then
            // clears the text; with a hold of 2.2 the whole block takes about 3.4 s.
            title.text = a; sub.text = b;
            for (float t = 0; t < .6f; t += Time.deltaTime) { title.alpha = sub.alpha = t / .6f; yield return null; }
            title.alpha = sub.alpha = 1f;
            yield return new WaitForSeconds(hold);
            for (float t = 0; t < .6f; t += Time.deltaTime) { title.alpha = sub.alpha = 1 - t / .6f; yield return null; }
            title.text = sub.text = "";
        }

        // ================================================================ GAMEPLAY
        static void ShowHud(bool on)
        {
            // só o primeiro painel do Hud
            if (Hud.Instance) Hud.Instance.transform.GetChild(0).gameObject.SetActive(on);
        }

        void FirstPerson()
        {
            // With zero local offset on the head, the pitch from SetPitch and the sway from Walk
            // move the view directly.
            cam.transform.SetParent(me.head, false); cam.transform.localPosition = Vector3.zero; cam.transform.localRotation = Quaternion.identity;
        }

        void Detach(Vector3 pos, Vector3 look)
        {
            // Unparents the camera for a fixed shot from pos toward look, so the two points must
            // differ for LookRotation to have a direction.
            cam.transform.SetParent(null);
            cam.transform.position = pos; cam.transform.rotation = Quaternion.LookRotation(look - pos);
        }

        void Place(Vector3 pos, Vector3 dir, float pitchDeg = 4)
        {
            // Flattens dir so the body stays upright, then moves the player there; the
            // CharacterController was disabled in Script before any Place call.
            dir.y = 0; me.transform.SetPositionAndRotation(pos, Quaternion.LookRotation(dir.normalized));
            SetPitch(pitchDeg);
        }

        /// <summary>
        /// Writes the pitch to three places: the stored base used by Walk, the head's local
        /// rotation that carries the camera, and the networked Pitch value.
        /// </summary>
        void SetPitch(float p) { pitch = p; me.head.localRotation = Quaternion.Euler(p, 0f, 0f); me.Pitch.Value = p; }

        void Face(Vector3 target)
        {
            // Splits the aim into body yaw and head pitch; for a target 2 above eye level and 2
            // away on the flat, atan2 gives 45 and the pitch becomes -45, which looks up.
            Vector3 to = target - (me.head.position); var flat = new Vector3(to.x, 0, to.z);
            me.transform.rotation = Quaternion.LookRotation(flat);
            SetPitch(-Mathf.Atan2(to.y, flat.magnitude) * Mathf.Rad2Deg);
        }

        IEnumerator Walk(Vector3 dir, float speed, float seconds, float sway = 1f)
        {
            // Moves the transform directly at speed units per second, so at 1.5 for 5.5 s the
            // player covers 8.25; the bob and the slow yaw and pitch sway scale with sway and are
            // added to the stored pitch.
            dir.y = 0; dir.Normalize();
            for (float t = 0; t < seconds; t += Time.deltaTime)
            {
                me.transform.position += dir * speed * Time.deltaTime;
                float bob = Mathf.Sin(t * 7) * 0.025f * sway;
                me.head.localPosition = new Vector3(0, 1.63f + bob, 0);
                me.head.localRotation = Quaternion.Euler(pitch + Mathf.Sin(t * .9f) * 1.5f * sway, Mathf.Sin(t * .6f) * 4 * sway, 0);
                yield return null;
            }
        }

        IEnumerator Dolly(Vector3 a, Vector3 b, Vector3 lookA, Vector3 lookB, float seconds)
        {
            // Unparents the camera first so the head does not carry it, then eases both the
            // position and the look target with the same SmoothStep value.
            cam.transform.SetParent(null);
            for (float t = 0; t < seconds; t += Time.deltaTime)
            {
                float u = Mathf.SmoothStep(0, 1, t / seconds);
                var p = Vector3.Lerp(a, b, u);
                cam.transform.SetPositionAndRotation(p, Quaternion.LookRotation(Vector3.Lerp(lookA, lookB, u) - p));
                yield return null;
            }
        }

        /// <summary> Meus pontos: encostado na parede, de costas pra ela, com chão à frente até uma luminária. </summary>
        void Scout()
        {
            // Keeps only point lights that are not under a Monster, then for every monster and
            // relic marker casts 16 rays at 22.5 degree steps from 1.63 above the marker against
            // Layers.Env.
            var gd = GameDirector.I;
            var lampPositions = Object.FindObjectsByType<Light>(FindObjectsSortMode.None)
                .Where(l => l.type == LightType.Point && !l.GetComponentInParent<Monster>()).Select(l => l.transform.position).ToArray();
            spots = new List<Spot>();
            foreach (var sp in gd.monsterSpots.Concat(gd.relicSpots))
            {
                Vector3 origin = sp.position + Vector3.up * 1.63f;
                Vector3 best = Vector3.forward; float bestLen = 0;
                for (int i = 0; i < 16; i++)
                {
                    var d = Quaternion.Euler(0, i * 22.5f, 0) * Vector3.forward;
                    // A ray that hits nothing counts as the full 30.
                    float dist = Physics.Raycast(origin, d, out var hit, 30, Layers.Env, QueryTriggerInteraction.Ignore) ? hit.distance : 30;
                    if (dist > bestLen) { bestLen = dist; best = d; }
                }
                // Keeps views from 9 up to just under 30; when the best direction hits nothing
                // within 30, the marker is dropped.
                if (bestLen < 9 || bestLen >= 30) continue;
                var mid = origin + best * bestLen * .5f;
                // Counts lamps within 8 of the middle of the view, comparing squared distances
                // against 64.
                int lit = lampPositions.Count(l => (l - mid).sqrMagnitude < 8 * 8);
                spots.Add(new Spot { pos = sp.position, dir = best, len = bestLen, lights = lit });
            }
            // The score is 2 per lamp plus 0.3 per unit of view, capped at 20 units; 2 lamps with
            // a 25-unit view score 4 + 6 = 10, which beats 3 lamps with a 9-unit view at 6 + 2.7 =
            // 8.7.
            spots = spots.OrderByDescending(s => s.lights * 2 + Mathf.Min(s.len, 20) * .3f).ToList();
        }

        Spot TakeSpot(float minLen = 9)
        {
            // Spot is a struct, so when no spot meets minLen FirstOrDefault returns one with a len
            // of zero, and the top-ranked spot is used instead.
            var s = spots.FirstOrDefault(x => x.len >= minLen);
            if (s.len == 0) s = spots[0];
            // Removes every spot within 15 of the choice, including the choice itself, so each
            // later shot moves to another part of the map.
            spots.RemoveAll(x => (x.pos - s.pos).sqrMagnitude < 15 * 15); // não repete o mesmo canto
            return s;
        }

        Monster GetMonster(MonsterKind kind)
        {
            // Reuses an existing monster of the requested kind and only asks GameDirector to spawn
            // one when there is none.
            var m = Monster.All.FirstOrDefault(x => x.kind == kind);
            return m ? m : GameDirector.I.SpawnMonster((byte)kind, 0);
        }

        void HideOtherMonsters(Monster keep)
        {
            var gd = GameDirector.I;
            // Parks every monster other than keep at the first monster marker in Retreat; passing
            // null parks all of them.
            foreach (var m in Monster.All) if (m != keep) m.TrailerPlace(gd.monsterSpots[0].position, 0, MState.Retreat);
        }

        GameObject Cousin(int skin, string name, Vector3 pos, Vector3 dir)
        {
            var go = Object.Instantiate(GameDirector.I.playerPrefab, pos, Quaternion.LookRotation(dir));
            go.GetComponent<PlayerController>().enabled = false;
            go.GetComponent<PlayerAvatar>().enabled = false;
            go.GetComponent<CharacterController>().enabled = false;
            var skins = go.GetComponent<PlayerAvatar>().skinsRoot;
            // skin is a child index of skinsRoot; only that child stays active, and its animator
            // is set to a walking gait.
            for (int i = 0; i < skins.childCount; i++) skins.GetChild(i).gameObject.SetActive(i == skin);
            var anim = skins.GetChild(skin).GetComponentInChildren<Animator>();
            anim.SetFloat(MoveSpeed, 1.4f); anim.SetInteger(Gait, 1); anim.SetFloat(Strafing, 1);
            anim.SetFloat(StrafeZ, 1); anim.SetFloat(FwdStrafe, 1); anim.SetBool(InputHeld, true);
            anim.SetBool(Stopped, false); anim.SetBool(Walking, true); anim.SetBool(Grounded, true);
            go.GetComponent<PlayerController>().flashlight.enabled = true;
            // A floating text tag sits 2.15 above the figure's root and shows the given name.
            var tag = new GameObject("Tag").AddComponent<TextMeshPro>();
            tag.transform.SetParent(go.transform, false); tag.transform.localPosition = Vector3.up * 2.15f;
            tag.font = UIKit.Garamond; tag.fontSize = 2.2f; tag.alignment = TextAlignmentOptions.Center;
            tag.text = name; tag.color = UIKit.A(UIKit.Parchment, .85f); tag.rectTransform.sizeDelta = new Vector2(4, .6f);
            return go;
        }

        IEnumerator Script()
        {
            // Each block waits on its coroutine with yield return so the steps run in sequence;
            // StartCoroutine is used only where a fade should overlap the step that follows.
            yield return new WaitForSeconds(4.4f); // capa do menu respira
            yield return FadeBlack(1, .5f);
            yield return TitleLines("31 de outubro.", "Cinco primos herdaram uma mansão numa ilha.", 2.2f);
            Session.HostLocal();
            // Waits until both the director and the local player exist, because everything after
            // this uses them.
            yield return new WaitUntil(() => GameDirector.I && PlayerController.Local);
            me = PlayerController.Local; PlayerController.ExternalControl = true;
            me.GetComponent<CharacterController>().enabled = false;
            cam = Camera.main;
            // Scout needs GameDirector's markers and the scene's lights, so it runs only after the
            // session is up.
            Scout();
            ShowHud(false);
            yield return TitleLines("Só tem um jeito de ficar com a herança:", "sobreviver às noites e pagar o tabelião.", 2f);

            // ---- plano de abertura: a carruagem do tabelião chega
            var gd = GameDirector.I;
            Vector3 cpos = gd.carriage.transform.position;
            var bell = gd.carriage.transform.Find("Bell").position;
            // The camera starts 16 above and about 24 away from the carriage, then dollies in to
            // an offset of (5, 3.2, 6) over 6 s while its aim drifts up from just below the bell
            // to the bell itself.
            Detach(cpos + new Vector3(16, 16, 18), bell);
            // Started without waiting, so the fade from black overlaps the dolly.
            StartCoroutine(FadeBlack(0, 1.2f));
            Cue("amb_vento", .5f);
            Caption("A carruagem do tabelião chega sozinha. Sem cavalos.", 5);
            yield return Dolly(cpos + new Vector3(16, 16, 18), cpos + new Vector3(5, 3.2f, 6),
                bell + Vector3.down, bell, 6f);

            // ---- o Caio desce e toca
            FirstPerson();
            // Stands the player on the first carriage spawn, facing the bell, before the bell is
            // rung.
            Vector3 footOnCarriage = gd.carriage.spawns[0].position;
            Place(footOnCarriage, bell - footOnCarriage);
            Face(bell);
            ShowHud(true);
            yield return new WaitForSeconds(1.2f);
            gd.BellRpc();
            Cue("badalada", 1f);
            yield return new WaitForSeconds(3.6f);

            // ---- patrulha: chão iluminado até os móveis
            HideOtherMonsters(null);
            // Asks for at least 12 of clear view, more than the 8.25 that the 5.5 s walk at 1.5
            // covers.
            var p1 = TakeSpot(12f);
            Place(p1.pos, p1.dir, 6);
            Cue("amb_casa", .6f);
            Caption("Juntem as relíquias da família antes das 6h.", 5);
            yield return Walk(p1.dir, 1.5f, 5.5f);

            // ---- relíquia
            var p2 = TakeSpot(9f);
            // A pitch of 28 looks down at the relic, which is spawned 1.6 ahead and 0.1 above the
            // spot.
            Place(p2.pos, p2.dir, 28);
            // Falls back to the first relic prefab when no prefab carries that display name.
            var vasePrefab = gd.relicPrefabs.FirstOrDefault(r => r.displayName == "Vaso Chinês") ?? gd.relicPrefabs[0];
            Vector3 rp = p2.pos + p2.dir * 1.6f;
            Relic vase = gd.SpawnRelic(vasePrefab, rp + Vector3.up * .1f, Quaternion.identity);
            yield return new WaitForSeconds(.6f);
            vase.SetHover(true);
            Hud.Prompt = $"[Segurar clique] {vase.Title}  <color=#e3c06a>{vase.Value.Value}</color>";
            Caption("Cada relíquia vale dinheiro. Inteira.", 5);
            yield return new WaitForSeconds(1.6f);
            vase.SetHover(false);
            vase.AddHolder(me, Vector3.zero);
            // Stores the relic's network id on the player as the held object, right after the
            // relic records the player as a holder.
            me.HoldingId.Value = vase.NetworkObjectId;
            // Over 2.2 s the pitch eases from 28 back to 4 during the first second, and the hand
            // target is refreshed every frame 1.5 ahead of the head and 0.25 below it.
            for (float t = 0; t < 2.2f; t += Time.deltaTime)
            {
                SetPitch(Mathf.Lerp(28, 4, Mathf.Min(t, 1)));
                me.HandTarget = me.head.position + me.head.forward * 1.5f - Vector3.up * .25f;
                Hud.Prompt = $"{vase.Title}  <color=#e3c06a>{vase.Value.Value}</color>   1/1 mãos   [Botão direito] jogar";
                yield return null;
            }
            {
                // Tries 8 directions at 45 degree steps from the walking direction and picks the
                // nearest wall between 1.8 and 6 away; if none is hit, p2.dir is kept, and the
                // body turns that way over 0.6 s before the drop.
                Vector3 pick = p2.dir; float best = 99;
                for (int i = 0; i < 8; i++)
                {
                    var d = Quaternion.Euler(0, i * 45, 0) * p2.dir;
                    if (Physics.Raycast(me.head.position, d, out var r, 6, Layers.Env) && r.distance > 1.8f
                        && r.distance < best) { best = r.distance; pick = d; }
                }
                var fromRot = me.transform.rotation; var toRot = Quaternion.LookRotation(new Vector3(pick.x, 0, pick.z));
                for (float t = 0; t < .6f; t += Time.deltaTime)
                {
                    me.transform.rotation = Quaternion.Slerp(fromRot, toRot, t / .6f);
                    me.HandTarget = me.head.position + me.head.forward * 1.5f - Vector3.up * .25f;
                    yield return null;
                }
            }
            Hud.Prompt = "";
            me.DropServer(true); // quebra: é pra mostrar a consequência
            Caption("Tudo que quebra, desconta.", 3);
            yield return new WaitForSeconds(.25f);
            Cue("reliquia_quebra");
            yield return new WaitForSeconds(2.4f);

            // ---- primos ao redor
            var cousinSpot = TakeSpot(12f);
            ShowHud(false);
            // Moves the player to the second carriage spawn so its own model stays out of the
            // cousin shot.
            me.transform.position = gd.carriage.spawns[1].position; // esconde o Caio atrás da carruagem
            // The camera stands up to 11 along the view, kept one short of the wall, at a height
            // of 1.5, and looks back at the group.
            Vector3 camPos = cousinSpot.pos + cousinSpot.dir * Mathf.Min(11f, cousinSpot.len - 1) + Vector3.up * 1.5f;
            Detach(camPos, cousinSpot.pos + Vector3.up * 1.3f);
            // right lies on the ground, perpendicular to the view; the four figures are staggered
            // to either side of it and from 0 to 3.8 back.
            Vector3 right = Vector3.Cross(Vector3.up, cousinSpot.dir).normalized;
            var cousins = new[] {
                Cousin(1, "Mavi", cousinSpot.pos + right * .6f, cousinSpot.dir),
                Cousin(0, "Caio", cousinSpot.pos - right * .6f - cousinSpot.dir * 1.2f, cousinSpot.dir),
                Cousin(3, "Beto", cousinSpot.pos + right * .4f - cousinSpot.dir * 2.6f, cousinSpot.dir),
                Cousin(4, "Tio Wilson", cousinSpot.pos - right * .5f - cousinSpot.dir * 3.8f, cousinSpot.dir),
            };
            Caption("Até 4 primos. Voz por proximidade: grite e todo mundo ouve.", 5);
            // Every frame the tags copy the camera's rotation so the names face the viewer, the
            // figures advance at 1.4 per second with head swings offset by index, and the camera
            // eases toward the second figure.
            for (float t = 0; t < 5.5f; t += Time.deltaTime)
            {
                foreach (var c in cousins) { var tag = c.transform.Find("Tag"); if (tag) tag.rotation = cam.transform.rotation; }
                for (int i = 0; i < cousins.Length; i++)
                {
                    cousins[i].transform.position += cousinSpot.dir * 1.4f * Time.deltaTime;
                    cousins[i].GetComponent<PlayerController>().head.localRotation =
                        Quaternion.Euler(6 + Mathf.Sin(t * 1.3f + i) * 6, Mathf.Sin(t * .8f + i * 2) * 25, 0);
                }
                cam.transform.rotation = Quaternion.Slerp(cam.transform.rotation,
                    Quaternion.LookRotation(cousins[1].transform.position + Vector3.up * 1.4f - camPos), Time.deltaTime * 2f);
                yield return null;
            }
            // The figures exist only for this shot.
            foreach (var c in cousins) Destroy(c);

            // ---- Dama de Branco: entra por fora da lanterna e morre de medo dela
            var p3 = TakeSpot(12f);
            FirstPerson(); ShowHud(true);
            Place(p3.pos, p3.dir, 2);
            // The flashlight is switched off first so that the approach happens in the dark.
            me.FlashlightOn.Value = false;
            var dama = GetMonster(MonsterKind.Dama);
            HideOtherMonsters(dama);
            // She starts up to 10 ahead, kept 1.5 short of the wall, turned back along the view,
            // and walks to the player's spot.
            Vector3 dp = p3.pos + p3.dir * Mathf.Min(10f, p3.len - 1.5f);
            dama.TrailerPlace(dp, Quaternion.LookRotation(-p3.dir).eulerAngles.y, MState.Wander);
            dama.TrailerWalkTo(p3.pos);
            Cue("sig_dama", .9f);
            Caption("No escuro, ela chega perto…", 3);
            // Face is called every frame so the view follows her as she moves.
            for (float t = 0; t < 2.6f; t += Time.deltaTime) { Face(dama.transform.position + Vector3.up * 1.2f); yield return null; }
            me.FlashlightOn.Value = true;
            Cue("lanterna_click", .8f); Cue("dama_grito", 1f);
            Caption("…mas a Dama de Branco odeia luz.", 3.5f);
            for (float t = 0; t < 3f; t += Time.deltaTime)
            {
                // Tracking stops once her state is Retreat, so the view is not dragged along as
                // she leaves.
                if (dama.State.Value != MState.Retreat) Face(dama.transform.position + Vector3.up * 1.2f);
                yield return null;
            }

            // ---- Mordomo
            var p4 = TakeSpot(10f);
            ShowHud(false);
            // Third-person again: the player hides at the second carriage spawn while the camera
            // stands low, up to 8 along the view, and the butler walks out up to 6 toward it.
            me.transform.position = gd.carriage.spawns[1].position;
            var butler = GetMonster(MonsterKind.Mordomo);
            HideOtherMonsters(butler);
            butler.TrailerPlace(p4.pos, Quaternion.LookRotation(p4.dir).eulerAngles.y, MState.Wander);
            Vector3 bCam = p4.pos + p4.dir * Mathf.Min(8f, p4.len - 1) + Vector3.up * .9f;
            Detach(bCam, p4.pos + Vector3.up * 1.4f);
            butler.TrailerWalkTo(p4.pos + p4.dir * Mathf.Min(6f, p4.len - 2));
            Cue("sig_mordomo", .9f);
            Caption("O Mordomo patrulha a casa. E fecha as portas atrás de você.", 5);
            for (float t = 0; t < 5f; t += Time.deltaTime)
            {
                cam.transform.rotation = Quaternion.Slerp(cam.transform.rotation,
                    Quaternion.LookRotation(butler.transform.position + Vector3.up * 1.5f - bCam), Time.deltaTime * 3);
                yield return null;
            }

            // ---- Armadura Viva
            var p5 = TakeSpot(9f);
            FirstPerson(); ShowHud(true);
            Place(p5.pos, p5.dir, 3);
            var armor = GetMonster(MonsterKind.Armadura);
            HideOtherMonsters(armor);
            Vector3 ap = p5.pos + p5.dir * Mathf.Min(6.5f, p5.len - 1.5f);
            // Placed Dormant up to 6.5 ahead, facing the player, so that only the noise below sets
            // it off.
            armor.TrailerPlace(ap, Quaternion.LookRotation(-p5.dir).eulerAngles.y, MState.Dormant);
            Caption("A Armadura Viva dorme. Até alguém falar alto.", 3);
            for (float t = 0; t < 2.2f; t += Time.deltaTime) { Face(ap + Vector3.up * 1.3f); yield return null; }
            // Loudness is raised and a noise is emitted at the head, then Loudness is dropped back
            // 0.4 s later.
            me.Loudness.Value = 0.9f; Noise.Emit(me.head.position, 16, false);
            Cue("sig_armadura", 1f);
            yield return new WaitForSeconds(.4f);
            me.Loudness.Value = .05f;
            float hpBefore = me.Hp.Value;
            // Waits up to 4 s for Hp to change from its current value, so the shot moves on right
            // after the hit or at the timeout.
            for (float t = 0; t < 4f && me.Hp.Value == hpBefore; t += Time.deltaTime) { Face(armor.transform.position + Vector3.up * 1.3f); yield return null; }
            Cue("golpe", 1f);
            Caption("Ela bate forte.", 2);
            yield return new WaitForSeconds(1.6f);

            // ---- chat vota apagão
            me.Hp.Value = 3;
            ScreenFX.ClearHurt();
            var p6 = TakeSpot(9f);
            Place(p6.pos, p6.dir, 4);
            HideOtherMonsters(null);
            ChatDirector.I.TrailerVote("apagao", 6f);
            Caption("O chat da live vota. Contra vocês.", 5);
            // Two slow walks at 0.6 with half the sway, 6.2 s and then 2.5 s, cover 5.22 in total.
            yield return Walk(p6.dir, 0.6f, 6.2f, 0.5f);
            Cue("chat_resultado"); Cue("reacao_apagao");
            yield return Walk(p6.dir, 0.6f, 2.5f, 0.5f);

            // ---- reação do chat, morte e fantasma
            Hud.Toast("<color=#9146ff>corujao77</color> mandou um grito para Caio");
            Cue("reacao_grito"); ScreenFX.Glitch(.5f); ScreenFX.Shake(.3f, .5f);
            yield return new WaitForSeconds(2f);
            // The stats are set by hand, with delivered placed 85 above the quota, before Die and
            // TrailerEndNight run.
            me.Stats.noise += 120; me.Stats.chased += 9;
            gd.Delivered.Value = gd.Quota.Value + 85;
            me.Stats.delivered = gd.Delivered.Value;
            me.Die("A Armadura Viva. Falou alto demais.");
            Cue("morte");
            Caption("Morreu? Vira fantasma e assombra os primos.", 3.6f);
            ScreenFX.ClearHurt();
            yield return new WaitForSeconds(.8f);
            // For 3.5 s the player drifts 1.2 forward and 0.5 up per second while the pitch rises
            // from 4 to 25; with 1/30 s steps, only the frame at t = 1.5 falls inside the 0.02
            // window, so the flicker and its cue fire once.
            for (float t = 0; t < 3.5f; t += Time.deltaTime)
            {
                me.transform.position += (me.transform.forward * 1.2f + Vector3.up * .5f) * Time.deltaTime;
                SetPitch(Mathf.Lerp(4, 25, t / 3.5f));
                if (Mathf.Abs(t - 1.5f) < .02f) { GameDirector.I.FlickerRpc(me.transform.position, 10, 2.5f); Cue("fantasma", .9f); }
                yield return null;
            }
            gd.TrailerEndNight();
            Cue("recap");
            yield return new WaitForSeconds(5.5f);

            // ---- letreiro
            yield return FadeBlack(1, .6f);
            endCard.gameObject.SetActive(true);
            var cg = endCard.gameObject.AddComponent<CanvasGroup>();
            Cue("badalada");
            for (float t = 0; t < 1f; t += Time.deltaTime) { cg.alpha = t; yield return null; }
            cg.alpha = 1f;
            yield return new WaitForSeconds(5f);

            // The files are written only here, and the count in done.txt is the number of frames
            // Record had saved up to this point.
            System.IO.File.WriteAllLines(System.IO.Path.Combine(dir, "cues.txt"), cues);
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "done.txt"), frame + " frames");
            Application.Quit();
        }
    }
}
