/*
 * Runs the night-time investigation tools from one shared static state: Update is called each
 * frame with the local player and keyboard, and it picks or clears the active tool, drops diary
 * pages, asks questions while the recorder is active, sets the global night-vision shader value
 * and beeps the EMF meter. Reading turns the active tool into HUD text, using EntityDirector
 * readings taken at the player's position. Update and Reading share only Current. When the player
 * is dead or it is not night, the state resets on every frame.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorlaRia
{
    /// <summary>
    /// As ferramentas de investigação: medidor EMF, termômetro, gravador de voz, lanterna UV
    /// (pegadas), câmera de vídeo (visão noturna) e diário.
    /// </summary>
    public static class InvestigationKit
    {
        public static KitTool Current = KitTool.None;

        /// <summary>Cuida da visão noturna verde e da troca de ferramenta.</summary>
        public static void Update(PlayerController me, Keyboard kb, bool input)
        {
            // The tool is cleared here on every frame of daytime or death, so no tool stays
            // selected into the next night.
            if (!me.Alive || !GameDirector.IsNight)
            {
                Current = KitTool.None;
                Shader.SetGlobalFloat(NightVisionId, 0f);
                return;
            }
            if (input)
            {
                // Only one key counts per frame, checked in order 1 to 5. If 1 and 3 go down
                // together, EMF wins.
                KitTool pick = kb.digit1Key.wasPressedThisFrame ? KitTool.EMF
                             : kb.digit2Key.wasPressedThisFrame ? KitTool.Termometro
                             : kb.digit3Key.wasPressedThisFrame ? KitTool.Gravador
                             : kb.digit4Key.wasPressedThisFrame ? KitTool.UV
                             : kb.digit5Key.wasPressedThisFrame ? KitTool.Camera : KitTool.None;
                if (pick != KitTool.None)
                {
                    // Pressing the active tool's key again turns it off, and pressing another key
                    // switches tools.
                    Current = Current == pick ? KitTool.None : pick;
                    Sfx.UI("lanterna_click", 0.4f);
                }
                // Diário: deixar uma página no chão onde o jogador está.
                if (kb.digit6Key.wasPressedThisFrame && EntityDirector.I)
                {
                    // The ray starts one unit in front of the head and looks down up to 3 units
                    // for environment geometry, ignoring triggers. If it hits nothing, the page
                    // lands at the player's feet.
                    Vector3 spot = Physics.Raycast(me.head.position + me.transform.forward * 1f, Vector3.down,
                        out RaycastHit floor, 3f, Layers.Env, QueryTriggerInteraction.Ignore) ? floor.point : me.transform.position;
                    EntityDirector.I.PlaceBookRpc(spot);
                    Hud.Toast("Diário deixado no chão. Se a entidade escrever, aparece nele.");
                }
                // Gravador: R pergunta em voz alta.
                if (Current == KitTool.Gravador && kb.rKey.wasPressedThisFrame)
                {
                    // The toast shows even when no director exists and nothing is asked.
                    EntityDirector.I?.AskRpc();
                    Hud.Toast("<i>— Tem alguém aqui?</i>");
                }
            }
            // This is written every frame, so leaving the camera turns night vision off on the
            // next frame.
            Shader.SetGlobalFloat(NightVisionId, Current == KitTool.Camera ? 1f : 0f);
            // EMF toca o bip enquanto o sinal é de alerta.
            if (Current == KitTool.EMF && EntityDirector.I && EntityDirector.I.EmfAt(me.transform.position) >= 4 && Time.time > nextBeep)
            {
                // nextBeep limits the beep to once every 0.45 s while the EMF level stays at 4 or
                // above.
                nextBeep = Time.time + 0.45f;
                Sfx.UI("emf_bip", 0.5f);
            }
        }
        private static float nextBeep;

        /// <summary>Texto do instrumento ativo.</summary>
        public static string Reading(PlayerController me)
        {
            // Both empty results make the HUD line blank.
            if (Current == KitTool.None) return "";
            EntityDirector ed = EntityDirector.I;
            if (ed == null) return "";
            switch (Current)
            {
                case KitTool.EMF:
                {
                    int lvl = ed.EmfAt(me.transform.position);
                    string bar = "";
                    // Squares 1 to lvl are coloured and the rest are grey. For level 4, squares 1
                    // to 3 get the first colour, square 4 the warmer one and square 5 stays grey.
                    // A level of 0 or less leaves all five grey.
                    for (int i = 1; i <= 5; i++) bar += i <= lvl ? (i >= 5 ? "<color=#ff2b3d>■</color>" : i >= 4 ? "<color=#e0603a>■</color>" : "<color=#e3c06a>■</color>")
                                                                     : "<color=#3a3a3a>■</color>";
                    return $"EMF  {bar}  {lvl}";
                }
                case KitTool.Termometro:
                {
                    float t = ed.TemperatureAt(me.transform.position);
                    // Readings below zero use a different colour and are shown with one decimal,
                    // such as -2.5 °C.
                    return $"Termômetro  <color={(t < 0f ? "#8fa8c8" : "#e8dcc0")}>{t:0.0} °C</color>";
                }
                case KitTool.Gravador:
                    return "Gravador ligado · apague a lanterna e pergunte em voz alta (ou R)";
                case KitTool.UV:
                    return "<color=#9a7bff>Lanterna UV</color> · pegadas aparecem no chão";
                case KitTool.Camera:
                    return "<color=#7dff8a>Câmera de vídeo</color> · procure orbes";
            }
            return "";
        }
        private static readonly int NightVisionId = Shader.PropertyToID("_SA_NightVision");

        public static readonly string[] Names = { "", "Medidor EMF", "Termômetro", "Gravador", "Lanterna UV", "Câmera de vídeo" };
        public static readonly string[] Ids = { "lanterna", "emf", "termometro", "gravador", "uv", "camera_video", "diario" };
    }
}
