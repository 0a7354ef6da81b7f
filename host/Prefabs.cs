// The prefabs and assets the editor would hold: the player, the relics, the piano, one monster per kind,
// the key pickup and the CatacombKit pieces. Each is a plain GameObject under Engine.AssetRoot (inactive, so
// it never runs), with the components and inspector fields the game reads. Missing art is a blank placeholder.
using System.Collections.Generic;
using LorlaRia;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;

namespace Host
{
    /// <summary>
    /// Build fills every field below and the Networked list; until it runs they are null or empty,
    /// which is why Scenes.Register calls it before copying Networked into the NetworkManager.
    /// </summary>
    public static class Prefabs
    {
        public static GameObject Player;
        public static Relic[] Relics;
        public static Relic Piano;
        public static Monster[] Monsters;
        public static Pickup Key;
        public static CatacombKit CatacombKit;
        /// <summary>Every prefab the NetworkManager spawns, in a fixed order shared by host and clients.</summary>
        public static readonly List<GameObject> Networked = new List<GameObject>();

        /// <summary>
        /// Networked ends with sixteen entries: the player, the five relics in array order, the
        /// piano, the eight monsters by kind and the key. The CatacombKit is a ScriptableObject
        /// with no NetworkObject and stays out of the list.
        /// </summary>
        public static void Build()
        {
            Player = BuildPlayer();
            Relics = new[]
            {
                BuildRelic("Candelabro de Ouro", RelicSize.P, 60, 1f, new Vector3(.2f, .45f, .2f)),
                BuildRelic("Vaso Chinês", RelicSize.M, 90, 2.5f, new Vector3(.4f, .6f, .4f)),
                BuildRelic("Testamento Antigo", RelicSize.P, 40, 1f, new Vector3(.3f, .05f, .4f)),
                BuildRelic("Livros Raros", RelicSize.M, 70, 1f, new Vector3(.4f, .3f, .3f)),
                BuildRelic("Relógio de Pêndulo", RelicSize.G, 180, 1.5f, new Vector3(.6f, 1.8f, .5f)),
            };
            Piano = BuildRelic("Piano de Cauda", RelicSize.Enorme, 400, 1f, new Vector3(1.5f, 1.1f, 2f));
            // Index k holds the monster of MonsterKind k, so the array length, the enum's first
            // eight values and the eight MonsterNames must agree.
            Monsters = new Monster[8];
            for (int k = 0; k < Monsters.Length; k++) Monsters[k] = BuildMonster((MonsterKind)k);
            Key = BuildKey();
            CatacombKit = BuildKit();
            Networked.Add(Player);
            foreach (var r in Relics) Networked.Add(r.gameObject);
            Networked.Add(Piano.gameObject);
            foreach (var m in Monsters) Networked.Add(m.gameObject);
            Networked.Add(Key.gameObject);
        }

        /// <summary>
        /// Unlike Child, the layer is passed in rather than copied from a parent, and the object
        /// keeps a zero local position under the asset root.
        /// </summary>
        static GameObject Asset(string name, int layer = 0)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(Engine.AssetRoot.transform, false);
            return go;
        }

        /// <summary>
        /// The child takes its parent's layer, so everything under an object built with a layer
        /// (the player, a relic, a monster) shares it. Parenting with worldPositionStays false
        /// makes localPos relative to the parent.
        /// </summary>
        public static GameObject Child(Transform parent, string name, Vector3 localPos)
        {
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            return go;
        }

        /// <summary>A blank placeholder mesh: a renderer with no art.</summary>
        public static void Blank(GameObject go)
        {
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
        }

        /// <summary>
        /// Center and size are local to go; the collider is returned so callers can keep it, as the
        /// carriage keeps its trigger zone.
        /// </summary>
        public static BoxCollider Box(GameObject go, Vector3 center, Vector3 size, bool trigger = false)
        {
            var b = go.AddComponent<BoxCollider>();
            b.center = center; b.size = size; b.isTrigger = trigger;
            return b;
        }

        static GameObject BuildPlayer()
        {
            // The controller's capsule runs from the pivot at the feet up to 1.8 m (centre 0.9,
            // height 1.8), and the head sits at 1.6 m inside it.
            var go = Asset("Player", Layers.Player);
            var cc = go.AddComponent<CharacterController>();
            cc.center = Vector3.up * 0.9f; cc.height = 1.8f; cc.radius = 0.35f;
            go.AddComponent<NetworkObject>();
            go.AddComponent<NetworkTransform>();
            go.AddComponent<Inventory>();
            var head = Child(go.transform, "Head", Vector3.up * 1.6f);
            // The lamp is a child of the head, set a little right of, below and ahead of it, so it
            // turns wherever the head turns.
            var lamp = Child(head.transform, "Flashlight", new Vector3(.25f, -.2f, .2f));
            var light = lamp.AddComponent<Light>();
            light.type = LightType.Spot; light.range = 18f; light.intensity = 3f; light.spotAngle = 45f;
            lamp.AddComponent<FlashlightBeam>();
            var skins = Child(go.transform, "Skins", Vector3.zero);
            // Five cousins' looks (the trailer dresses copies in skins 0-4).
            for (int i = 0; i < 5; i++)
            {
                var skin = Child(skins.transform, "Skin" + i, Vector3.zero);
                Blank(skin);
                skin.AddComponent<Animator>();
            }
            // PlayerAvatar and PlayerController are added last, once the skins, head and light
            // they are handed exist.
            var avatar = go.AddComponent<PlayerAvatar>();
            avatar.skinsRoot = skins.transform;
            var pc = go.AddComponent<PlayerController>();
            pc.head = head.transform; pc.flashlight = light; pc.avatar = avatar;
            return go;
        }

