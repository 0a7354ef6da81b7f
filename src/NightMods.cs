/*
 * Maps each NightMod value to its display name and its Portuguese flavour text.
 */
namespace LorlaRia {
    public static class NightMods {
        /// <summary>
        /// The discard arm returns an empty string for any unlisted value, so callers get blank
        /// text instead of an exception.
        /// </summary>
        public static string Name(NightMod m) => m switch {
            NightMod.LuaCheia => "Lua Cheia", NightMod.Tempestade => "Tempestade",
            NightMod.Silenciosa => "Noite Silenciosa", NightMod.Apagao => "Apagão",
            NightMod.Banquete => "Banquete", NightMod.Neblina => "Neblina", _ => ""
        };
        public static string Desc(NightMod m) => m switch {
            NightMod.LuaCheia => "Lá fora dá pra ver tudo. E o Lobisomem também vê.",
            NightMod.Tempestade => "Os trovões escondem a voz de vocês. Aproveitem.",
            NightMod.Silenciosa => "Os monstros ouvem o dobro. Sussurrem.",
            NightMod.Apagao => "Nenhuma vela acende. Só as lanternas.",
            NightMod.Banquete => "Tudo vale o dobro. E tem mais gente à mesa.",
            NightMod.Neblina => "Não dá pra ver nada a dez passos.",
            _ => ""
        };
    }
}
