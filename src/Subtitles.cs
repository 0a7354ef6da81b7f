/*
 * Maps narrator line ids to their Portuguese subtitle text in one static dictionary, which is read
 * through For.
 */
using System.Collections.Generic;

namespace LorlaRia
{
    /// <summary>
    /// Única fonte das falas do locutor.
    /// </summary>
    public static class Subtitles
    {
        /// <summary>
        /// Keys are plain strings matched exactly and case-sensitively. Numbered variants such as
        /// graves_cota_batida2 are separate entries that For never chooses between on its own.
        /// Adding a line only needs a new key here.
        /// </summary>
        static readonly Dictionary<string, string> lines = new Dictionary<string, string>
        {
            ["graves_abertura"] = "Boa noite, herdeiros. Eu sou o Senhor Graves, tabelião da família Vane. A herança é de vocês… desde que paguem as dívidas da casa. Uma noite de cada vez.",
            ["graves_noite1"] = "Primeira noite. Levem tudo que tiver valor até a carroça. A carroça sai às seis. Ela não espera.",
            ["graves_cota_batida"] = "Cota batida. A família Vane está… levemente menos envergonhada.",
            ["graves_cota_batida2"] = "Pagaram. Eu anotei. Eu sempre anoto.",
            ["graves_cota_perdida"] = "Cota perdida. A casa fica com a diferença. E com vocês.",
            ["graves_cota_perdida2"] = "Que pena. Eu já tinha mandado fazer os retratos.",
            ["graves_loja"] = "Bem-vindos à minha humilde loja. Fiado, nunca.",
            ["graves_loja2"] = "Sal, lanternas, um carrinho que range. Tudo que um herdeiro precisa.",
            ["graves_loja3"] = "Comprem com sabedoria. Ou não comprem. Os mortos não gastam.",
            ["graves_morte"] = "Mais um para a galeria da família.",
            ["graves_ninguem"] = "Ninguém voltou para a carroça. Que noite produtiva.",
            ["graves_lua"] = "Lua cheia. Fiquem longe do jardim. Ou não. Não é da minha conta.",
            ["graves_tempestade"] = "Tempestade. Os trovões abafam a voz de vocês. Aproveitem enquanto dura.",
            ["graves_noite7"] = "A última noite. Lorde Aldric acordou. Boa sorte. Vocês vão precisar.",
            ["graves_vitoria"] = "A herança é de vocês. Parabéns. A casa vai sentir saudade.",
            ["graves_morwen"] = "Dizem que Lady Morwen responde a quem chama o nome dela três vezes diante de um espelho. Eu não chamaria.",
        };

        /// <summary>
        /// Unknown ids return null rather than throwing, so a caller must handle a missing line. An
        /// id with different casing, such as Graves_loja, also returns null.
        /// </summary>
        public static string For(string id) => lines.TryGetValue(id, out var s) ? s : null;
    }
}
