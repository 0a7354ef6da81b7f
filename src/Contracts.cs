/*
 * Describes the optional diary contracts, each pairing a label with a loot reward. Available gates
 * some contracts by night, Done decides completion from counters on a GameDirector, and Line
 * builds the colored diary row from both. Done and Line read the director's values directly on
 * each call, so the result reflects whatever state it holds at that moment.
 */
namespace LorlaRia
{
    /// <summary>Bilhetes do diário pro espólio extra, além da cota. Bônus ×1,5 quando pedido.</summary>
    public static class Contracts
    {
        // (nome, espólio)
        public static readonly (string, int)[] All =
        {
            ("Ninguém morre esta noite", 200),
            ("Entregue 2 relíquias das catacumbas", 150),
            ("Entregue 1 relíquia do Outro Lado", 200),
            ("Bata a cota antes das 03:00", 200),
            ("Entregue a relíquia amaldiçoada", 150),
            ("Acerte a entidade no diário", 150),
            ("Entregue 10 relíquias", 120),
            ("Nenhuma relíquia quebra", 150),
        };

        /// <summary>
        /// Contracts 2 and 4 are offered only from night 2 onward; every other id returns true,
        /// including ids outside the table.
        /// </summary>
        public static bool Available(int id, int night)
        {
            switch (id)
            {
                case 2: return night >= 2;        // Outro Lado existe
                case 4: return night >= 2;        // Morwen entra
                default: return true;
            }
        }

        public static string Line(int id, GameDirector gd, bool bonus)
        {
            if (id < 0 || id >= All.Length) return "";
            // Integer math rounds the bonus down: 150 becomes 225, 200 becomes 300, and 120
            // becomes 180.
            int v = bonus ? All[id].Item2 * 3 / 2 : All[id].Item2;
            string p;
            switch (id)
            {
                case 0: p = gd.DeathsNight.Value == 0 ? "" : " <color=#ff2b3d>falhou</color>"; break;
                case 1: p = $" ({UnityEngine.Mathf.Min(gd.CatDelivered.Value, 2)}/2)"; break;
                case 2: p = $" ({UnityEngine.Mathf.Min(gd.OtherDelivered.Value, 1)}/1)"; break;
                // A negative QuotaAt adds no suffix, a value from 0 to 300 also adds none, and
                // anything above 300 is marked as failed.
                case 3: p = gd.QuotaAt.Value < 0 ? "" : gd.QuotaAt.Value <= 300 ? "" : " <color=#ff2b3d>falhou</color>"; break;
                case 4: p = gd.CursedDelivered.Value ? "" : ""; break;
                case 6: p = $" ({UnityEngine.Mathf.Min(gd.CountDelivered.Value, 10)}/10)"; break;
                case 7: p = gd.Broken.Value == 0 ? "" : " <color=#ff2b3d>falhou</color>"; break;
                default: p = ""; break;
            }
            // Done is called with end false here, so contracts 0, 5 and 7, which need end true,
            // never get the check mark in this row even when they will count at the end.
            return (Done(id, gd, false) ? "<color=#e3c06a>✓</color> " : "· ") + All[id].Item1 + p +
                   $"  <color=#e3c06a>+{v} de espólio</color>";
        }

        public static bool Done(int id, GameDirector gd, bool end)
        {
            switch (id)
            {
                case 0: return end && gd.DeathsNight.Value == 0;
                case 1: return gd.CatDelivered.Value >= 2;
                case 2: return gd.OtherDelivered.Value >= 1;
                case 3: return gd.QuotaAt.Value >= 0 && gd.QuotaAt.Value <= 300;
                case 4: return gd.CursedDelivered.Value;
                case 5: return end && gd.EntityRight;
                case 6: return gd.CountDelivered.Value >= 10;
                case 7: return end && gd.Broken.Value == 0;
            }
            return false;
        }
    }
}
