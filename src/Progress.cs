/*
 * Keeps the player's persistent progression in PlayerPrefs under p_-prefixed keys: total XP, best
 * night, seen-monster and seen-entity bitmasks, and per-monster death counts. Level, level
 * fraction and title are not cached; they are derived from stored XP on every read. Static tables
 * hold titles, level perks and difficulty labels. The difficulty multipliers turn the lobby choice
 * into quota, speed, hearing, XP and battery scaling.
 */
using System;
using UnityEngine;

namespace LorlaRia
{
    /// <summary>O cofre da família Vane. Vive nos PlayerPrefs deste computador (cada um guarda o seu).</summary>
    public static class Progress
    {
        /// <summary>
        /// Read through Title by level minus one, so any level past the last entry keeps the final
        /// title.
        /// </summary>
        static readonly string[] Titles = { "Primo Distante", "Primo de Segundo Grau", "Herdeiro",
            "Caçador de Relíquias", "Exorcista Amador", "Tabelião Honorário", "Guardião da Mansão",
            "Lenda da Família Vane" };

        // Recompensas desbloqueáveis por nível.
        public static readonly (int level, string title, string desc)[] Perks =
        {
            (2, "Herança adiantada", "A campanha começa com 150 no cofre."),
            (3, "Kit do caçador", "Todos começam com 1 Sal Grosso e 1 Câmera de Flash."),
            (4, "Freguês da casa", "Loja do tabelião 15% mais barata."),
            (5, "Pilhas de reserva", "Todos começam com 1 Bateria Extra."),
            (6, "Bom de contrato", "Contratos pagam 50% a mais."),
        };

        public static readonly string[] DiffNames = { "AMADOR", "PROFISSIONAL", "PESADELO" };

        public static readonly string[] DiffDesc =
        {
            "Cota menor, monstros mais lentos. Pra quem tá chegando.  <color=#8fa8c8>XP ×0,7</color>",
            "O jogo como ele é.  <color=#8fa8c8>XP ×1</color>",
            "Cota maior, monstros rápidos e de ouvido fino, lanterna fraca, um monstro a mais.  <color=#ff6a7a>XP ×1,5</color>",
        };

        public static int Xp
        {
            get => PlayerPrefs.GetInt("p_xp", 0);
            private set { PlayerPrefs.SetInt("p_xp", value); PlayerPrefs.Save(); }
        }
        public static int Record
        {
            get => PlayerPrefs.GetInt("p_record", 0);
            private set { PlayerPrefs.SetInt("p_record", value); PlayerPrefs.Save(); }
        }

        /// <summary>
        /// Total XP needed to reach a level: 0 for level 1, 300 for level 2, 900 for 3 and 1800 for
        /// 4.
        /// </summary>
        public static int XpFor(int level) => 150 * level * (level - 1);
        public static int Level
        {
            // Counts up from level 1 while the stored XP still reaches the next threshold; with
            // 900 XP it stops at level 3, with 899 XP at level 2.
            get { int l = 1; while (Xp >= XpFor(l + 1)) l++; return l; }
        }
        public static float LevelFrac
        {
            // Position between the current and the next threshold, from 0 to 1; at 600 XP on level
            // 2 that is (600-300)/(900-300) = 0.5.
            get { int l = Level; return Mathf.InverseLerp(XpFor(l), XpFor(l + 1), Xp); }
        }
        public static string Title(int level) => Titles[Mathf.Clamp(level - 1, 0, Titles.Length - 1)];

        public static bool Has(int hostLevel, int perkLevel) => hostLevel >= perkLevel;

        /// <summary>Retorna os níveis que você GANHOU (pode ser mais de um).</summary>
        public static int AddXp(int amount)
        {
            int before = Level;
            // XP is clamped so it never drops below zero. The returned difference is the number of
            // thresholds crossed: 250 XP plus 700 moves from level 1 to level 3 and returns 2.
            Xp = Mathf.Max(0, Xp + amount);
            return Level - before;
        }

        public static bool TryRecord(int night)
        {
            // Only a strictly higher night is saved; equal or lower nights leave the record
            // unchanged and return false.
            if (night <= Record) return false;
            Record = night;
            return true;
        }

        // Registro do bestiário. Máscara de bits: o que já viu.
        public static bool SeenMonster(int kind) => (PlayerPrefs.GetInt("p_seen_m", 0) & (1 << kind)) != 0;
        public static void SeeMonster(int kind)
        { PlayerPrefs.SetInt("p_seen_m", PlayerPrefs.GetInt("p_seen_m", 0) | (1 << kind)); }

        public static bool SeenEntity(int type) => (PlayerPrefs.GetInt("p_seen_e", 0) & (1 << type)) != 0;
        public static void SeeEntity(int type)
        { PlayerPrefs.SetInt("p_seen_e", PlayerPrefs.GetInt("p_seen_e", 0) | (1 << type)); }

        public static int Deaths(int kind) => PlayerPrefs.GetInt("p_death_" + kind, 0);
        public static void Died(string cause)
        {
            for (int i = 0; i < Bestiary.Monsters.Length; i++)
            {
                // The cause must be an exact string match with a Cause entry; a cause that is not
                // in the table is ignored and nothing is saved.
                if (cause == Bestiary.Monsters[i].Cause)
                {
                    PlayerPrefs.SetInt("p_death_" + i, Deaths(i) + 1);
                    PlayerPrefs.Save();
                    return;
                }
            }
        }

        // Dificuldade escolhida NO LOBBY. Uma pra partida (sincronizada do host).
        public static float QuotaMul(Difficulty d) => d == Difficulty.Pesadelo ? 1.3f : d == Difficulty.Amador ? 0.75f : 1f;
        public static float SpeedMul(Difficulty d) => d == Difficulty.Pesadelo ? 1.15f : d == Difficulty.Amador ? 0.85f : 1f;
        public static float HearMul(Difficulty d) => d == Difficulty.Pesadelo ? 1.4f : d == Difficulty.Amador ? 0.8f : 1f; // Dama/Cega
        public static float XpMul(Difficulty d) => d == Difficulty.Pesadelo ? 1.5f : d == Difficulty.Amador ? 0.7f : 1f;
        /// <summary>
        /// Only Pesadelo scales the battery; every other difficulty uses 1.
        /// </summary>
        public static float BatteryMul(Difficulty d) => d == Difficulty.Pesadelo ? 1.6f : 1f;
    }
}
