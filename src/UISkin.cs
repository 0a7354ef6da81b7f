using UnityEngine;

namespace LorlaRia
{
    /// <summary>The supplied illustrations, loaded from Resources and shared by every UI.</summary>
    public class UISkin : ScriptableObject
    {
        /// <summary>
        /// Every field is optional: UIKit checks each sprite before use and falls back to plain
        /// tinted rectangles.
        /// </summary>
        public Sprite panelFrame;    // sliced: carved frame border (outline-only)
        public Sprite panelBg;       // sliced: dark parchment chapa
        public Sprite button;        // sliced: gold frame, hollow middle
        public Sprite buttonBg;      // matching flat background
        public Sprite buttonAlt;     // alternative button frame art
        public Sprite buttonAltBg;   // flat filler that goes with it
        public Sprite header;
        /// <summary>
        /// These sprites are not read by UIKit; other UI code may use them as icons or bar parts.
        /// </summary>
        public Sprite ring, ringBg, barFrame, slot;
        public Sprite parchment, candles, skull, sliderHandle;
        public Sprite heart, key, eye, coin, clock, gear, headphones, picture, controls, camera;
        public Sprite soundOn, keycap, book;
    }
}
