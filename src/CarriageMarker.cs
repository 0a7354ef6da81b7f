/*
 * Drives the carriage marker on each client. Update swaps the label text by game phase, billboards
 * and scales it toward the camera, and pulses the bell light in the lobby. Ring starts a timed
 * swing that Update plays back around the bell's stored rest rotation.
 */
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace LorlaRia
{
    /// <summary>
    /// Marcador da carroça: rótulo por fase, sino que balança ao tocar e luz que pulsa no lobby.
    /// </summary>
    public class CarriageMarker : MonoBehaviour
    {
        public Transform bell;
        public Light bellLight;
        TextMeshPro label;
        float swingUntil;
        Quaternion bellRest;

        void Start()
        {
            // The label is parented to the bell when one is assigned, otherwise to this object,
            // and sits 1.1 units up.
            var go = new GameObject("Label");
            go.layer = 2;
            go.transform.SetParent(bell ? bell : transform, false);
            go.transform.localPosition = Vector3.up * 1.1f;
            label = go.AddComponent<TextMeshPro>();
            label.font = UIKit.Fell;
            label.fontSize = 5f;
            label.alignment = TextAlignmentOptions.Center;
            label.rectTransform.sizeDelta = new Vector2(8, 2);
            label.outlineWidth = 0.15f;
            label.outlineColor = new Color32(13, 10, 11, 255);
            // The rest rotation must be stored before any swing, because Update rotates relative
            // to it and restores it.
            if (bell) bellRest = bell.localRotation;
            Sfx.At("carruagem_chega", transform.position, 1f, 60f, 0.08f);
        }

        /// Sino: balança e toca a badalada.
        public void Ring()
        {
            // The swing lasts 2.5 seconds; the sound only plays when a bell is assigned.
            swingUntil = Time.time + 2.5f;
            if (bell) Sfx.At("badalada", bell.position, 1f, 60f, 0.08f);
        }

        void Update()
        {
            var gd = GameDirector.I;
            var cam = Camera.main;
            if (!label || !gd) return;

            var phase = gd.CurPhase.Value;
            // The lobby text differs for the host and for other players.
            bool host = Unity.Netcode.NetworkManager.Singleton && Unity.Netcode.NetworkManager.Singleton.IsHost;
            label.text = phase switch
            {
                Phase.Lobby => host ? "TOQUE O SINO\n<size=60%>[E] para começar a noite</size>" : "O SINO\n<size=60%>o host toca para começar</size>",
                Phase.Night => "CARROÇA\n<size=60%>largue as relíquias aqui</size>",
                _ => ""
            };
            // The pulse ranges from 0.5 to 1.0; lobby label alpha and bell light intensity follow
            // it, while other phases use fixed values.
            float pulse = 0.75f + 0.25f * Mathf.Sin(Time.time * 4f);
            label.color = phase == Phase.Lobby ? new Color(0.89f, 0.75f, 0.42f, pulse) : new Color(0.91f, 0.86f, 0.75f, 0.7f);
            if (cam)
            {
                label.transform.rotation = cam.transform.rotation;
                float dist = Vector3.Distance(cam.transform.position, label.transform.position);
                // The scale is distance over 8, clamped to 0.6–4.
                label.transform.localScale = Vector3.one * Mathf.Clamp(dist / 8f, 0.6f, 4f);
            }
            if (bellLight) { bellLight.intensity = phase == Phase.Lobby ? 3f + 2f * pulse : 1.2f; }

            // o sino se balança quando alguém toca
            if (bell)
            {
                float s = swingUntil - Time.time;
                // The 25-degree amplitude shrinks with the remaining time; with 1.25 seconds left
                // it is 12.5 degrees. Once time runs out the bell snaps back to rest.
                bell.localRotation = s > 0 ? bellRest * Quaternion.Euler(Mathf.Sin(Time.time * 14f) * 25f * (s / 2.5f), 0, 0) : bellRest;
            }
        }
    }
}
