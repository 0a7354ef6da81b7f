// Stand-in for whisper.unity's WhisperManager/WhisperResult: hands speech to the Whisper.net package (whisper.cpp).
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using Whisper.net;

namespace Whisper
{
    public class WhisperResult
    {
        public string Result { get; }
        internal WhisperResult(string text) { Result = text; }
    }

    public class WhisperManager : MonoBehaviour
    {
        public string ModelPath { get; set; }   // under StreamingAssets, or absolute
        public string language = "en";
        public string initialPrompt;
        public bool noContext, singleSegment;
        WhisperFactory factory;

        public bool IsLoaded => factory != null;

        // Loads in the background when the model file is there; without it IsLoaded stays false.
        async void Awake()
        {
            if (string.IsNullOrEmpty(ModelPath)) return;
            string path = Path.Combine(Application.streamingAssetsPath, ModelPath);
            if (!File.Exists(path)) { Debug.LogWarning("Whisper: no model at " + path); return; }
            // FromPath defers the real load to the first CreateBuilder, so that is called here to load (or fail) now.
            try { factory = await Task.Run(() => { var f = WhisperFactory.FromPath(path); f.CreateBuilder(); return f; }); }
            catch (Exception e) { Debug.LogWarning("Whisper: model failed to load: " + e.Message); }
        }

        void OnDestroy() { factory?.Dispose(); factory = null; }

        public async Task<WhisperResult> GetTextAsync(float[] samples, int frequency, int channels)
        {
            var f = factory;
            if (f == null) return null;
            var input = StubAudio.Convert(samples, channels, frequency, 16000);   // whisper.cpp wants 16 kHz mono
            string text = await Task.Run(async () =>
            {
                var b = f.CreateBuilder().WithLanguage(string.IsNullOrEmpty(language) ? "auto" : language);
                if (!string.IsNullOrEmpty(initialPrompt)) b = b.WithPrompt(initialPrompt);
                if (noContext) b = b.WithNoContext();
                if (singleSegment) b = b.WithSingleSegment();
                using var p = b.Build();
                var sb = new StringBuilder();
                await foreach (var seg in p.ProcessAsync(input)) sb.Append(seg.Text);
                return sb.ToString();
            });
            return new WhisperResult(text);
        }
    }
}
