/*
 * Mixes house ambience and music on AudioSources added to this GameObject. Update eases a 0–1
 * indoor factor from an upward raycast above the main camera, crossfades interior, wind and rain
 * by it, then calls Music. Music never stops the three night loops and only moves their volumes,
 * while the phase source swaps its clip only when the chosen track id changes. The static Rain and
 * Override fields are read on every frame.
 */
using Unity.Netcode;
using UnityEngine;

namespace LorlaRia
{
    /// <summary>
    /// Background music and interior ambience, driven by the run phase and the player's danger:
    /// shop -> loja; night -> perseguição/tensão/calma (by closest monster and whether it hunts the player);
    /// recap -> recap; game over -> derrota; victory -> vitória. If a song is missing, silence — no fallbacks.
    /// </summary>
    public class Ambience : MonoBehaviour
    {
        /// <summary>
        /// Interior and wind volumes are rewritten from mix on each Update that finds a main
        /// camera, so their starting volumes matter only until then; rain instead eases from its
        /// current volume.
        /// </summary>
        AudioSource inside, outside, rain;
        AudioSource calm, tense, chase, phase;
        /// <summary>
        /// Id of the track loaded on phase, or null; compared with each frame's choice so the clip
        /// is restarted only when the choice changes.
        /// </summary>
        string phaseId;
        float mix; // smoothed interior factor

        void Start()
        {
            inside = Loop("amb_casa", .35f);
            outside = Loop("amb_vento", 0);
            rain = Loop("amb_chuva", 0);
            calm = Loop("musica_casa_calma", 0);
            tense = Loop("musica_casa_tensao", 0);
            chase = Loop("musica_casa_perseguicao", 0);
            phase = gameObject.AddComponent<AudioSource>();
            phase.loop = true; phase.spatialBlend = 0;
        }

        AudioSource Loop(string id, float vol)
        {
            var c = Sfx.Get(id);
            var a = gameObject.AddComponent<AudioSource>();
            a.clip = c; a.loop = true; a.volume = vol; a.spatialBlend = 0;
            // When the clip is missing the source is still returned, so volume updates keep
            // working, but it stays silent for good.
            if (c) a.Play();
            return a;
        }

        public static bool Rain;
        public static string Override; // null or empty = automatic

        void Update()
        {
            var cam = Camera.main;
            if (!cam) return;
            bool up = Physics.Raycast(cam.transform.position, Vector3.up, 12f, Layers.Env, QueryTriggerInteraction.Ignore);
            mix = Mathf.MoveTowards(mix, up ? 1 : 0, Time.deltaTime * .5f);
            inside.volume = .35f * mix * Settings.SfxVol;
            outside.volume = .45f * (1 - mix) * Settings.SfxVol;
            // Rain is quieter indoors: 0.35 against 0.6 outside, scaled by the effects volume,
            // fading to 0 when Rain is off.
            rain.volume = Mathf.MoveTowards(rain.volume, Rain ? (mix > .5f ? .35f : .6f) * Settings.SfxVol : 0, Time.deltaTime * .3f);
            Music();
        }

        void Music()
        {
            var gd = GameDirector.I;
            var local = PlayerController.Local;
            string phaseTrack = null;
            float toCalm = 0, toTense = 0, toChase = 0;
            if (gd)
            {
                switch (gd.CurPhase.Value)
                {
                    case Phase.Shop: phaseTrack = "musica_loja"; break;
                    case Phase.Recap: phaseTrack = "musica_recap"; break;
                    case Phase.GameOver: phaseTrack = "musica_final_derrota"; break;
                    case Phase.Victory: phaseTrack = "musica_final_vitoria"; break;
                    case Phase.Night:
                        if (!string.IsNullOrEmpty(Override)) phaseTrack = Override;
                        else if (gd.IsFinale) phaseTrack = "musica_aldric";
                        else
                        {
                            // With no monsters or no local player, closest stays 99, which is past
                            // 16, so the calm loop is chosen.
                            float closest = 99f; bool hunting = false;
                            if (local) foreach (var m in Monster.All)
                                {
                                    closest = Mathf.Min(closest, Vector3.Distance(m.transform.position, local.transform.position));
                                    if (m.IsHunting && m.Target.Value == local.OwnerClientId) hunting = true;
                                }
                            // Chase outranks tension: a monster 10 units away that hunts someone
                            // else gives toTense 0.4, while one hunting this client gives toChase
                            // 0.55.
                            if (hunting) toChase = .55f;
                            else if (closest < 16f) toTense = .4f;
                            else toCalm = .3f;
                        }
                        break;
                }
            }
            // smooth crossfades between the three night loops
            float spd = Time.deltaTime * .6f, mv = Settings.MusicVol;
            calm.volume = Mathf.MoveTowards(calm.volume, toCalm * mv, spd);
            tense.volume = Mathf.MoveTowards(tense.volume, toTense * mv, spd);
            // Chase fades at twice the rate, 1.2 per second instead of 0.6, so reaching 0.55 at
            // full music volume takes about half a second.
            chase.volume = Mathf.MoveTowards(chase.volume, toChase * mv, spd * 2);
            if (phaseTrack != phaseId)
            {
                phaseId = phaseTrack;
                phase.Stop();
                phase.clip = phaseTrack != null ? Sfx.Get(phaseTrack) : null;
                // Recap and both endings play once; every other phase track loops.
                phase.loop = phaseTrack != "musica_recap" && phaseTrack != "musica_final_derrota" && phaseTrack != "musica_final_vitoria";
                // Volume is set only at the switch, so a MusicVol change reaches the phase track
                // with the next track change.
                phase.volume = .45f * Settings.MusicVol;
                if (phase.clip) phase.Play();
            }
        }
    }
}
