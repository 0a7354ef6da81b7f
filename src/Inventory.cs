/*
 * Tracks how many of each shop tool a player holds and lets the owning player spend them. ToolInfo
 * pairs each tool index with an id string and display data. Inventory keeps one byte count per
 * tool in a NetworkList, which the server fills with zeros on spawn and which the Give, Consume
 * and Reset methods change only on the server. Each frame the owner swaps in a spare battery and
 * maps G, Q and T to Use, which checks the count, starts a cooldown and calls UseRpc. The other
 * Rpc methods play the matching sound, light or floor circle on every client and the host.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorlaRia
{
    public static class ToolInfo
    {
        // name, blurb, price, key, permanent
        public struct Info { public string name, desc, key; public int price, amount; public bool permanent; }
        /// <summary>
        /// Ids and All are parallel arrays indexed by the integer value of ToolId, eight entries
        /// each; the id string is what ViewModel.Show receives in Use.
        /// </summary>
        public static readonly string[] Ids = { "lanterna_forte", "sal", "pe_de_cabra", "camera_flash", "carrinho", "bateria", "sino", "chave" };
        /// <summary>
        /// The key letters match the G, Q and T bindings in Update; the entries with an empty key
        /// have no binding there.
        /// </summary>
        public static readonly Info[] All =
        {
            new Info { name = "Lanterna do Faroleiro", desc = "Feixe mais longo e forte. A bateria dura o dobro.", price = 150, amount = 1, permanent = true, key = "" },
            new Info { name=  "Sal Grosso", desc=  "Um círculo no chão. Monstro que pisa, recua.", price = 60, amount = 2, key = "G" },
            new Info { name = "Pé de Cabra", desc = "Abre portas trancadas e passagens secretas.",price = 80, amount = 1, permanent = true, key = "" },
            new Info { name = "Câmera de Flash", desc = "Atordoa o que estiver na frente. A Dama some.", price = 120, amount = 3, key = "Q" },
            new Info { name = "Carrinho de Mão", desc = "Precisa de uma mão a menos para o pesado.", price = 200, amount = 1, permanent = true, key = "" },
            new Info { name = "Bateria Extra", desc = "Troca sozinha quando a lanterna apaga.", price = 40, amount = 1, key = "" },
            new Info { name = "Sino de Mão", desc = "Joga um barulho longe. Os monstros vão ver.",price = 50, amount = 3, key = "T" },
            new Info { name = "Chave Mestra", desc = "Abre uma porta trancada. Achada na casa, não vendida.",  price = 0, amount = 1, key = "" },
        };
    }

    /// Counts per tool, held by the server.
    public partial class Inventory : NetworkBehaviour
    {
        /// <summary>
        /// One byte per tool, indexed by ToolId, so each count tops out at 255; it is created in
        /// Awake so the list exists before the object spawns.
        /// </summary>
        NetworkList<byte> counts;
        PlayerController pc;
        /// <summary>
        /// Time.time before which Update ignores tool keys.
        /// </summary>
        float nextUse;

        void Awake() { counts = new NetworkList<byte>(); pc = GetComponent<PlayerController>(); }

        public override void OnNetworkSpawn()
        {
            // Only the server fills the list, one zero per ToolInfo.All entry, and the Count check
            // stops a second spawn from appending another set.
            if (IsServer && counts.Count == 0)
                for (int i = 0; i < ToolInfo.All.Length; i++) counts.Add(0);
        }

        /// <summary>
        /// Reads 0 instead of throwing when the list is missing or shorter than the index, as
        /// before the server's entries have arrived.
        /// </summary>
        public int Has(ToolId t) => counts == null || counts.Count <= (byte)t ? 0 : counts[(int)t];
        /// <summary>
        /// Adds n and clamps to the byte range: 250 plus 10 stores 255, and a negative n can lower
        /// the count but never below 0; off the server nothing happens.
        /// </summary>
        public void GiveServer(ToolId t, int n = 1) { if (IsServer) counts[(int)t] = (byte)Mathf.Clamp(Has(t) + n, 0, 255); }
        /// <summary>
        /// Returns false with no change off the server or when the count is 0; otherwise removes
        /// exactly one.
        /// </summary>
        public bool ConsumeServer(ToolId t) { if (!IsServer || Has(t) == 0) return false; counts[(int)t]--; return true; }
        public void ResetServer() { if (IsServer) for (int i = 0; i < counts.Count; i++) counts[i] = 0; }

        [Rpc(SendTo.ClientsAndHost)]
        void BoughtRpc(string who, string item)
        {
            // The color tag is rich text, so the item name shows tinted in the toast.
            Hud.Toast(who + " comprou <color=#e3c06a>" + item + "</color>");
            Sfx.UI("entrega");
        }

        void Update()
        {
            // Battery swaps itself in if there is one.
            if (!IsOwner || !IsSpawned || !pc.Alive || PlayerController.ExternalControl) return;
            // This runs before the cursor, HUD and cooldown checks below, so an empty battery is
            // refilled even while a menu holds input.
            if (pc.Battery <= 0 && Has(ToolId.Bateria) > 0)
            {
                pc.RefillBattery(); UseRpc(ToolId.Bateria, pc.head.position, pc.head.forward);
                Hud.Toast("Bateria trocada.");
            }

            // Tool keys are read only with the cursor locked, no HUD blocking input and the
            // cooldown elapsed.
            var kb = Keyboard.current; if (kb == null || Cursor.lockState != CursorLockMode.Locked || Hud.BlocksInput || Time.time < nextUse) return;
            // If several keys go down in one frame, G wins over Q and Q over T.
            ToolId? use = kb.gKey.wasPressedThisFrame ? ToolId.Sal
                        : kb.qKey.wasPressedThisFrame ? ToolId.Camera
                        : kb.tKey.wasPressedThisFrame ? ToolId.Sino : (ToolId?)null;
            if (use != null) Use(use.Value);
        }

        public void Use(ToolId use)
        {
            // A missing tool still sets a 1 second cooldown, so holding or mashing the key shows
            // the toast at most once a second.
            if (Has(use) == 0) { Hud.Toast("Sem " + ToolInfo.All[(int)use].name + ". A loja abre depois da noite."); nextUse = Time.time + 1f; return; }
            // A successful use blocks the next key for 0.6 seconds.
            nextUse = Time.time + 0.6f;
            // The screen flash is shown only to the user, alongside the shared effect started by
            // UseRpc.
            if (use == ToolId.Camera) Hud.Flash();
            ViewModel.Show(ToolInfo.Ids[(int)use], 0.9f);
            UseRpc(use, pc.head.position, pc.head.forward);
        }

        [Rpc(SendTo.ClientsAndHost)]
        void SaltRpc(Vector3 at)
        {
            Sfx.At("sal", at, 0.8f, 15, 0.08f);
            // A flat white circle on the floor.
            var disc = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // Removing the collider keeps the disc from blocking players or objects.
            Object.Destroy(disc.GetComponent<Collider>());
            // Unity's default cylinder is 1 unit wide and 2 tall, so this scale gives a disc 5
            // units across and 0.02 thick; centred 0.02 above the point, it spans from 0.01 to
            // 0.03 over it.
            disc.transform.position = at + Vector3.up * 0.02f; disc.transform.localScale = new Vector3(5, 0.01f, 5);
            // Each use makes its own material, destroyed with the disc 30 seconds later.
            var m = new Material(Shader.Find("Universal Render Pipeline/Unlit")); m.SetColor("_BaseColor", new Color(.92f, .9f, .85f));
            // Assigning sharedMaterial uses m directly rather than an instance copy, so destroying
            // m is enough to release it.
            disc.GetComponent<Renderer>().sharedMaterial = m; Object.Destroy(disc, 30); Object.Destroy(m, 30);
            FX.Spawn("FX_Sparkles_Small_01", at + Vector3.up * 0.2f, 30);
        }

        [Rpc(SendTo.ClientsAndHost)]
        void FlashRpc(Vector3 at)
        {
            Sfx.At("camera_flash", at);
            // A point light of range 14 removed after 0.12 seconds, giving each client a brief
            // burst at the flash position.
            var lg = new GameObject("Flash").AddComponent<Light>();
            lg.transform.position = at; lg.type = LightType.Point; lg.range = 14; lg.intensity = 40; lg.color = new Color(.9f, .95f, 1f);
            Object.Destroy(lg.gameObject, .12f);
        }

        /// <summary>
        /// The bell only plays a positioned sound on each client.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)] void BellRpc(Vector3 at) { Sfx.At("sino_mao", at); }
    }
}
