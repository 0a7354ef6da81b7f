/*
 * Builds the diary screen in one pass as UIKit images and texts under a stretched root, reading
 * the player's state from Progress and the static tables in Bestiary and Entities. Build first
 * lays out a header with family level, title, an optional record and an XP bar. It then lays out
 * three card grids, for monsters, entities and family perks, each under a Section heading. Seen or
 * unlocked state only changes colours, alpha and placeholder text, and the shown code never
 * refreshes the cards after Build returns. The root it returns also holds a back button that calls
 * onBack.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.Events;

namespace LorlaRia
{
    // The diary. Three sections: the monsters (seen or not), the era's entities
    // you know about, and what the family has unlocked by level.
    public static class BestiaryPanel
    {
        public static RectTransform Build(Transform canvas, UnityAction onBack)
        {
            // TL is both anchor and pivot at the top-left, so every card position is an offset
            // from the panel's top-left corner, with y going negative downward.
            var TL = new Vector2(0f, 1f);
            var root = UIKit.Stretch(canvas, "Bestiary");
            var bg = root.gameObject.AddComponent<Image>();
            bg.sprite = UIKit.White;
            bg.color = new Color(0.035f, 0.02f, 0.025f, 0.96f);

            UIKit.Text(root, "Title", "BESTIÁRIO", UIKit.Fell, 64, UIKit.GoldHi,
                new Vector2(.5f, 1f), new Vector2(0, -28), new Vector2(1200, 80), TextAlignmentOptions.Center, new Vector2(.5f, 1f));

            int lvl = Progress.Level;
            UIKit.Text(root, "Family",
                $"Família Vane · nível {lvl} · <i>{Progress.Title(lvl)}</i>" +
                (Progress.Record > 0 ? $"    ·    Recorde da Casa Infinita: <color=#b47cff>{Progress.Record} noites</color>" : ""),
                UIKit.Garamond, 26, UIKit.Parchment,
                new Vector2(.5f, 1f), new Vector2(0, -100), new Vector2(1800, 36), TextAlignmentOptions.Center, new Vector2(.5f, 1f));

            // XP bar
            UIKit.Img(root, "XpBg", UIKit.A(UIKit.Parchment, .15f),
                new Vector2(.5f, 1f), new Vector2(0, -142), new Vector2(600, 8), new Vector2(.5f, 1f));
            // The fill is anchored at top centre but pivoted at its left edge and starts at x
            // -300, so it grows rightward from the left end of the 600-wide background; LevelFrac
            // 0.25 gives a 150-wide fill.
            UIKit.Img(root, "XpFill", UIKit.GoldHi,
                new Vector2(.5f, 1f), new Vector2(-300, -142), new Vector2(600 * Progress.LevelFrac, 8), new Vector2(0, 1));
            // The right-hand number is XpFor(lvl + 1), the threshold for the next level rather
            // than the current one.
            UIKit.Text(root, "XpT", $"{Progress.Xp} / {Progress.XpFor(lvl + 1)} XP", UIKit.Mono, 15, UIKit.A(UIKit.Parchment, .6f),
                new Vector2(.5f, 1f), new Vector2(400, -134), new Vector2(200, 22), TextAlignmentOptions.Left, new Vector2(.5f, 1f));

            // ---- monsters ----
            Section(root, "MONSTROS", new Vector2(60, -160));
            for (int i = 0; i < Bestiary.Monsters.Length; i++)
            {
                var (name, rule, _) = Bestiary.Monsters[i];
                bool seen = Progress.SeenMonster(i);
                // Four columns 312 apart (a 300-wide card plus a 12 gap) and rows 318 apart; i = 5
                // lands in column 1, row 1, at (372, -512).
                var pos = new Vector2(60 + (i % 4) * 312, -194 - (i / 4) * 318);
                var card = UIKit.Img(root, "M" + i, new Color(.11f, .05f, .06f, .95f), TL, pos, new Vector2(300, 306), TL);
                // This thin gold strip sits on the card's bottom edge and is dimmer while the
                // monster is unseen.
                UIKit.Img(card.transform, "Line", UIKit.A(UIKit.Gold, seen ? .7f : .25f), new Vector2(.5f, 0), Vector2.zero, new Vector2(300, 2), new Vector2(.5f, 0));

                // The portrait is a hand-drawn sprite at Assets/Resources/UI/Bestiary/m{i}.png.
                // Miss it and the portrait stays empty, never a broken image.
                var art = Resources.Load<Sprite>("UI/Bestiary/m" + i);
                // An unseen monster still gets its portrait, tinted to a near-black silhouette
                // instead of hidden.
                var icon = UIKit.Icon(card.transform, art, new Vector2(.5f, 1), new Vector2(0, -6), 150,
                    seen ? Color.white : new Color(0, 0, 0, .92f), new Vector2(.5f, 1));
                if (!art)
                    icon.GetComponent<Graphic>().color = new Color(0f, 0f, 0f, 0f);   // undrawn: just the name
                UIKit.Text(card.transform, "Name", seen ? name : "???", UIKit.Fell, 28, seen ? UIKit.GoldHi : UIKit.A(UIKit.Parchment, .4f),
                    new Vector2(.5f, 1), new Vector2(0, -158), new Vector2(284, 36), TextAlignmentOptions.Center, new Vector2(.5f, 1));
                UIKit.Text(card.transform, "Rule", seen ? rule : "<i>Ainda não apareceu para a família.</i>", UIKit.Garamond, 20, UIKit.A(UIKit.Parchment, seen ? .85f : .4f),
                    new Vector2(.5f, 1), new Vector2(0, -196), new Vector2(276, 76), TextAlignmentOptions.Top, new Vector2(.5f, 1));
                // Deaths is read for every monster but only shown on seen cards, where zero reads
                // "nunca te pegou".
                int d = Progress.Deaths(i);
                if (seen)
                    UIKit.Text(card.transform, "Deaths", d > 0 ? $"te pegou {d}×" : "nunca te pegou", UIKit.Mono, 15,
                        d > 0 ? UIKit.Ember : UIKit.A(UIKit.Moon, .8f), new Vector2(.5f, 0), new Vector2(0, 10), new Vector2(276, 22), TextAlignmentOptions.Center, new Vector2(.5f, 0));
            }

            // ---- the era's entities ----
            Section(root, "ENTIDADES DA NOITE", new Vector2(60, -838));
            for (int i = 0; i < Entities.Names.Length; i++)
            {
                bool seen = Progress.SeenEntity(i);
                // Same four columns as the monsters, with a 92 row pitch for the 84-high cards,
                // starting just below the section label at -838.
                var pos = new Vector2(60 + (i % 4) * 312, -870 - (i / 4) * 92);
                var card = UIKit.Img(root, "E" + i, new Color(.08f, .05f, .10f, .95f), TL, pos, new Vector2(300, 84), TL);
                string clues = "";
                // Evidence names are joined with " · ", with no separator before the first; each
                // clue is cast to byte to index EvidenceNames, and unseen entities keep an empty
                // string.
                if (seen) foreach (var c in Entities.Clues[i]) clues += (clues.Length > 0 ? " · " : "") + Entities.EvidenceNames[(byte)c];
                UIKit.Text(card.transform, "T", seen
                    ? $"<font=\"Fell\"><size=125%><color=#b47cff>{Entities.Names[i]}</color></size></font>  {Entities.Hints[i]}\n<size=85%><color=#8fa8c8>{clues}</color></size>"
                    : "<color=#ffffff66>??? · descubra no diário da carroça</color>", UIKit.Garamond, 17, UIKit.Parchment,
                    TL, new Vector2(10, -6), new Vector2(282, 74), TextAlignmentOptions.TopLeft, TL);
            }

            // ---- perks ----
            var gx = new Vector2(1340, -160);
            Section(root, "DESBLOQUEIOS DA FAMÍLIA", gx);
            UIKit.Text(root, "PerksNote", "<i>Valem para todo mundo quando você hospeda.</i>", UIKit.Garamond, 19, UIKit.A(UIKit.Parchment, .55f),
                TL, gx + new Vector2(0, -30), new Vector2(520, 26), TextAlignmentOptions.Left, TL);
            for (int i = 0; i < Progress.Perks.Length; i++)
            {
                var (need, name, desc) = Progress.Perks[i];
                // A perk counts as unlocked once the current level reaches its need, including
                // equality.
                bool got = lvl >= need;
                // Perks form a single column at gx, 112 apart for 102-high cards.
                var pos = gx + new Vector2(0, -66 - i * 112);
                var card = UIKit.Img(root, "P" + i, new Color(.11f, .05f, .06f, got ? .95f : .6f), TL, pos, new Vector2(520, 102), TL);
                UIKit.Text(card.transform, "L", got ? "✓" : $"nv {need}", UIKit.Fell, got ? 40 : 24, got ? UIKit.GoldHi : UIKit.A(UIKit.Parchment, .45f),
                    new Vector2(0, .5f), new Vector2(12, 0), new Vector2(70, 60), TextAlignmentOptions.Center, new Vector2(0, .5f));
                UIKit.Text(card.transform, "T", $"<font=\"Fell\"><size=130%>{name}</size></font>\n{desc}", UIKit.Garamond, 20,
                    UIKit.A(UIKit.Parchment, got ? .95f : .45f), TL, new Vector2(92, -10), new Vector2(416, 86), TextAlignmentOptions.TopLeft, TL);
            }

            // The label is overwritten after Make so the Esc hint can be added at a smaller size.
            var back = TitleItem.Make(root, "VOLTAR", new Vector2(1360, -990), 38, false, onBack);
            back.Label.text = "VOLTAR  <size=60%>[Esc]</size>";
            return root;
        }

        /// <summary>
        /// Adds a 900-wide letter-spaced heading at pos and keeps no reference to it.
        /// </summary>
        static void Section(Transform root, string label, Vector2 pos)
        {
            // Same top-left anchor and pivot as TL in Build, so a section's pos lines up with the
            // cards below it.
            var a = new Vector2(0, 1);
            // The object name is "S_" plus the label, so two sections with the same label would
            // get the same name.
            var t = UIKit.Text(root, "S_" + label, label, UIKit.Garamond, 20, UIKit.A(UIKit.Gold, .95f), a, pos, new Vector2(900, 26), TextAlignmentOptions.Left, a);
            t.characterSpacing = 6f;
        }
    }
}
