using Unity.Netcode;
using UnityEngine;

namespace LorlaRia
{
    /// The server half of the tools: what each use does, and the shop.
    public partial class Inventory
    {
        [Rpc(SendTo.Server)]
        void UseRpc(ToolId t, Vector3 origin, Vector3 dir)
        {
            // The charge is spent here and only here, so a use the server refuses costs nothing.
            if (!ConsumeServer(t)) return;
            switch (t)
            {
                case ToolId.Sal:
                    // The circle goes at the user's feet and holds as long as the disc is drawn.
                    var at = transform.position;
                    GameDirector.I?.AddSalt(at, 30f);
                    SaltRpc(at);
                    break;
                case ToolId.Camera:
                    FlashRpc(origin + dir * .5f);
                    // The flash reaches as far as its light (14 m) in a cone ahead, never through
                    // walls. The lady screams, and her stun ends with her warped away.
                    foreach (var m in Monster.All)
                    {
                        Vector3 to = m.transform.position + Vector3.up * 1.3f - origin;
                        float d = to.magnitude;
                        if (d > 14f || Vector3.Angle(dir, to) > 35f) continue;
                        if (Physics.Raycast(origin, to / d, d, Layers.Env, QueryTriggerInteraction.Ignore)) continue;
                        m.Stun(3f, m.kind == MonsterKind.Dama);
                    }
                    break;
                case ToolId.Sino:
                    // The bell rings where it lands, up to 15 m ahead or just short of a wall,
                    // loud enough to pull the monsters away from the thrower.
                    var land = Physics.Raycast(origin, dir, out var hit, 15f, Layers.Env, QueryTriggerInteraction.Ignore)
                        ? hit.point - dir * .3f : origin + dir * 15f;
                    BellRpc(land);
                    Noise.Emit(land, 30f);
                    break;
            }
        }

        /// <summary>The shop: money is shared, and a permanent tool is sold only once.</summary>
        [Rpc(SendTo.Server)]
        public void BuyRpc(ToolId t)
        {
            var gd = GameDirector.I; var info = ToolInfo.All[(int)t];
            int price = gd.PriceOf(t);
            if (gd.Money.Value < price || (info.permanent && Has(t) > 0)) return;
            gd.Money.Value -= price;
            GiveServer(t, info.amount);
            BoughtRpc(pc.Name, info.name);
        }
    }
}
