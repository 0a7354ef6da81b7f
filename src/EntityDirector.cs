using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LorlaRia
{
    /// <summary>
    /// A "entidade" da noite: sorteia o tipo e a sala onde ela vive, dispara eventos pela casa e deixa as evidências do seu tipo.
    ///
    /// Todo mundo vê o MESMO evento: o evento é um RPC com posição; cada cliente desenha o próprio eco com a própria proximidade.
    ///
    /// Para cada tipo, a evidência correspondente faz o evento aparecer DE VERDADE (som, luz, marca no chão, EMF, escrita no
    /// diário). Sem a evidência o efeito continua acontecendo, só não deixa prova.
    /// </summary>
    public class EntityDirector : NetworkBehaviour
    {
        public static EntityDirector I;

        static readonly string[] Writings = { "SAIAM", "MINHA CASA", "VANE", "FRIO", "MORTE", "ELA VÊ", "6 HORAS" };
        public static readonly List<(Vector3 pos, float until, bool emf5)> RecentEvents = new();
        static readonly List<GameObject> footprints = new();
        static readonly List<GameObject> orbs = new();
        static readonly Dictionary<int, GameObject> bookObjs = new();

        /// <summary>Sorteada no começo da noite e sincronizada para todos.</summary>
        public NetworkVariable<EntityType> Type = new();

        /// <summary>Onde a entidade "vive" hoje. Muda a cada noite.</summary>
        public NetworkVariable<Vector3> Room = new();
        public NetworkVariable<bool> Active = new();
        /// <summary>Bitmask de evidências marcadas no caderno.</summary>
        public NetworkVariable<byte> Marked = new();
        public NetworkVariable<sbyte> Guess = new(-1);   // entidade proposta, -1 = ninguém

        float nextEvent;
        int nextBookId;
        readonly Dictionary<ulong, int> booksPlaced = new();
        readonly List<(Vector3 pos, int id, bool written, float writeAt)> books = new();

        void Awake() { I = this; }

        public bool Has(Evidence e) => Entities.Has(Type.Value, e);

        public override void OnNetworkSpawn()
        {
            Active.OnValueChanged += (_, on) => { if (!on) ClearClient(); else SpawnOrbs(); };
            if (Active.Value) SpawnOrbs();
        }

        /// <summary>Servidor: sorteia a entidade e o canto da casa onde ela "vive" hoje.</summary>
        public void NewNight()
        {
            if (!IsServer) return;
            var gd = GameDirector.I;
            // Type is drawn uniformly over every index of Entities.Names, so that array and the
            // EntityType values must stay aligned.
            Type.Value = (EntityType)Random.Range(0, Entities.Names.Length);
            var cp = gd.carriage.transform.position;
            // Rooms closer than 25 units to the carriage are excluded; if every spot is that
            // close, monsterSpots[0] is used instead, so monsterSpots must not be empty.
            var cands = gd.monsterSpots.Where(s => Vector3.Distance(s.position, cp) > 25f).ToList();
            Room.Value = cands.Count > 0 ? cands[Random.Range(0, cands.Count)].position : gd.monsterSpots[0].position;
            Marked.Value = 0;
            Guess.Value = -1;
            booksPlaced.Clear();
            books.Clear();
            nextEvent = Time.time + 20f;
            // Writing false then true within one call makes both changes reach the spawn handler,
            // so every client runs ClearClient and then SpawnOrbs for the new Type and Room. A
            // single write of true while Active is already true would not fire, and the previous
            // night's orbs, footprints and diaries would stay.
            Active.Value = false;                                     // desliga e religa: limpa a noite anterior e cria as orbes
            Active.Value = true;
        }

        /// <summary>Madrugada: resolve o chute e devolve (mensagem, reward).</summary>
        public string Resolve(out int reward)
        {
            reward = 0;
            // This returns null when no night is running, and callers must handle that; reward
            // then stays 0.
            if (!Active.Value) return null;
            var name = Entities.Names[(int)Type.Value];
            string msg;
            if (Guess.Value < 0) msg = $"A entidade era <color=#9146ff>{name}</color>. Ninguém arriscou um palpite.";
            else if (Guess.Value == (byte)Type.Value) { reward = 250; msg = $"A entidade era <color=#9146ff>{name}</color>. Palpite certo: <color=#e3c06a>+250</color>"; }
            else { reward = -100; msg = $"A entidade era <color=#9146ff>{name}</color>, não {Entities.Names[Guess.Value]}. O tabelião desconta 100."; }
            // Switching off here makes clients clear their evidence props, and it stops further
            // events and writing until the next NewNight.
            Active.Value = false;
            return msg;
        }

        void Update()
        {
            // a parte visual roda em todo cliente
            ClientUpdate();
            if (!IsServer || !Active.Value || !GameDirector.IsNight) return;

            // diários perto da sala ganham a escrita quando chega a hora marcada
            for (var i = 0; i < books.Count; i++)
            {
                var b = books[i];
                // The time is checked before the evidence, and a book without Escrita is never
                // marked written, so it is skipped on every frame.
                if (b.written || Time.time <= b.writeAt || !Has(Evidence.Escrita)) continue;
                // The entry is rewritten as written before the RPC, so each diary sends WrittenRpc
                // only once.
                books[i] = (b.pos, b.id, true, 0f);
                WrittenRpc(b.id, b.pos, Random.Range(0, Writings.Length));
            }

            if (Time.time < nextEvent) return;
            // The clock is read as 0 to 1 across 0..480. At 0 the gap is 35 to 60 s; at 480 it is
            // scaled by 0.55, so 19.25 to 33 s.
            var clock = Mathf.InverseLerp(0f, Cfg.NightGameMinutes, GameDirector.I.Clock.Value);
            nextEvent = Time.time + Random.Range(35f, 60f) * Mathf.Lerp(1f, 0.55f, clock);
            DoEvent();
        }

        void DoEvent()
        {
            var room = Room.Value;
            var alive = PlayerController.All.Where(p => p.Alive).ToList();
            var near = alive.Where(p => Vector3.Distance(p.transform.position, room) < 14f).ToList();
            var type = Type.Value;
            // With two or more living players within 14 units, Sombra skips 70% of events. The
            // timer is already moved, so the skip costs a full interval.
            if (type == EntityType.Sombra && near.Count >= 2 && Random.value < 0.7f) return; // a sombra raramente age com testemunhas

            var at = room;
            switch (type)
            {
                case EntityType.Poltergeist:
                    var relic = Relic.All.Where(r => r.HolderCount == 0 && Vector3.Distance(r.transform.position, room) < 10f)
                        .OrderBy(_ => Random.value).FirstOrDefault();
                    if (relic)
                    {
                        // The event is placed at the thrown relic, so the EMF spike and chill
                        // follow the object rather than the room.
                        at = relic.transform.position;
                        relic.GetComponent<Rigidbody>().AddForce((Random.onUnitSphere + Vector3.up) * 6f, ForceMode.VelocityChange);
                    }
                    else DoorSystem.I?.SlamNearest(room, 10f);
                    break;
                case EntityType.Banshee:        // o grito vem de trás de um jogador vivo qualquer
                    if (alive.Count > 0)
                    {
                        var p = alive[Random.Range(0, alive.Count)];
                        at = p.transform.position - p.transform.forward * 2f;
                        SoundRpc("dama_grito", at + Vector3.up * 1.4f, 0.7f);
                    }
                    break;
                case EntityType.Eco:            // passos ou sussurros perto de cada jogador que está na sala
                    foreach (var p in near)
                        SoundRpc(Random.value < 0.5f ? "reacao_passos" : "reacao_sussurro", p.transform.position + Random.onUnitSphere * 4f, 0.8f);
                    break;
                case EntityType.Apagador:       // apaga as luzes em volta da sala por 20s
                    BlackoutNearRpc(room, 12f, 20f);
                    break;
                case EntityType.Viuva:
                    // fecha as portas em volta da sala
                    var doorSystem = DoorSystem.I;
                    if (doorSystem)
                        for (var i = 0; i < doorSystem.doors.Length; i++)
                            if (Vector3.Distance(doorSystem.doors[i].Center, room) < 12f) doorSystem.SetServer(i, false);
                    SoundRpc("porta_bate", room + Vector3.up, 1f);
                    break;
                case EntityType.Possessor:      // uma armadura adormecida caminha até a sala
                    var armor = Monster.All.FirstOrDefault(m => m.kind == MonsterKind.Armadura && m.State.Value == MState.Dormant);
                    if (armor) armor.TrailerWalkTo(room);
                    break;
                default:                        // os demais: bate a porta mais próxima da sala
                    DoorSystem.I?.SlamNearest(room, 10f);
                    break;
            }
            FlickerRoomRpc(room);
            // Every type sends EventRpc, and with it the EMF readings; the emf5 flag only picks
            // whether the reading there reaches 5.
            EventRpc(at, Has(Evidence.EMF));
            if (Has(Evidence.Pegadas))
            {
                var dir = Random.insideUnitCircle.normalized;
                // Four prints run in one random direction, spaced 0.9 units apart from the room
                // centre, e.g. 0, 0.9, 1.8 and 2.7 units out. Each is dropped onto Env geometry,
                // and a print with no floor within 3 units below is skipped.
                for (var i = 0; i < 4; i++)
                {
                    var sp = room + new Vector3(dir.x, 0, dir.y) * (i * 0.9f)
                           + new Vector3(Random.Range(-0.2f, 0.2f), 0, Random.Range(-0.2f, 0.2f));  // os dois pés nunca no mesmo palmo
                    if (Physics.Raycast(sp + Vector3.up * 1.5f, Vector3.down, out var hit, 3f, Layers.Env, QueryTriggerInteraction.Ignore))
                        FootprintRpc(hit.point + Vector3.up * 0.02f, Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg);
                }
            }
        }

        #region colocar o diário

        const int booksPerPlayer = 1;

        /// <summary>Servidor: registra o diário do jogador (um por jogador) e avisa todos de onde nasceu.</summary>
        [Rpc(SendTo.Server)]
        public void PlaceBookRpc(Vector3 pos, RpcParams rp = default)
        {
            var sender = rp.Receive.SenderClientId;
            // A sender's first diary finds no entry, c is 0 and becomes 1; with booksPerPlayer =
            // 1, any second call returns here. The count is cleared each night in NewNight.
            if (!Active.Value || booksPlaced.TryGetValue(sender, out var c) && c >= booksPerPlayer) return;
            booksPlaced[sender] = c + 1;
            var id = nextBookId++;
            var near = Vector3.Distance(pos, Room.Value) < 9f;
            // A diary outside 9 units of the room gets float.MaxValue as its time, so Update never
            // writes in it.
            books.Add((pos, id, written: false, writeAt: near ? Time.time + Random.Range(15f, 45f) : float.MaxValue));
            BookRpc(id, pos);
        }

        #endregion

        #region gravador

        public void Ask(PlayerController p)
        {
            if (!IsServer || !Active.Value || p == null) return;
            // só quem usa o gravador perto da sala e no escuro recebe resposta — no claro ou longe é estática
            var near = Vector3.Distance(p.transform.position, Room.Value) < 9f;
            var dark = !p.FlashlightOn.Value;
            // A reply needs all three conditions together and then lands 75% of the time; in every
            // other case, including no Gravador, the recorder plays static.
            if (Has(Evidence.Gravador) && near && dark && Random.value < 0.75f)
            {
                // às vezes a resposta vem com raiva
                ReplyRpc(p.head.position, Random.Range(0, 10), Random.value < 0.15f);
                return;
            }
            StaticRpc(p.head.position);
        }

        [Rpc(SendTo.Server)]
        public void AskRpc(RpcParams rp = default)
        {
            // acha o jogador de quem pediu
            if (NetworkManager.ConnectedClients.TryGetValue(rp.Receive.SenderClientId, out var c) && c.PlayerObject)
                Ask(c.PlayerObject.GetComponent<PlayerController>());
        }
        [Rpc(SendTo.Server)]
        public void MarkRpc(byte evidence) { Marked.Value ^= (byte)(1 << evidence); }
        [Rpc(SendTo.Server)]
        public void GuessRpc(sbyte entity)
        {
            // The range is checked on the server because Resolve indexes Entities.Names with any
            // Guess that is not negative.
            if (entity < -1 || entity >= Entities.Names.Length) return;
            Guess.Value = entity;
        }
        #endregion

        #region eventos (visíveis pra todo mundo, em qualquer cliente)

        [Rpc(SendTo.ClientsAndHost)]
        void EventRpc(Vector3 at, bool emf5)
        {
            // Events expire after 5 s; ClientUpdate prunes them, and EmfAt reads them on the
            // calling machine.
            RecentEvents.Add((at, Time.time + 5f, emf5));
            Sfx.At("respiracao_fria", at + Vector3.up, 0.5f, 10f, 0.08f);
        }

        [Rpc(SendTo.ClientsAndHost)]
        void SoundRpc(string id, Vector3 at, float vol) => Sfx.At(id, at, vol, 25f, 0.08f);

        [Rpc(SendTo.ClientsAndHost)]
        void FlickerRoomRpc(Vector3 at) => HouseLights.I?.Flicker(at, 9f, 1.5f);

        [Rpc(SendTo.ClientsAndHost)]
        void BlackoutNearRpc(Vector3 at, float radius, float seconds) => HouseLights.I?.BlackoutNear(at, radius, seconds);

        [Rpc(SendTo.ClientsAndHost)]
        void FootprintRpc(Vector3 at, float yaw)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(90, yaw, 0));
            go.transform.localScale = new Vector3(0.45f, 0.9f, 1f);   // o quad acompanha o aspecto da textura
            var tex = Resources.Load<Texture2D>("UI/footprint");
            var mat = new Material(Shader.Find("Universal Render Pipeline/Unlit"));
            mat.SetTexture("_BaseMap", tex);
            mat.SetColor("_BaseColor", new Color(0.35f, 1f, 0.55f)); // luz negra
            mat.SetFloat("_Surface", 1); mat.SetFloat("_Blend", 0);  // transparente com alpha blend
            mat.SetOverrideTag("RenderType", "Transparent");
            mat.SetInt("_SrcBlend", 5); mat.SetInt("_DstBlend", 10); mat.SetInt("_ZWrite", 0);
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.renderQueue = 3000;
            go.GetComponent<Renderer>().sharedMaterial = mat;
            // Footprints start hidden; ClientUpdate shows them only with the UV tool, within 9
            // units and inside a 28 degree cone.
            go.GetComponent<Renderer>().enabled = false;
            footprints.Add(go);
        }

        [Rpc(SendTo.ClientsAndHost)]
        void BookRpc(int id, Vector3 at)
        {
            var go = new GameObject("Diario");
            go.transform.position = at;
            // usa o visual do livro das relíquias
            var gd = GameDirector.I;
            var prefab = gd ? gd.relicPrefabs.FirstOrDefault(r => r.displayName.StartsWith("Livros")) : null;
            if (prefab)
            {
                var v = Object.Instantiate(prefab.transform.GetChild(0).gameObject, go.transform); // só o visual
                v.transform.localPosition = Vector3.zero;
                foreach (var c in v.GetComponentsInChildren<Collider>()) Object.Destroy(c);       // sem colisores
            }
            var t = new GameObject("Text").AddComponent<TMPro.TextMeshPro>();
            t.transform.SetParent(go.transform, false);
            t.transform.localPosition = Vector3.up * 0.35f;
            t.font = UIKit.Fell; t.fontSize = 2.2f; t.alignment = TMPro.TextAlignmentOptions.Center;
            t.color = new Color(0.6f, 0.05f, 0.05f); t.text = ""; t.rectTransform.sizeDelta = new Vector2(2, 1);
            // The book id comes from the server's counter, so clients can match the later
            // WrittenRpc; a repeated id would replace the reference without destroying the old
            // object.
            bookObjs[id] = go;
            Sfx.At("reliquia_estalo", at, 0.5f, 10f, 0.08f);
        }

        [Rpc(SendTo.ClientsAndHost)]
        void WrittenRpc(int id, Vector3 at, int word)
        {
            if (bookObjs.TryGetValue(id, out var go) && go)
                go.GetComponentInChildren<TMPro.TextMeshPro>().text = Writings[word];
            Sfx.At("diario_escrita", at, 0.9f, 12f, 0.08f);
        }

        [Rpc(SendTo.ClientsAndHost)]
        void ReplyRpc(Vector3 at, int word, bool angry)
        {
            Sfx.At("gravador_estatica", at, 0.6f, 12f, 0.08f);
            var clips = Resources.LoadAll<AudioClip>("Audio/gravador_" + (angry ? "raiva" : "resposta"));
            if (clips.Length == 0) return;
            // The clamp keeps word inside the clip list, so the 0..9 index still works with fewer
            // clips; the modulo has no effect after the clamp.
            var clip = clips[Mathf.Clamp(word, 0, clips.Length - 1) % clips.Length];
            var go = new GameObject("reply") { transform = { position = at } };
            var src = go.AddComponent<AudioSource>();
            src.clip = clip; src.spatialBlend = 1f; src.maxDistance = 14f; src.rolloffMode = AudioRolloffMode.Linear;
            src.PlayDelayed(0.6f);   // hesitar: a máquina "pensou"
            // Destroying after the clip length plus 1 s covers the 0.6 s delay before playback.
            Object.Destroy(go, clip.length + 1f);
            if (PlayerController.Local && Vector3.Distance(PlayerController.Local.head.position, at) < 10f)
                Hud.Toast("<color=#8fa8c8>O gravador respondeu.</color>");
        }

        [Rpc(SendTo.ClientsAndHost)]
        void StaticRpc(Vector3 at) => Sfx.At("gravador_estatica", at, 0.6f, 10f, 0.08f);

        #endregion

        #region orbes (evidência: só quem olha pela câmera enxerga)

        void SpawnOrbs()
        {
            ClearOrbs();
            // This runs on each client using the Type it has synced; if Type changes after Active,
            // orbs for the new Type are not created.
            if (!Has(Evidence.Orbes)) return;
            // 3 bolinhas de luz em volta da sala, escondidas até alguém olhar pela câmera
            var prefab = Resources.Load<GameObject>("FX/FX_Fairy_01");
            for (var i = 0; i < 3; i++)
            {
                var go = prefab ? Object.Instantiate(prefab) : GameObject.CreatePrimitive(PrimitiveType.Sphere);
                if (!prefab) { Object.Destroy(go.GetComponent<Collider>()); go.transform.localScale = Vector3.one * 0.08f; }
                go.transform.position = Room.Value + new Vector3(Random.Range(-2f, 2f), Random.Range(1f, 2.2f), Random.Range(-2f, 2f));
                // Orbs stay hidden until the camera tool is active; see ClientUpdate.
                foreach (var r in go.GetComponentsInChildren<Renderer>()) r.enabled = false;   // o prefab vem visível
                orbs.Add(go);
            }
        }

        static void ClearOrbs()
        {
            foreach (var o in orbs) if (o) Object.Destroy(o);
            orbs.Clear();
        }

        void ClearClient()
        {
            ClearOrbs();
            // limpa também as pegadas, os diários e os eventos recentes
foreach (var f in footprints) if (f) { Object.Destroy(f.GetComponent<Renderer>().sharedMaterial); Object.Destroy(f); }
            footprints.Clear();
            foreach (var b in bookObjs.Values) if (b) Object.Destroy(b);   // o diário some com a reinicialização: o novo começa em branco
            bookObjs.Clear();
            RecentEvents.Clear();
        }

        void ClientUpdate()
        {
            // This runs every frame on every machine, host included, before the server logic.
            RecentEvents.RemoveAll(e => Time.time > e.until);
            var kit = InvestigationKit.Current;
            var cam = Camera.main;
            var uv = kit == KitTool.UV;
            foreach (var f in footprints)
            {
                if (!f) continue;
                var r = f.GetComponent<Renderer>();
                if (!uv || !cam) { r.enabled = false; continue; }
                var to = f.transform.position - cam.transform.position;
                r.enabled = to.magnitude < 9f && Vector3.Angle(cam.transform.forward, to) < 28f;
            }
            var show = kit == KitTool.Camera;
            for (var i = 0; i < orbs.Count; i++)
            {
                if (!orbs[i]) continue;
                orbs[i].transform.position = Room.Value + new Vector3(  // as 3 na mesma sala dançando junto seria um borrão
                    Mathf.Sin(Time.time * 0.3f + i * 2f) * 2f,
                    1.6f + Mathf.Sin(Time.time * 0.5f + i) * 0.5f,
                    Mathf.Cos(Time.time * 0.25f + i * 2f) * 2f);
                foreach (var r in orbs[i].GetComponentsInChildren<Renderer>()) r.enabled = show;
            }
        }

        #endregion

        /// <summary>Nível de EMF (1 a 5) num ponto.</summary>
        public int EmfAt(Vector3 p)
        {
            // With no active night every point reads the baseline of 1.
            if (!Active.Value) return 1;
            var lvl = Vector3.Distance(p, Room.Value) < 9f ? 2 : 1;
            foreach (var e in RecentEvents)   // eventos recentes (5s) sobem o nível por perto
                if (Vector3.Distance(p, e.pos) < 7f)
                    lvl = Mathf.Max(lvl, e.emf5 ? 5 : Random.value < 0.5f ? 3 : 4);
            return lvl;
        }

        /// <summary>Temperatura num ponto: mais frio perto da sala da entidade; com a evidência Frio, abaixo de zero.</summary>
        public float TemperatureAt(Vector3 p)
        {
            if (!Active.Value) return 15f;
            var d = Vector3.Distance(p, Room.Value);
            // This maps distance 4..18 onto 7..15 °C, e.g. at 11 units it is 11 °C. With Frio and
            // within 7 units it becomes -6 to 2 °C, e.g. 3.5 units gives -2 °C, plus up to 1.5 of
            // noise.
            var t = Mathf.Lerp(7f, 15f, Mathf.InverseLerp(4f, 18f, d));
            if (Has(Evidence.Frio) && d < 7f) t = Mathf.Lerp(-6f, 2f, d / 7f);
            return t + Mathf.PerlinNoise(Time.time * 0.5f, 0f) * 1.5f;
        }
    }
}
