// The Manor scene, built plainly in code: a yard, a house of six rooms on one floor (box colliders on the
// Env layers, doors (one secret, opened by a bust), mirrors, lights), its copy for the Other Side at z+2000, the
// carriage with its zone, spawns and bell, the spot lists, the boss altar, the directors, the HUD, the camera and
// the NavMeshSurface.
using System.Collections.Generic;
using LorlaRia;
using Unity.AI.Navigation;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Host
{
    public static class Manor
    {
        // The house spans x 0..90, z 0..20; rooms split every 15 m; the ceiling is 3.2 m up. Six rooms give the
        // trailer its seven far-apart spots.
        const int Rooms = 6;
        const float Length = Rooms * 15f, Depth = 20f, Height = 3.2f, Wall = 0.3f, DoorWidth = 1.6f;
        // The secret doorway: a second opening in the last inner wall, away from its middle one, where no walk goes.
        const float SecretX = (Rooms - 1) * 15f, SecretZ = 16f;

        public static void Build()
        {
            var scene = new GameObject("Manor");
            scene.SetActive(false);
            var level = Prefabs.Child(scene.transform, "Level", Vector3.zero);
            Geometry(level.transform, Vector3.zero);
            Geometry(Prefabs.Child(scene.transform, "OtherSideCopy", Vector3.zero).transform, OtherSide.Offset);
            var doors = new List<Door> { MakeDoor(level.transform, new Vector3(5f, 0, 0), 0) };
            for (int i = 1; i < Rooms; i++) doors.Add(MakeDoor(level.transform, new Vector3(i * 15f, 0, Depth / 2), 90));
            // The secret door comes after the others; the bust beside it, against the wall, opens it.
            var secret = MakeDoor(level.transform, new Vector3(SecretX, 0, SecretZ), 90);
            secret.secret = true;
            doors.Add(secret);
            var bust = Prefabs.Child(level.transform, "Bust", new Vector3(SecretX - .4f, 0, SecretZ + 2.4f));
            Prefabs.Box(bust, Vector3.up * .85f, new Vector3(.4f, 1.7f, .4f));
            Prefabs.Blank(bust);
            bust.AddComponent<SecretButton>().doorIndex = doors.Count - 1;
            // Four mirrors: a night opens three, so one stays closed (the cine films Morwen's name in a closed one).
            foreach (var x in new[] { 14.8f, 29.8f, 44.8f, 59.8f })
            {
                var m = Prefabs.Child(level.transform, "Mirror", new Vector3(x, 1.6f, 4f));
                m.transform.rotation = Quaternion.Euler(0, -90, 0);
                Prefabs.Blank(m);
                m.AddComponent<Mirror>();
            }
            for (int i = 0; i < Rooms; i++)
            {
                var l = Prefabs.Child(level.transform, "RoomLight", new Vector3(i * 15f + 7.5f, 2.9f, 10f)).AddComponent<Light>();
                l.type = LightType.Point; l.range = 10f; l.intensity = 1.5f;
            }
            var moon = Prefabs.Child(scene.transform, "Moon", new Vector3(0, 30, 0)).AddComponent<Light>();
            moon.type = LightType.Directional; moon.intensity = 0.3f;
            moon.transform.rotation = Quaternion.Euler(50, 30, 0);

            var carriage = Carriage(scene.transform);
            var spots = Prefabs.Child(scene.transform, "Spots", Vector3.zero).transform;
            var relicSpots = new List<Transform>();
            for (int room = 0; room < Rooms; room++)
                foreach (var (x, z) in new[] { (3f, 3f), (11f, 4f), (4f, 16f), (12f, 17f), (8f, 12f) })
                    relicSpots.Add(Spot(spots, "RelicSpot", new Vector3(room * 15f + x, 0, z)));
            var bigSpots = new[] { Spot(spots, "BigSpot", new Vector3(22f, 0, 6f)), Spot(spots, "BigSpot", new Vector3(38f, 0, 14f)) };
            var monsterSpots = new List<Transform>();
            // Two in the front rooms, within reach of the yard before the house (the chat's !possuir looks 9-18 m out).
            foreach (var (x, z) in new[] { (36f, 5f), (41f, 15f), (50f, 4f), (56f, 16f), (52f, 10f), (33f, 12f), (8f, 9f), (20f, 14f) })
                monsterSpots.Add(Spot(spots, "MonsterSpot", new Vector3(x, 0, z)));
            var outdoor = new[] { Spot(spots, "Outdoor", new Vector3(-35f, 0, 35f)), Spot(spots, "Outdoor", new Vector3(50f, 0, 45f)),
                Spot(spots, "Outdoor", new Vector3(-40f, 0, -45f)), Spot(spots, "Outdoor", new Vector3(55f, 0, -40f)) };

            var gd = Director<GameDirector>(scene.transform, "GameDirector");
            gd.playerPrefab = Prefabs.Player; gd.carriage = carriage;
            gd.relicSpots = relicSpots.ToArray(); gd.bigSpots = bigSpots;
            gd.monsterSpots = monsterSpots.ToArray(); gd.outdoorSpots = outdoor;
            gd.relicPrefabs = Prefabs.Relics; gd.pianoPrefab = Prefabs.Piano;
            gd.monsterPrefabs = Prefabs.Monsters; gd.keyPrefab = Prefabs.Key;
            Director<EntityDirector>(scene.transform, "EntityDirector");
            Director<DoorSystem>(scene.transform, "DoorSystem").doors = doors.ToArray();
            Director<ChatDirector>(scene.transform, "ChatDirector");
            Director<HouseReactions>(scene.transform, "HouseReactions");
            var boss = Director<BossNight>(scene.transform, "BossNight");
            boss.altar = Spot(spots, "Altar", new Vector3(3f, 0, 10f));
            boss.circles = new[] { Spot(spots, "Circle", new Vector3(2f, 0, 8f)), Spot(spots, "Circle", new Vector3(5f, 0, 10f)), Spot(spots, "Circle", new Vector3(2f, 0, 12f)) };

            Prefabs.Child(scene.transform, "HouseLights", Vector3.zero).AddComponent<HouseLights>();
            Prefabs.Child(scene.transform, "Ambience", Vector3.zero).AddComponent<Ambience>();
            var volume = Prefabs.Child(scene.transform, "PostFX", Vector3.zero).AddComponent<Volume>();
            volume.profile.Add<ColorAdjustments>();
            var cam = Scenes.MainCamera(carriage.spawns[0].position + Vector3.up * 1.6f);
            cam.transform.SetParent(scene.transform, true);
            Prefabs.Child(cam.transform, "ViewModelCam", Vector3.zero).AddComponent<Camera>();
            cam.gameObject.AddComponent<ScreenFX>();
            Prefabs.Child(scene.transform, "Hud", Vector3.zero).AddComponent<Hud>();

            var surface = level.AddComponent<NavMeshSurface>();
            surface.collectObjects = CollectObjects.Children;
            surface.useGeometry = NavMeshCollectGeometry.PhysicsColliders;
            scene.SetActive(true);
            surface.BuildNavMesh();
        }

        static Transform Spot(Transform parent, string name, Vector3 at) => Prefabs.Child(parent, name, at).transform;

        static T Director<T>(Transform parent, string name) where T : NetworkBehaviour
        {
            var go = Prefabs.Child(parent, name, Vector3.zero);
            go.AddComponent<NetworkObject>();
            return go.AddComponent<T>();
        }

        static void Slab(Transform parent, string name, Vector3 min, Vector3 max)
        {
            var go = Prefabs.Child(parent, name, Vector3.zero);
            Prefabs.Box(go, (min + max) * 0.5f, max - min);
        }

        /// <summary>The yard, the house shell and its inner walls, each doorway left open for a Door.</summary>
        static void Geometry(Transform root, Vector3 o)
        {
            Slab(root, "Yard", o + new Vector3(-60, -1, -60), o + new Vector3(Length + 20, 0, 70));
            Slab(root, "Ceiling", o + new Vector3(0, Height, 0), o + new Vector3(Length, Height + .2f, Depth));
            // Front wall, with the entrance at x 5.
            Slab(root, "WallFront", o + new Vector3(0, 0, -Wall), o + new Vector3(5 - DoorWidth / 2, Height, 0));
            Slab(root, "WallFront", o + new Vector3(5 + DoorWidth / 2, 0, -Wall), o + new Vector3(Length, Height, 0));
            Slab(root, "WallBack", o + new Vector3(0, 0, Depth), o + new Vector3(Length, Height, Depth + Wall));
            Slab(root, "WallLeft", o + new Vector3(-Wall, 0, 0), o + new Vector3(0, Height, Depth));
            Slab(root, "WallRight", o + new Vector3(Length, 0, 0), o + new Vector3(Length + Wall, Height, Depth));
            for (int i = 1; i < Rooms; i++)
            {
                float x = i * 15f;
                Slab(root, "WallInner", o + new Vector3(x - Wall / 2, 0, 0), o + new Vector3(x + Wall / 2, Height, Depth / 2 - DoorWidth / 2));
                float end = x == SecretX ? SecretZ - DoorWidth / 2 : Depth;
                Slab(root, "WallInner", o + new Vector3(x - Wall / 2, 0, Depth / 2 + DoorWidth / 2), o + new Vector3(x + Wall / 2, Height, end));
                if (x == SecretX) Slab(root, "WallInner", o + new Vector3(x - Wall / 2, 0, SecretZ + DoorWidth / 2), o + new Vector3(x + Wall / 2, Height, Depth));
            }
        }

        /// <summary>A door hinged at one side of its doorway; its leaf is a child box collider.</summary>
        static Door MakeDoor(Transform parent, Vector3 center, float yaw)
        {
            var rot = Quaternion.Euler(0, yaw, 0);
            var go = Prefabs.Child(parent, "Door", center - rot * Vector3.right * (DoorWidth / 2));
            go.transform.rotation = rot;
            var leaf = Prefabs.Child(go.transform, "Leaf", Vector3.zero);
            // 2.2 m tall: its centre stands 1.1 m up, where the anomaly doors look for the floor beside it.
            Prefabs.Box(leaf, new Vector3(DoorWidth / 2, 1.1f, 0), new Vector3(DoorWidth, 2.2f, .08f));
            Prefabs.Blank(leaf);
            return go.AddComponent<Door>();
        }

        /// <summary>The carriage in the yard: the delivery zone with four spawns, the coach and its bell with its light.</summary>
        static Carriage Carriage(Transform parent)
        {
            var go = Prefabs.Child(parent, "Carriage", new Vector3(5f, 0, -12f));
            var c = go.AddComponent<Carriage>();
            c.zone = Prefabs.Box(Prefabs.Child(go.transform, "Zone", Vector3.zero), Vector3.up * 1.5f, new Vector3(5f, 3f, 4f), true);
            // The spawns stand in the zone facing the coach box, near enough to ring the bell with E.
            c.spawns = new Transform[4];
            for (int i = 0; i < 4; i++) c.spawns[i] = Spot(go.transform, "Spawn", new Vector3(-1.8f + 1.2f * i, 0.1f, 0.5f));
            var coach = Prefabs.Child(go.transform, "Coach", new Vector3(0, 0, 3f));
            Prefabs.Box(coach, Vector3.up, new Vector3(5f, 2f, 1.6f));
            Prefabs.Blank(coach);
            var marker = go.AddComponent<CarriageMarker>();
            marker.bell = Spot(go.transform, "Bell", new Vector3(0, 2.6f, 3f));
            marker.bellLight = Prefabs.Child(marker.bell, "BellLight", Vector3.zero).AddComponent<Light>();
            marker.bellLight.type = LightType.Point;
            return c;
        }
    }
}