        static Relic BuildRelic(string name, RelicSize size, int value, float fragility, Vector3 extent)
        {
            var go = Asset(name, Layers.Relic);
            var rb = go.AddComponent<Rigidbody>();
            // The box is lifted by half its height so its bottom rests on the pivot: the vase's
            // 0.6 m extent gives a centre 0.3 m up and a box from 0 to 0.6 m.
            Box(go, Vector3.up * extent.y * 0.5f, extent);
            Blank(Child(go.transform, "Visual", Vector3.zero));   // child 0: the look the diary borrows
            go.AddComponent<NetworkObject>();
            go.AddComponent<NetworkTransform>();
            var r = go.AddComponent<Relic>();
            r.size = size; r.displayName = name; r.baseValue = value; r.fragility = fragility;
            return r;
        }

        /// <summary>
        /// Indexed by (int)MonsterKind, so the order must follow the enum.
        /// </summary>
        static readonly string[] MonsterNames =
            { "Dama de Branco", "Armadura Viva", "Mordomo", "Lobisomem", "Ghoul", "Bruxa Cega", "Aldric", "Demônio do Outro Lado" };

        static Monster BuildMonster(MonsterKind kind)
        {
            var go = Asset("Monster_" + kind, Layers.Monster);
            var col = go.AddComponent<CapsuleCollider>();
            col.center = Vector3.up * 0.9f;
            var agent = go.AddComponent<NavMeshAgent>();
            // Every kind gets the same agent speed; only sight and hearing differ below.
            agent.speed = 1.6f;
            go.AddComponent<NetworkObject>();
            go.AddComponent<NetworkTransform>();
            var body = Child(go.transform, "Body", Vector3.zero);
            Blank(body);
            var m = go.AddComponent<Monster>();
            m.kind = kind; m.displayName = MonsterNames[(int)kind];
            // The inspector values the rules name: the butler sees far, the blind witch only hears.
            if (kind == MonsterKind.Mordomo) m.sightRange = 20f;
            // The witch gets a sight range of zero and hearing 2; kinds other than the butler and
            // the witch keep the Monster component's own values.
            if (kind == MonsterKind.Bruxa) { m.sightRange = 0f; m.hearing = 2f; }
            m.anim = body.AddComponent<Animator>();
            m.voice = go.AddComponent<AudioSource>();
            return m;
        }

        static Pickup BuildKey()
        {
            // The key keeps layer 0 and, unlike the relics and monsters, gets no NetworkTransform.
            var go = Asset("Key");
            Box(go, Vector3.zero, new Vector3(.3f, .3f, .3f));   // solid: the interaction ray skips triggers
            Blank(go);
            go.AddComponent<NetworkObject>();
            return go.AddComponent<Pickup>();
        }

        /// <summary>Plain box pieces with the pivots Catacombs places them by (see Catacombs.Build).</summary>
        static CatacombKit BuildKit()
        {
            // Each piece hangs off one corner of a c by c cell: the floor spans x from -c to 0 and
            // z from 0 to c with its top at the pivot, the ceiling's bottom sits at the pivot, and
            // the wall rises c metres over x from -c to 0, centred on z 0.
            const float c = Catacombs.Cell;
            var kit = ScriptableObject.CreateInstance<CatacombKit>();
            var floor = Asset("CatFloor"); Box(floor, new Vector3(-c / 2, -.1f, c / 2), new Vector3(c, .2f, c));
            var ceiling = Asset("CatCeiling"); Box(ceiling, new Vector3(-c / 2, .1f, c / 2), new Vector3(c, .2f, c));
            var wall = Asset("CatWall"); Box(wall, new Vector3(-c / 2, c / 2, 0), new Vector3(c, c, .3f));
            var frame = Asset("CatDoorFrame");
            // A 2 m arch: room for a carried relic to follow its holder through.
            Box(frame, new Vector3(-c + .75f, c / 2, 0), new Vector3(1.5f, c, .3f));
            // The two 1.5 m posts fill x from -c to -c + 1.5 and from -1.5 to 0, leaving an
            // opening c - 3 m wide; the 2 m lintel, centred on it, fills the top 1.4 m from c -
            // 1.4 up to c.
            Box(frame, new Vector3(-.75f, c / 2, 0), new Vector3(1.5f, c, .3f));
            Box(frame, new Vector3(-c / 2, c - .7f, 0), new Vector3(2f, 1.4f, .3f));
            // The stair slab spans x from 0 to c and z from 0 to 1, on the other side of the pivot
            // from the floor.
            var stairs = Asset("CatStairs"); Box(stairs, new Vector3(c / 2, -.1f, .5f), new Vector3(c, .2f, 1f));
            var exitDoor = Asset("CatExitDoor"); Blank(exitDoor);
            var torch = Asset("CatTorch"); Blank(torch);
            // The crypt entrance is a 3 by 3 m slab lying between 1.4 and 1.6 m up; the exit door
            // and the torch above it have no collider.
            var entrance = Asset("CryptEntrance"); Box(entrance, new Vector3(0, 1.5f, 0), new Vector3(3f, .2f, 3f));
            var prop = Asset("CatProp"); Box(prop, new Vector3(0, .4f, 0), new Vector3(.8f, .8f, .8f));
            // Floors, walls and props each get a one-element array, and wallProps an empty array
            // rather than null.
            kit.floors = new[] { floor }; kit.walls = new[] { wall }; kit.ceiling = ceiling;
            kit.doorFrame = frame; kit.stairs = stairs; kit.exitDoor = exitDoor; kit.torch = torch;
            kit.entrance = entrance; kit.props = new[] { prop }; kit.wallProps = new GameObject[0];
            return kit;
        }
    }
}
