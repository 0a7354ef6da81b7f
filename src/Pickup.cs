using Unity.Netcode; using UnityEngine;
namespace LorlaRia
{
    // A spinning tool on the floor. A living player within 4 m who asks for it
    // gets it, and everyone is told who took it.
    public class Pickup : NetworkBehaviour
    {
        public ToolId gives = ToolId.Chave;
        public string label = "Chave Mestra";

        void Update() => transform.Rotate(0, 60 * Time.deltaTime, 0);

        [Rpc(SendTo.Server)]
        public void TakeRpc(RpcParams rp = default)
        {
            // An RPC can still arrive after Despawn. Without this check, two players could both
            // take the tool.
            if (!IsSpawned) return;
            // The sender is looked up on the server, so a client can only claim the tool for its
            // own player object.
            if (!NetworkManager.ConnectedClients.TryGetValue(rp.Receive.SenderClientId, out var c) || !c.PlayerObject) return;
            var p = c.PlayerObject.GetComponent<PlayerController>();
            // The server checks the 4 m range against its own positions.
            if (!p.Alive || Vector3.Distance(p.transform.position, transform.position) > 4f) return;
            p.Inv.GiveServer(gives);
            // The notice is sent before Despawn, and position and name travel as arguments, so
            // clients do not rely on this object still existing.
            TakenRpc(p.Name, transform.position);
            NetworkObject.Despawn();
        }

        [Rpc(SendTo.ClientsAndHost)]
        void TakenRpc(string who, Vector3 at)
        {
            Sfx.At("entrega", at, 0.6f); Hud.Toast($"{who} pegou a <color=#e3c06a>{label}</color>.");
        }
    }
}
