/*
 * Listens to the local microphone and turns recognised Portuguese phrases into VoiceRpc events.
 * Each frame, Update reads the samples and runs an energy gate over 320-sample frames, collecting
 * an utterance with pre-roll. Finish hands the utterance to Transcribe, which awaits Whisper,
 * normalises the text and passes it to Match for keyword checks. Listening pauses while the player
 * is dead or externally controlled, outside night, or, with push-to-talk, while V is not held.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LorlaRia
{
    // Comandos de voz: Whisper.unity (modelo base, português) transcreve a fala do microfone,
    // recortada por um VAD simples de energia, e a casa reage a palavras-chave: chamar Morwen,
    // convites para brincar, a palavra proibida, perguntas ao gravador e nomes dos monstros.
    public class VoiceCommands : MonoBehaviour
    {
        public static VoiceCommands I;
        /// <summary>
        /// Last normalised transcript, padded with spaces.
        /// </summary>
        public static string LastHeard = "";
        /// <summary>
        /// Each pattern has leading and trailing spaces, so it matches only whole words in
        /// Normalize output.
        /// </summary>
        static readonly string[] Morwen = { " morwen ", " morven ", " moruen ", " morvem ", " morwin ", " mor wen ", " marwen ", " morgan " };
        static readonly string[] Questions = { " onde voce esta", " voce esta aqui", " tem alguem aqui", " quantos anos",
                                               " qual seu nome", " qual o seu nome", " fala comigo", " da um sinal",
                                               " o que voce quer", " mostra", " voce ta aqui", " cade voce" };
        static readonly string[] Brincar = { " quer brincar", " vamos brincar", " brincar comigo", " brinca comigo", " quer brinca" };

        Whisper.WhisperManager whisper;
        bool busy, inSpeech;
        /// <summary>
        /// Background level, adapted only between utterances.
        /// </summary>
        float noiseFloor = 0.01f;
        /// <summary>
        /// Number of silent samples since the last frame above the gate.
        /// </summary>
        int silent;
        readonly List<float> speech = new();
        /// <summary>
        /// Holds up to 4000 samples (250 ms at the 16 kHz the Frame comment assumes) from before
        /// speech onset; they are copied to the start of each utterance.
        /// </summary>
        readonly Queue<float> preroll = new();
        readonly float[] buf = new float[Mic.Rate];
        const int Frame = 320; // 20 ms @16k mono

        public static void Ensure()
        {
            // Creates nothing if an instance exists or the house-listens setting is off.
            if (I || !Settings.HouseListens) return;
            var go = new GameObject("VoiceCommands");
            go.SetActive(false); // inativo até o Whisper estar configurado
            DontDestroyOnLoad(go);
            var wm = go.AddComponent<Whisper.WhisperManager>();
            wm.ModelPath = "Whisper/ggml-base-q5_1.bin";
            wm.language = "pt";
            wm.noContext = true;
            wm.singleSegment = true;
            // Prompt realça o vocabulário esperado.
            wm.initialPrompt = "Quer brincar comigo? Morwen, Morwen, Morwen. Dama, armadura, mordomo. Corre! Socorro! Cuidado!";
            I = go.AddComponent<VoiceCommands>();
            I.whisper = wm; go.SetActive(true);
        }

        void Update()
        {
            var local = PlayerController.Local;
            // While not listening, samples are still read and discarded, and any utterance in
            // progress is dropped.
            if (!Settings.HouseListens || local == null || !local.Alive || PlayerController.ExternalControl || !GameDirector.IsNight)
            { Mic.Read(buf); inSpeech = false; return; }
            // Push-to-talk: a casa só escuta enquanto V estiver segurado.
            if (Settings.PushToTalk && Keyboard.current is { vKey: var vk } && !vk.isPressed)
            { Mic.Read(buf); inSpeech = false; return; }
            int n = Mic.Read(buf);
            // Samples beyond the last full 320-sample frame in a read are not analysed.
            for (int off = 0; off + Frame <= n; off += Frame)
            {
                float e = 0f; for (int i = 0; i < Frame; i++) e += buf[off + i] * buf[off + i];
                float rms = Mathf.Sqrt(e / Frame);
                if (!inSpeech) noiseFloor = Mathf.Lerp(noiseFloor, rms, 0.02f);
                // The gate is three times the noise floor, with a minimum of 0.012; a floor of
                // 0.01 gives a gate of 0.03.
                float gate = Mathf.Max(0.012f, noiseFloor * 3f);
                if (rms > gate) { if (!inSpeech) { inSpeech = true; speech.Clear(); speech.AddRange(preroll); } silent = 0; }
                else if (inSpeech) silent += Frame;
                if (inSpeech)
                {
                    for (int i = 0; i < Frame; i++) speech.Add(buf[off + i]);
                    // An utterance ends after more than 8800 silent samples (550 ms at 16 kHz) or
                    // once it exceeds five seconds of audio.
                    if (silent > 8800 || speech.Count > Mic.Rate * 5) Finish();
                } else { for (int i = 0; i < Frame; i++) preroll.Enqueue(buf[off + i]); while (preroll.Count > 4000) preroll.Dequeue(); }
            }
        }

        void Finish()
        {
            inSpeech = false;
            // inSpeech is cleared first, so even a skipped utterance lets the next one start.
            if (busy || speech.Count < 5600 || !whisper.IsLoaded) return; // <350ms nem tenta
            Transcribe(speech.ToArray()); // fire-and-forget
        }

        async Task Transcribe(float[] samples)
        {
            // busy keeps Finish from starting a second transcription while this one is awaiting.
            busy = true;
            try
            {
                var r = await whisper.GetTextAsync(samples, Mic.Rate, 1);
                if (r == null) return;
                Match(LastHeard = Normalize(r.Result));
            }
            catch (System.Exception e) { Debug.LogWarning("Whisper: " + e.Message); }
            finally { busy = false; }
        }

        /// <summary>
        /// Lower-cases the text, splits accented letters (FormD) and drops the marks, turns every
        /// non-letter or non-digit into a space, collapses runs of spaces and pads both ends. "Você
        /// está aí?" becomes " voce esta ai ", and null or empty input returns an empty string.
        /// </summary>
        public static string Normalize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            s = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var c in s)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue; // tira acentos
                sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
            }
            return " " + string.Join(" ", sb.ToString().Split(' ', System.StringSplitOptions.RemoveEmptyEntries)) + " ";
        }

        static void Match(string t)
        {
            var local = PlayerController.Local; if (local == null) return;
            foreach (var p in Brincar) if (t.Contains(p)) { local.VoiceRpc(VoiceEvt.Brincar, 0); break; }
            // Counts every occurrence of every variant. Advancing by length - 1 reuses the
            // trailing space as the next leading space, so " morwen morwen " counts 2. The value
            // sent is capped at 9.
            int mor = 0; foreach (var p in Morwen) { int i = 0; while ((i = t.IndexOf(p, i, System.StringComparison.Ordinal)) >= 0) { mor++; i += p.Length - 1; } }
            if (mor > 0) local.VoiceRpc(VoiceEvt.Espelho, (byte)Mathf.Min(mor, 9));
            var forb = HouseReactions.I ? HouseReactions.I.Forbidden.Value.ToString() : "";
            // The forbidden word matches only as a whole word in the transcript.
            if (forb.Length > 0 && t.Contains(" " + forb + " ")) local.VoiceRpc(VoiceEvt.Proibida, 0);
            // perguntas só contam com o gravador selecionado no kit.
            if (InvestigationKit.Current == KitTool.Gravador)
            {
                // Sends at most one question event per transcript.
                foreach (var p in Questions) if (t.Contains(p)) { local.VoiceRpc(VoiceEvt.Pergunta, 0); Hud.Toast("<i>(o gravador escutou)</i>"); break; }
            }
            // nomes dos monstros
            if (t.Contains(" dama ")) local.VoiceRpc(VoiceEvt.NomeMonstro, 0);
            // Each monster name fires its own event, so a phrase that names two monsters sends two
            // events.
            if (t.Contains(" armadura ")) local.VoiceRpc(VoiceEvt.NomeMonstro, 1);
            if (t.Contains(" mordomo ")) local.VoiceRpc(VoiceEvt.NomeMonstro, 2);
        }
    }
}
