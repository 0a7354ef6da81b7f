/*
 * Holds the fixed monster table as one array of name, player tip and death-cause text, and
 * Progress.Died matches a death message against the Cause column to count deaths per monster.
 */
namespace LorlaRia
{
    /// <summary>
    /// A row's position is its index for the p_death_ counters in Progress, so reordering rows or
    /// editing a Cause string changes which counter a death lands in, or stops it from being
    /// counted.
    /// </summary>
    public static class Bestiary
    {
        // (nome, comportamento, como morre)
        public static readonly (string Name, string Tip, string Cause)[] Monsters =
        {
            ("Dama de Branco",
             "Odeia luz. Lanterna na cara dela e ela some.",
             "A Dama de Branco. Não acendeu a luz a tempo."),
            ("Armadura Viva",
             "Dorme até ouvir barulho. Fale baixo perto dela.",
             "A Armadura Viva. Falou alto demais."),
            ("O Mordomo",
             "Patrulha com uma vela e fecha portas. Vê longe.",
             "O Mordomo. Não estava na lista de convidados."),
            ("O Lobisomem",
             "Só caça ao ar livre, nas noites de lua cheia.",
             "O Lobisomem. Saiu da casa na lua cheia."),
            ("Ghoul da Parede",
             "Mora nas paredes. Ouviu arranhar? Saia dali ou ilumine.",
             "O Ghoul da Parede. Ficou de costas pra parede errada."),
            ("A Bruxa Cega",
             "Não vê nada. Só ouve vozes. Fiquem calados.",
             "A Bruxa Cega. Ela não te viu. Ela te ouviu."),
            ("Lorde Aldric",
             "O dono da maldição. Nada o atordoa. Fujam pela capela.",
             "Lorde Aldric. A herança cobrou."),
            ("O Demônio",
             "Do Outro Lado. Só anda quando ninguém olha. Não pisquem.",
             "O Demônio do Outro Lado. Alguém piscou."),
        };
    }
}
