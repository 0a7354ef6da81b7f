using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LorlaRia
{
    // Todas as luzes da casa: blackout, flicker em área e religamento.
    // Não afeta as luzes do jogador (ele tem a lanterna).
    public class HouseLights : MonoBehaviour
    {
        public static HouseLights I;
        class Lamp { public Light light; public float baseI, seed, outUntil, flickerUntil; }
        readonly List<Lamp> lights = new();
        readonly List<(Light l, float intensity, Color color)> moons = new();
        float fogBase;
        float lightningUntil;
        NightMod current;

        void Awake()
        {
            // Single instance: a second HouseLights replaces this reference.
            I = this;
            // Lights are captured once at Awake; lights created later are never managed.
            foreach (var l in FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (l.type == LightType.Directional)
                {
                    // Directional lights are treated as moonlight, keeping their starting
                    // intensity and color to restore from.
                    moons.Add((l, l.intensity, l.color));
                    continue;
                }
                // Lanternas de mão e farol de trem não entram: a lanterna é o
                // único ponto de luz perto do jogador e não pode cair.
                if (l.GetComponentInParent<PlayerController>()) continue;
                if (l.GetComponentInParent<Carriage>()) continue;
                lights.Add(new Lamp { light = l, baseI = l.intensity, seed = Random.value * 100f });
            }
            fogBase = RenderSettings.fogDensity;
        }

        /// Estado visual do modo noite.
        public void ApplyNight(NightMod mod)
        {
            // Resets moons, fog and outages first so switching modes never stacks effects from the
            // previous mode.
            current = mod;
            foreach (var m in moons) { m.l.intensity = m.intensity; m.l.color = m.color; }
            RenderSettings.fogDensity = fogBase;
            foreach (var l in lights) l.outUntil = 0f;
            // Chuva só no modo tempestade.
            Ambience.Rain = mod == NightMod.Tempestade;
            switch (mod)
            {
                case NightMod.Apagao:
                    // 100000 seconds keeps the lights out for the whole night.
                    Blackout(100000f);
                    break;
                case NightMod.LuaCheia:
                    foreach (var m in moons)
                    { m.l.intensity = m.intensity * 2.4f; m.l.color = new Color(0.78f, 0.85f, 1f); }
                    break;
                case NightMod.Neblina:
                    RenderSettings.fogDensity = fogBase * 2.8f;
                    break;
            }
        }

        /// Clarão: pisca o luar, restaura e toca o trovão após o atraso.
        public void Lightning(float thunderDelay) => StartCoroutine(LightningCo(thunderDelay));
        IEnumerator LightningCo(float delay)
        {
            // Alternating flash/dark/flash durations: even indices flash at intensity 6, odd ones
            // return to base.
            float[] pattern = { 0.08f, 0.07f, 0.16f };
            for (int i = 0; i < pattern.Length; i++)
            {
                bool on = i % 2 == 0;
                foreach (var m in moons) m.l.intensity = on ? 6f : m.intensity;
                yield return new WaitForSeconds(pattern[i]);
            }
            // Restores the full-moon boost when that mode is active, otherwise the lightning would
            // drop it back to base.
            foreach (var m in moons) m.l.intensity = current == NightMod.LuaCheia ? m.intensity * 2.4f : m.intensity;
            yield return new WaitForSeconds(delay);
            Sfx.UI("trovao", 1f);
            ScreenFX.Shake(0.08f, 1.2f);
        }

        /// Derruba tudo por X segundos.
        public void Blackout(float seconds)
        {
            var until = Time.time + seconds;
            // Each light gets up to 2.5 extra seconds, so lights come back one by one instead of
            // all at once.
            foreach (var l in lights) l.outUntil = until + Random.Range(0f, 2.5f);
        }

        /// Quebra apenas o que estiver perto do ponto.
        public void BlackoutNear(Vector3 pos, float radius, float seconds)
        {
            // Squared distances avoid a square root; radius 5 compares against 25.
            foreach (var l in lights)
                if ((l.light.transform.position - pos).sqrMagnitude < radius * radius)
                    l.outUntil = Time.time + seconds;
        }

        /// Pisca em área sem desligar.
        public void Flicker(Vector3 pos, float radius, float seconds)
        {
            // Only sets a flicker window; an active outage still wins in Update because it is
            // checked first.
            foreach (var l in lights)
                if ((l.light.transform.position - pos).sqrMagnitude < radius * radius)
                    l.flickerUntil = Time.time + seconds;
        }

        void Update()
        {
            float now = Time.time;
            var cam = Camera.main;
            // Without a main camera, distances are measured from the origin.
            var camPos = cam ? cam.transform.position : Vector3.zero;
            for (int i = 0; i < lights.Count; i++)
            {
                var lamp = lights[i];
                if (!lamp.light) continue;
                // Luz distante não precisa piscar: só o que está perto.
                // One that an outage left at zero is still lit again once the outage ends.
                if ((lamp.light.transform.position - camPos).sqrMagnitude > 900f && now > lamp.outUntil && lamp.light.intensity > 0f) continue;
                float k;
                if (now < lamp.outUntil) k = 0f;
                else if (now < lamp.flickerUntil)
                    k = Mathf.PerlinNoise(lamp.seed, now * 25f) > 0.5f ? 1f : 0.05f;
                else
                    k = 0.85f + 0.15f * Mathf.PerlinNoise(lamp.seed, now * 3.5f);
                lamp.light.intensity = lamp.baseI * k;
            }
        }
    }
}
