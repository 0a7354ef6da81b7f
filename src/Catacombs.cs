/*
 * Builds a seeded grid of cells far below the graveyard, dresses it with prefabs from a kit, and
 * moves the local player between a surface crypt and the dungeon's exit stairs. Generate grows a
 * tree of cells from start, adds a few extra links, picks the arrival facing and records dead
 * ends. Build calls Generate, places floors, ceilings, walls, door frames, torches and props using
 * a second RNG derived from the same seed, then bakes a NavMesh over the result. RelicSpots and
 * FarthestCell read the cells Generate left behind. Update switches ambient lighting whenever the
 * main camera is underground, and at night offers an E-key teleport at either end. Door separately
 * swings a hinge toward an open angle.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Unity.AI.Navigation;

namespace LorlaRia
{
    /// <summary>
    /// Uma rede de calabouços gerada por seed, escavada ABAIXO do cemitério.
    /// Começa atrás da porta da cripta (a escada desce para o breu) e termina na
    /// escada que SOBE de volta para o cemitério.
    ///
    /// A mesma seed dá o mesmo calabouço em todos os computadores, sem mandar um byte.
    /// </summary>
    public class Catacombs : MonoBehaviour
    {
        /// <summary>
        /// Singleton created by Ensure and cleared in OnDestroy only when it still points at this
        /// instance.
        /// </summary>
        public static Catacombs I;
        /// <summary>
        /// Side length of one grid cell in world units; Build also places the ceiling this high.
        /// </summary>
        public const float Cell = 5f;
        /// <summary>
        /// World position of the minimum corner of cell (0,0); Inside uses its height to decide
        /// what counts as underground.
        /// </summary>
        public static readonly Vector3 Origin = new Vector3(-20, -70, -40);

        public static readonly Vector3 CryptPos = new Vector3(-19.5f, 1.31f, -39.5f);
        public const float CryptYaw = 270;

        public Vector2Int start;    // a célula colada na escada
        public Vector2Int exitCell; // a célula da escada
        /// <summary>
        /// Cells in creation order: exitCell first, then start, then grown cells.
        /// </summary>
        public readonly List<Vector2Int> cells = new();
        /// <summary>
        /// Keyed through Key so (a,b) and (b,a) share one entry; a missing entry means solid wall.
        /// </summary>
        private readonly Dictionary<(Vector2Int, Vector2Int), Link> links = new();
        public readonly List<Vector2Int> deadEnds = new(); // becos sem saída, que são de onde saem relíquias

        public enum Link : byte { None, Door, Open } // parede inteira, moldura de porta, ou passagem aberta

        /// <summary>
        /// Generation and decoration draw random numbers in this order, so reordering it changes
        /// every dungeon for a given seed.
        /// </summary>
        static readonly Vector2Int[] Dirs = { Vector2Int.up, Vector2Int.right, Vector2Int.down, Vector2Int.left };

        private CatacombKit kit;
        private Transform root;
        private GameObject crypt;
        /// <summary>
        /// Time.time before which another teleport is refused.
        /// </summary>
        private float cd;
        /// <summary>
        /// int.MinValue means nothing built yet; Update refuses teleports until Build sets a real
        /// seed.
        /// </summary>
        private int builtSeed = int.MinValue;

        /// <summary>
        /// True while underground lighting is applied; the fields below hold the surface values to
        /// restore.
        /// </summary>
        private bool underLit;
        private Color sky, eq, gr, fogCol;
        private float fogD;

        /// <summary>
        /// Creates the singleton GameObject if none exists; its Awake then loads the kit.
        /// </summary>
        public static void Ensure()
        {
            if (I) return;
            I = new GameObject("Catacombs").AddComponent<Catacombs>();
        }

        private void Awake()
        {
            // Without a kit, Build returns immediately and no dungeon is ever built.
            kit = Resources.Load<CatacombKit>("CatacombKit");
            if (kit && kit.entrance)
            {
                crypt = Instantiate(kit.entrance, CryptPos, Quaternion.Euler(0, CryptYaw, 0), transform);
                crypt.name = "CatacombEntrance";
            }
        }

        // ---------------------------------------------------------------
        // Geometria
        // ---------------------------------------------------------------

        public Vector3 CellCenter(Vector2Int c) => Origin + new Vector3(c.x * Cell + Cell * 0.5f, 0, c.y * Cell + Cell * 0.5f);

        /// <summary>Onde se põe o jogador ao entrar pela cripta, e para onde ele olha:
        /// para o primeiro corredor aberto da célula, em vez de para a escada.</summary>
        public Vector3 Arrival => CellCenter(start) + Vector3.up * 0.3f;
        /// <summary>
        /// Set by Generate: the direction of the first non-exit link out of start.
        /// </summary>
        public float ArrivalYaw { get; private set; }

        /// <summary>Onde o jogador reaparece ao subir: o degrau à frente da cripta.</summary>
        public Vector3 CryptDoor => CryptPos + Quaternion.Euler(0, CryptYaw, 0) * Vector3.forward * 3.6f;
        /// <summary>
        /// Exit cell centre at floor height; Update measures the player's horizontal distance to
        /// it.
        /// </summary>
        public Vector3 ExitPoint => CellCenter(exitCell);

        /// <summary>
        /// Grid y maps to world z, so up (0,1) gives 0 degrees and right (1,0) gives 90.
        /// </summary>
        static float Yaw(Vector2Int d) => Quaternion.LookRotation(new Vector3(d.x, 0, d.y)).eulerAngles.y;

        /// <summary>
        /// Returns None for any pair never linked, including non-adjacent cells.
        /// </summary>
        public Link LinkOf(Vector2Int a, Vector2Int b)
            => links.TryGetValue(Key(a, b), out var l) ? l : Link.None;

        /// <summary>
        /// Orders the pair by x, then y: (1,0),(0,0) becomes ((0,0),(1,0)).
        /// </summary>
        static (Vector2Int, Vector2Int) Key(Vector2Int a, Vector2Int b)
            => a.x < b.x || (a.x == b.x && a.y < b.y) ? (a, b) : (b, a);

        // ---------------------------------------------------------------
        // Geração (determinística, roda igual em todo mundo)
        // ---------------------------------------------------------------

        public void Generate(int seed, int size)
        {
            var rng = new System.Random(seed);
            // Clears the previous layout so repeated calls start fresh.
            cells.Clear(); links.Clear(); deadEnds.Clear();

            var set = new HashSet<Vector2Int>();
            // The exit sits at row -1, directly below start; growth below requires y >= 0, so
            // nothing else can be grown next to it.
            exitCell = new Vector2Int(0, -1);
            start = Vector2Int.zero;
            set.Add(exitCell); cells.Add(exitCell);
            set.Add(start); cells.Add(start);
            // The exit-start link is always a door frame.
            links[Key(exitCell, start)] = Link.Door;

            // Cells that may still grow; a cell leaves once it has no free neighbour.
            var front = new List<Vector2Int> { start };
            int guard = 0;
            // size counts both exit and start. The bounds allow 81 walkable cells plus the exit,
            // so a larger size stops when front empties; guard caps the loop at 2000 passes.
            while (cells.Count < size && front.Count > 0 && guard++ < 2000)
            {
                // Biased toward recent cells: keeps it branching instead of ballooning.
                int idx = rng.NextDouble() < 0.7 ? front.Count - 1 : rng.Next(front.Count);
                var from = front[idx];
                var opts = new List<Vector2Int>();
                foreach (var d in Dirs)
                {
                    var n = from + d;
                    // Growth stays within x in -4..4 and y in 0..8.
                    if (!set.Contains(n) && Mathf.Abs(n.x) <= 4 && n.y >= 0 && n.y <= 8)
                        opts.Add(n);
                }
                // Exhausted cells are dropped, and this pass still counts against guard.
                if (opts.Count == 0) { front.RemoveAt(idx); continue; }
                var to = opts[rng.Next(opts.Count)];
                set.Add(to); cells.Add(to); front.Add(to);
                // 35% of tree links are open passages; the rest get door frames.
                links[Key(from, to)] = rng.NextDouble() < 0.35 ? Link.Open : Link.Door;
            }

            // Loops: a few extra links so there is never exactly one path around.
            int loops = 0;
            foreach (var c in cells)
                foreach (var d in Dirs)
                {
                    var n = c + d;
                    // Each adjacent pair is checked from both of its cells, so an unlinked pair
                    // can get a second 12% roll. The exit is excluded, keeping it a single door
                    // off start.
                    if (loops < 3 && c != exitCell && n != exitCell && set.Contains(n)
                        && !links.ContainsKey(Key(c, n)) && rng.NextDouble() < 0.12)
                    { links[Key(c, n)] = Link.Door; loops++; }
                }

            // Fallback facing is from exit toward start, (0,1), which gives 0 degrees; the loop
            // overrides it with the first linked direction in Dirs order.
            ArrivalYaw = Yaw(start - exitCell);
            foreach (var d in Dirs)
            {
                if (start + d != exitCell && LinkOf(start, start + d) != Link.None)
                {
                    ArrivalYaw = Yaw(d);
                    break;
                }
            }

            // A dead end has exactly one link; start and exit are never counted.
            foreach (var c in cells)
            {
                if (c == start || c == exitCell) continue;
                int exits = 0;
                foreach (var d in Dirs)
                    if (LinkOf(c, c + d) != Link.None) exits++;
                if (exits == 1) deadEnds.Add(c);
            }
        }

        // ---------------------------------------------------------------
        // Mundo
        // ---------------------------------------------------------------

        public void Build(int seed, int size)
        {
            // builtSeed is set before generating, so a second call with the same seed is a no-op.
            if (!kit || seed == builtSeed) return;
            builtSeed = seed;
            Generate(seed, size);

            if (root)
            {
                // Destroy in play mode, DestroyImmediate in the editor, where Destroy is not
                // allowed.
                if (Application.isPlaying) Destroy(root.gameObject);
                else DestroyImmediate(root.gameObject);
            }
            root = new GameObject("Catacomb_" + seed).transform;
            root.SetParent(transform, false);

            // A separate sequence from Generate's, so decoration draws never shift the layout.
            var rng = new System.Random(seed ^ 0x5A5A);
            int torches = 0;
            foreach (var c in cells)
            {
                // g is the cell's minimum corner; floor and ceiling go at g plus one Cell in x,
                // the ceiling also one Cell up.
                var g = Origin + new Vector3(c.x * Cell, 0, c.y * Cell);
                Put(kit.floors[rng.Next(kit.floors.Length)], g + new Vector3(Cell, 0, 0), 0);
                Put(kit.ceiling, g + new Vector3(Cell, Cell, 0), 0);

                foreach (var d in Dirs)
                {
                    var n = c + d;
                    var link = LinkOf(c, n);
                    // Open links get no piece. Every other shared edge is visited from both cells,
                    // so it gets a piece facing each side.
                    if (link == Link.Open) continue;

                    var dir = new Vector3(d.x, 0, d.y);
                    var edge = g + new Vector3(Cell * 0.5f, 0, Cell * 0.5f) + dir * (Cell * 0.5f);
                    var rot = Quaternion.LookRotation(-dir);
                    // For d = up, edge is g+(2.5,0,5), rot looks toward -z, and pos comes out at
                    // g+(0,0,5), a corner of that side.
                    var pos = edge + rot * Vector3.right * (Cell * 0.5f);

                    GameObject piece;
                    if (link == Link.Door) piece = kit.doorFrame;
                    else if (c == exitCell && d == Vector2Int.down) piece = kit.walls[0];
                    else piece = kit.walls[rng.Next(kit.walls.Length)];
                    Put(piece, pos, rot.eulerAngles.y);

                    // Torches go only on solid walls, at most 14. Short-circuiting means the 35%
                    // roll consumes RNG only while under the cap.
                    if (link == Link.None && torches < 14 && rng.NextDouble() < 0.35 && kit.torch)
                    {
                        var tp = edge - dir * 0.35f + Vector3.up * 2.2f;
                        Put(kit.torch, tp, rot.eulerAngles.y + 180f);
                        var light = new GameObject("TorchLight").AddComponent<Light>();
                        light.type = LightType.Point;
                        light.range = 8.5f;
                        light.intensity = 2.4f;
                        light.color = new Color(1f, 0.62f, 0.3f);
                        light.shadows = LightShadows.None;
                        light.transform.SetParent(root, false);
                        // The light sits 0.4 further into the cell and 0.4 above the torch.
                        light.transform.position = tp - dir * 0.4f + Vector3.up * 0.4f;
                        light.gameObject.AddComponent<Flicker>();
                        torches++;
                    }
                }

                if (c != start && c != exitCell)
                {
                    // One to three attempts per ordinary cell. An attempt that picks a linked side
                    // is skipped, not retried. The count is drawn even when the kit has no props.
                    int props = rng.Next(1, 4);
                    for (int p = 0; p < props && kit.props.Length != 0; p++)
                    {
                        var w = Dirs[rng.Next(4)];
                        if (LinkOf(c, c + w) != Link.None) continue;
                        var dir = new Vector3(w.x, 0, w.y);
                        var side = Vector3.Cross(Vector3.up, dir) * (float)(rng.NextDouble() * 2.6 - 1.3);
                        // 1.6 from the cell centre toward the wall, shifted sideways by -1.3..1.3,
                        // with yaw jittered by ±10 degrees.
                        var pos = g + new Vector3(Cell * 0.5f, 0, Cell * 0.5f) + dir * 1.6f + side;
                        Put(kit.props[rng.Next(kit.props.Length)], pos,
                            Quaternion.LookRotation(-dir).eulerAngles.y + (float)(rng.NextDouble() * 20 - 10));
                    }
                }
            }

            // Minimum corner of the exit cell, the base for the stairs, door and light.
            var exitBase = Origin + new Vector3(exitCell.x * Cell, 0, exitCell.y * Cell);
            if (kit.stairs) Put(kit.stairs, exitBase + new Vector3(0, 0, Cell), 0);
            if (kit.exitDoor) Put(kit.exitDoor, exitBase + new Vector3(2.5f, 2.55f, 0.35f), 0);

            var exitLight = new GameObject("ExitLight").AddComponent<Light>();
            exitLight.type = LightType.Point;
            exitLight.range = 6f;
            exitLight.intensity = 1.2f;
            exitLight.color = new Color(0.6f, 0.7f, 1f);
            exitLight.transform.SetParent(root, false);
            exitLight.transform.position = exitBase + new Vector3(2.5f, 4f, 1f);

            // Everything is marked static before the NavMesh bake.
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                t.gameObject.isStatic = true;

            // A fresh surface on each new root, baked from the physics colliders of its children
            // only.
            var surface = root.gameObject.AddComponent<NavMeshSurface>();
            surface.collectObjects = CollectObjects.Children;
            surface.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
            surface.BuildNavMesh();
        }

        private void Put(GameObject prefab, Vector3 pos, float yaw)
        {
            // Null kit entries are skipped, leaving that piece absent.
            if (!prefab) return;
            Instantiate(prefab, pos, Quaternion.Euler(0, yaw, 0), root);
        }

        /// <summary>Pontos para as relíquias: os becos sem saída e umas células a mais.</summary>
        public List<Vector3> RelicSpots(int count, int seed)
        {
            // The pool starts with every dead end, then adds each other ordinary cell with 40%
            // chance.
            var rng = new System.Random(seed ^ 0x2B2B);
            var pool = new List<Vector2Int>(deadEnds);
            foreach (var c in cells) if (c != start && c != exitCell && !pool.Contains(c)
                && rng.NextDouble() < 0.4) pool.Add(c);
            var outSpots = new List<Vector3>();
            // Picks without replacement, so fewer than count spots come back when the pool runs
            // out.
            while (outSpots.Count < count && pool.Count > 0)
            {
                int i = rng.Next(pool.Count);
                // Jittered by up to 0.5 in x and z and lifted 0.4.
                outSpots.Add(CellCenter(pool[i]) + new Vector3((float)rng.NextDouble() - 0.5f, 0.4f, (float)rng.NextDouble() - 0.5f));
                pool.RemoveAt(i);
            }
            return outSpots;
        }

        /// <summary>A célula mais longe da chegada em linha reta, para o monstro nascer
        /// longe do jogador.</summary>
        public Vector3 FarthestCell()
        {
            // Squared grid distance from start; ties keep the earlier cell. From start (0,0), cell
            // (4,8) scores 80.
            Vector2Int best = start; float bestLen = -1f;
            foreach (var c in cells)
            {
                float len = (c - start).sqrMagnitude;
                if (len > bestLen) { bestLen = len; best = c; }
            }
            return CellCenter(best);
        }

        /// <summary>
        /// True only in the band from Origin.y-5 to Origin.y+10, which is y between -75 and -60.
        /// </summary>
        public bool Inside(Vector3 p) => p.y < Origin.y + 10f && p.y > Origin.y - 5f;

        /// <summary>Lá embaixo a luz ambiente e a névoa escurecem; ao sair, volta o que havia.</summary>
        public void ApplyAmbient(bool inside)
        {
            // Only acts on a change. Surface values are captured on each entry and restored on
            // exit.
            if (inside == underLit) return;
            underLit = inside;
            ScreenFX.ExposureBoost = inside ? 1.1f : 0f;
            if (inside)
            {
                sky = RenderSettings.ambientSkyColor;
                eq = RenderSettings.ambientEquatorColor;
                gr = RenderSettings.ambientGroundColor;
                fogCol = RenderSettings.fogColor;
                fogD = RenderSettings.fogDensity;
                RenderSettings.ambientSkyColor = new Color(0.2f, 0.16f, 0.14f);
                RenderSettings.ambientEquatorColor = new Color(0.15f, 0.12f, 0.1f);
                RenderSettings.ambientGroundColor = new Color(0.08f, 0.065f, 0.06f);
                RenderSettings.fogColor = new Color(0.03f, 0.02f, 0.02f);
                RenderSettings.fogDensity = 0.05f;
                return;
            }
            RenderSettings.ambientSkyColor = sky;
            RenderSettings.ambientEquatorColor = eq;
            RenderSettings.ambientGroundColor = gr;
            RenderSettings.fogColor = fogCol;
            RenderSettings.fogDensity = fogD;
        }

        private void Update()
        {
            var cam = Camera.main;
            // Runs every frame, before any player checks, so lighting follows the camera even when
            // teleporting is unavailable.
            ApplyAmbient(cam && Inside(cam.transform.position));

            var player = PlayerController.Local;
            // Teleporting needs a live local player, night, a built dungeon and no external
            // control.
            if (!player || !player.Alive || !GameDirector.IsNight || builtSeed == int.MinValue || PlayerController.ExternalControl) return;

            var pos = player.transform.position;
            // Near the crypt door: within 2.2 horizontally and 3 vertically. Near the exit: within
            // 2.6 of the cell centre and 4 of the floor height.
            bool atCrypt = Flat(pos, CryptDoor) < 2.2f && Mathf.Abs(pos.y - CryptDoor.y) < 3f;
            bool atExit = Flat(pos, ExitPoint) < 2.6f && Mathf.Abs(pos.y - Origin.y) < 4f;
            if (!atCrypt && !atExit) return;

            var relic = player.HeldRelic;
            // Relics of size G or larger block the stairs; the prompt still shows, but input is
            // ignored.
            bool tooBig = relic && relic.size >= RelicSize.G;
            Hud.PromptOverride = tooBig ? "Grande demais para a escada estreita."
                : atCrypt ? "[E] Descer às catacumbas" : "[E] Subir para o cemitério";

            var kb = Keyboard.current;
            // Needs E pressed this frame, the cooldown elapsed and a locked cursor.
            if (tooBig || kb == null || !kb.eKey.wasPressedThisFrame || Time.time < cd || Cursor.lockState != CursorLockMode.Locked) return;
            cd = Time.time + 1.5f;

            var dest = atCrypt ? Arrival : CryptDoor + Vector3.up * 0.3f;
            float yaw = atCrypt ? ArrivalYaw : CryptYaw;
            ScreenFX.Glitch(0.5f);
            Sfx.UI(atCrypt ? "porta_abre" : "porta_fecha", 0.8f);
            // The held relic is moved one unit ahead along the new facing and 1.1 up before the
            // player is teleported.
            if (relic) relic.Warp(dest + Quaternion.Euler(0, yaw, 0) * Vector3.forward * 1f + Vector3.up * 1.1f);
            player.TeleportRpc(dest, yaw);
            if (atCrypt)
                Hud.Toast("<color=#e3c06a>As catacumbas.</color> Aqui embaixo tudo vale mais. E ninguém lá em cima ouve vocês.");
        }

        private void OnDestroy()
        {
            // Clears the prompt and exposure boost this component may have set.
            Hud.PromptOverride = null;
            ScreenFX.ExposureBoost = 0f;
            if (I == this) I = null;
        }

        /// <summary>
        /// Horizontal distance; a and b are struct copies, so zeroing y affects only this method.
        /// </summary>
        static float Flat(Vector3 a, Vector3 b)
        {
            a.y = b.y = 0f;
            return Vector3.Distance(a, b);
        }
    }

    /// <summary>
    /// Swings its transform about local Y, from the rotation captured in Awake to openAngle
    /// degrees.
    /// </summary>
    public class Door : MonoBehaviour
    {
        public int index;
        public bool secret;
        public float openAngle = 100f;

        private BoxCollider box;
        private Quaternion closedRot;
        private float current, target;

        /// <summary>
        /// Caches the first child BoxCollider on first use; without one, it falls back to the
        /// transform position.
        /// </summary>
        public Vector3 Center => (box ?? (box = GetComponentInChildren<BoxCollider>())) ? box.bounds.center : transform.position;
        /// <summary>
        /// Follows target, so it reports open as soon as opening starts.
        /// </summary>
        public bool IsOpen => target != 0;

        private void Awake() { closedRot = transform.localRotation; }

        public void SetOpen(bool open, bool instant = false)
        {
            float a = open ? openAngle : 0f;
            // Repeating the current state does nothing, unless instant is set.
            if (a == target && !instant) return;
            target = a;
            // Instant snaps silently; otherwise a sound plays and Update animates.
            if (instant) { current = a; Apply(); }
            else Sfx.At(open ? "porta_abre" : "porta_fecha", transform.position, 0.7f, 20f, 0.08f);
        }

        private void Update()
        {
            if (Mathf.Approximately(current, target)) return;
            // 260 degrees per second, so the default 100-degree swing takes about 0.38 s.
            current = Mathf.MoveTowards(current, target, 260f * Time.deltaTime);
            Apply();
        }

        private void Apply()
        {
            // Always relative to the closed rotation, so the swing never accumulates.
            transform.localRotation = closedRot * Quaternion.Euler(0, current, 0);
        }
    }
}
