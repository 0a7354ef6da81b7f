namespace LorlaRia
{
    /// <summary>
    /// Telemetria local da noite: alimenta o relatório de estatística.
    /// </summary>
    public class PlayerStats
    {
        public int delivered, relicDamage, deaths, hits;
        public float noise, chased;
        public string deathCause;
        /// <summary>
        /// Compare with -1 to tell whether a death happened this night.
        /// </summary>
        public float deathTime = -1f; // -1 = sem morte nesta noite

        public void ResetNight()
        {
            // Deaths is not reset here, so it carries over from one night to the next.
            delivered = relicDamage = hits = 0;
            noise = chased = 0f;
            deathCause = null;
            deathTime = -1f;
        }
    }
}
