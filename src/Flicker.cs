using UnityEngine;

namespace LorlaRia
{
    /// Oscilação de luz zero-alloc (Perlin) para trem, luminárias, tochas, lava.
    public class Flicker : MonoBehaviour
    {
        Light l;
        float baseI;
        float seed;

        void Awake()
        {
            // Needs a Light on the same object; Awake throws otherwise.
            l = GetComponent<Light>();
            baseI = l.intensity;
            seed = Random.value * 100f;
        }

        void Update()
        {
            // Intensity stays between 0.85× and 1.10× the starting value, since PerlinNoise
            // returns 0..1.
            l.intensity = baseI * (0.85f + 0.25f * Mathf.PerlinNoise(seed, Time.time * 3f));
        }
    }
}
