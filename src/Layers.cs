/*
 * Names the physics layer indices, builds raycast masks from them and sets which layers never
 * collide.
 */
using UnityEngine;

namespace LorlaRia {
    public static class Layers {
        public const int Player = 8, Relic = 9, RelicHeld = 10, Monster = 11, Ghost = 12, ViewModel = 13;
        /// <summary>
        /// Clears layer 2 and every game-object layer, leaving only static scenery in the mask.
        /// </summary>
        public static readonly int Env = ~((1 << 2) | (1 << Player) | (1 << Relic) | (1 << RelicHeld) | (1 << Monster) | (1 << Ghost) | (1 << ViewModel));
        public static readonly int Interact = ~((1 << 2) | (1 << Player) | (1 << Ghost));
        public static void ApplyCollisionMatrix() {
            Physics.IgnoreLayerCollision(Player, RelicHeld, true);
            // Turns off collisions between Ghost and all 32 layers, including Ghost itself.
            for (int i = 0; i < 32; i++) Physics.IgnoreLayerCollision(Ghost, i, true);
        }
    }
}
