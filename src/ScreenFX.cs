/*
 * Drives global post-process shader floats and camera shake from client-side state. Static methods
 * let any caller set hurt, glitch and shake values that are shared by all instances. Update eases
 * fear, ghost and hurt each frame and publishes them through Shader.SetGlobalFloat. Fear is the
 * highest value over all monsters: it grows with closeness between 14 and 2 units and is raised to
 * at least 0.55 for a monster hunting the local player. When the object has a parent, Update also
 * pulls the camera FOV toward Settings and jitters the local position. It adjusts exposure
 * whenever the volume's ColorAdjustments override was found. OnEnable resets the death and hurt
 * state and looks up that override.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace LorlaRia
{
    // Vinheta e distorção guiadas por "medo síncrono" calculado no cliente:
    // distância dos monstros + SE o monstro está caçando você (Target).
    public class ScreenFX : MonoBehaviour
    {
        static readonly int FearId = Shader.PropertyToID("_SA_Fear");
        static readonly int HurtId = Shader.PropertyToID("_SA_Hurt");
        static readonly int GhostId = Shader.PropertyToID("_SA_Ghost");
        static readonly int GlitchId = Shader.PropertyToID("_SA_Glitch");
        static readonly int LowHpId = Shader.PropertyToID("_SA_LowHp");
        public static bool Ghost;                  // morto: monotom total
        public static float ExposureBoost;         // extras do cenário
        static float hurt, glitchUntil, shakeAmt, shakeUntil;
        float fear, ghost;
        ColorAdjustments color;
        float baseExposure;

        public static void Hurt(int hpLeft)
        {
            hurt = 1f;
            Shake(0.25f, 0.4f);
            // The low-HP flag turns on at 1 HP or less and stays set until ClearHurt or OnEnable
            // resets it.
            Shader.SetGlobalFloat(LowHpId, hpLeft <= 1 ? 1f : 0f);
        }

        public static void ClearHurt()
        {
            hurt = 0f;
            Shader.SetGlobalFloat(LowHpId, 0f);
        }

        /// <summary>
        /// A call can only extend a running glitch and never cuts it short.
        /// </summary>
        public static void Glitch(float seconds) => glitchUntil = Mathf.Max(glitchUntil, Time.time + seconds);

        public static void Shake(float amount, float seconds)
        {
            // When shakes overlap, the stronger amount and the later end time are kept.
            shakeAmt = Mathf.Max(shakeAmt, amount);
            shakeUntil = Mathf.Max(shakeUntil, Time.time + seconds);
        }

        void OnEnable()
        {
            Ghost = false;
            hurt = 0f;
            Shader.SetGlobalFloat(LowHpId, 0f);
            var vol = Object.FindFirstObjectByType<Volume>();
            // With no Volume or no ColorAdjustments override, color stays null and exposure is
            // never touched.
            if (vol && vol.profile.TryGet(out color)) baseExposure = color.postExposure.value;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            float target = 0f;
            var me = PlayerController.Local;
            if (me != null && me.Alive)
            {
                foreach (var m in Monster.All)
                {
                    float d = Vector3.Distance(m.transform.position, me.transform.position);
                    // This maps distance to 0..1, with 14 units or more giving 0 and 2 units or
                    // less giving 1. For example, d = 8 gives 0.5.
                    float f = Mathf.InverseLerp(14f, 2f, d);
                    if (m.Target.Value == me.OwnerClientId && m.IsHunting) f = Mathf.Max(f, 0.55f);
                    target = Mathf.Max(target, f);
                }
            }
            // Fear rises at 2 per second but falls at only 0.5 per second, so full fear takes 2 s
            // to fade.
            fear = Mathf.MoveTowards(fear, target, dt * (target > fear ? 2f : 0.5f));
            ghost = Mathf.MoveTowards(ghost, Ghost ? 1f : 0f, dt * 1.5f);
            hurt = Mathf.MoveTowards(hurt, 0f, dt * 1.2f);
            Shader.SetGlobalFloat(FearId, fear);
            Shader.SetGlobalFloat(HurtId, hurt);
            Shader.SetGlobalFloat(GhostId, ghost);
            Shader.SetGlobalFloat(GlitchId, Time.time < glitchUntil ? 1f : 0f);
            // FOV e brilho chegam em tempo real de Settings.
            if (transform.parent && TryGetComponent<Camera>(out var cam))
                cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, Settings.Fov, Time.deltaTime * 8f);
            if (color)
                color.postExposure.value = baseExposure + (Settings.Brightness - 0.5f) * 2.4f + ExposureBoost;
            // Tremor: medo chegando + impacto (disparo). Só com pai: desloca
            // a posição local da câmera em relação a ele.
            float shake = Time.time < shakeUntil ? shakeAmt : 0f;
            // Once the window ends, the amount is cleared so the Max in the next Shake starts from
            // zero.
            if (shake <= 0f) shakeAmt = 0f;
            shake += fear * 0.012f;
            if (transform.parent)
                transform.localPosition = shake > 0f
                    ? Random.insideUnitSphere * shake * 0.15f : Vector3.zero;
        }
    }
}
