// Builds what Unity's editor would have saved: the Menu scene, the Manor scene, the prefabs and the
// Resources the game loads by name. Everything is plain: colliders, transforms and the fields the game reads.
using LorlaRia;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Host
{
    public static class Scenes
    {
        static bool registered;
        static readonly string[] Narrator = { "graves_abertura", "graves_noite1", "graves_noite7", "graves_lua", "graves_tempestade",
            "graves_cota_batida", "graves_cota_batida2", "graves_cota_perdida", "graves_cota_perdida2", "graves_morte", "graves_ninguem", "graves_vitoria", "graves_morwen" };

        /// <summary>Registers the scenes and the Resources once per process.</summary>
        public static void Register()
        {
            if (registered) return;
            registered = true;
            Engine.RegisterScene(Session.MenuScene, BuildMenu);
            Engine.RegisterScene(Session.GameScene, Manor.Build);
            Prefabs.Build();
            var nm = new GameObject("NetworkManager");
            nm.transform.SetParent(Engine.AssetRoot.transform, false);
            nm.AddComponent<UnityTransport>();
            var manager = nm.AddComponent<NetworkManager>();
            foreach (var p in Prefabs.Networked) manager.Prefabs.Add(p);
            Resources.Register("NetworkManager", nm);
            Resources.Register("CatacombKit", Prefabs.CatacombKit);
            Resources.Register("UI/Skin", ScriptableObject.CreateInstance<UISkin>());
            // Silent placeholders for the narrator's lines: Sfx.Voice shows a subtitle only when it has a clip.
            foreach (var id in Narrator) Resources.Register("Audio/" + id + "/" + id, AudioClip.Create(id, 44100, 1, 44100, false));
        }

        /// <summary>The title scene: a camera and the MainMenu that builds itself in code.</summary>
        public static void BuildMenu()
        {
            MainCamera(new Vector3(0, 1.6f, 0));
            new GameObject("MainMenu").AddComponent<MainMenu>();
        }

        public static Camera MainCamera(Vector3 at)
        {
            var go = new GameObject("Main Camera");
            go.tag = "MainCamera";
            go.transform.position = at;
            go.AddComponent<AudioListener>();
            return go.AddComponent<Camera>();
        }
    }
}
