// The microphone (a WAV made here, played in real time), the settings meter, voice noise that monsters hear, and
// voice commands: recognised text through VoiceCommands' Normalize and Match, VoiceRpc and HouseReactions.OnVoice.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using LorlaRia;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class VoiceTests : GameTest
    {
        const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;

        public override void Dispose()
        {
            UseMic(null); AutoTest.God = false; InvestigationKit.Current = KitTool.None;
            base.Dispose();
            VoiceChat.LocalEnergy = 0;   // kept by the game across sessions; the next test's session starts silent
        }

        /// <summary>Writes a 16 kHz mono 16-bit WAV of n samples.</summary>
        string Wav(string name, int n, Func<int, short> sample)
        {
            var path = Path.Combine(Data, name + ".wav");
            using var w = new BinaryWriter(File.Create(path));
            w.Write("RIFF".ToCharArray()); w.Write(36 + n * 2); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
            w.Write("data".ToCharArray()); w.Write(n * 2);
            for (int i = 0; i < n; i++) w.Write(sample(i));
            return path;
        }

        /// <summary>A sine of the given amplitude for `on` seconds, then silence for `off` seconds.</summary>
        string Tone(float amp, float on, float off = 0) =>
            Wav("tone" + amp + on + off, (int)((on + off) * 16000), i => (short)(i < on * 16000 ? amp * 32767 * Math.Sin(i * 2 * Math.PI * 440 / 16000) : 0));

        /// <summary>Points the microphone at a file (null: no device) and lets the game's Mic start afresh.</summary>
        static void UseMic(string wav)
        {
            Environment.SetEnvironmentVariable("LORLARIA_MIC_WAV", wav);
            foreach (var f in typeof(Mic).GetFields(Hidden).Where(f => !f.IsInitOnly && !f.IsLiteral))
                f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        }

        /// <summary>Steps frames while wall-clock time passes (the microphone fills in real time).</summary>
        static bool Live(Func<bool> done, float seconds = 2f)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done()) { if (DateTime.UtcNow > end) return false; Thread.Sleep(15); Frames(1); }
            return true;
        }

        /// <summary>What Whisper returned, handed on as VoiceCommands.Transcribe does.</summary>
        static void Heard(string text)
        {
            typeof(VoiceCommands).GetMethod("Match", Hidden).Invoke(null, new object[] { VoiceCommands.LastHeard = VoiceCommands.Normalize(text) });
            Frames(2);
        }

        PlayerController Night(Vector3 at, float yaw)
        {
            var me = HostLocal();
            AutoTest.God = true;
            StartNight();
            me.TeleportRpc(at, yaw);
            me.AutoLook(yaw, 0);
            Frames(3);
            return me;
        }

        static Monster Armadura(Vector3 at, float yaw)
        {
            var m = GameDirector.I.SpawnMonster((int)MonsterKind.Armadura, 0f);
            Frames(1);
            m.TrailerPlace(at, yaw, MState.Dormant);
            Frames(1);
            return m;
        }

        [Fact]
        public void MicTabMeterMovesAndTurnsRedOverTheGate()
        {
            UseMic(Tone(0.1f, 0.3f, 0.3f));   // level about 0.42 while the tone plays, 0 in the pause
            Boot();
            Click("CONFIGURAÇÕES");
            Click("Microfone");
            var fill = UnityEngine.Object.FindObjectsByType<Image>(FindObjectsSortMode.None).First(i => i.name == "MicFill");
            Assert.True(Live(() => fill.color == UIKit.Rec && fill.rectTransform.sizeDelta.x > 300f), "meter never went red");
            Assert.True(Shows("microfone local"));
            Assert.True(Live(() => fill.rectTransform.sizeDelta.x == 0f && fill.color == UIKit.Gold), "meter never fell in the pause");
            // Raising the gate above the voice keeps the meter gold while the tone plays.
            var gate = UnityEngine.Object.FindObjectsByType<Slider>(FindObjectsSortMode.None).First(s => s.maxValue == 0.6f);
            gate.value = 0.6f;
            Assert.True(Live(() => fill.rectTransform.sizeDelta.x > 300f));
            Assert.Equal(UIKit.Gold, fill.color);
        }

        [Fact]
        public void NightVoiceWakesANearbyArmaduraSilenceDoesNot()
        {
            UseMic(Tone(0, 0.5f));
            var me = Night(new Vector3(7.5f, 0, 12f), 0);
            var arm = Armadura(new Vector3(7.5f, 0, 4f), 180);   // 8 m behind, facing away: it can only hear
            int voices = 0;
            Action<Vector3, float, bool> count = (p, r, voice) => { if (voice) voices++; };
            Noise.OnNoise += count;
            try
            {
                Assert.True(VoiceChat.Active);   // the meter and the noise read Vivox's energy of the same microphone
                Assert.False(Live(() => voices > 0, 0.6f));
                Assert.Equal(MState.Dormant, arm.State.Value);
                UseMic(Tone(0.2f, 0.5f));
                Assert.True(Live(() => arm.State.Value != MState.Dormant), "the armour slept through the voice");
                Assert.True(voices > 0 && me.Loudness.Value > Settings.MicGate);
            }
            finally { Noise.OnNoise -= count; }
        }

        [Fact]
        public void RecognisedWordsReachTheHouse()
        {
            var me = Night(new Vector3(12.8f, 0, 4f), 90);   // 2 m from the first mirror, looking at it
            Heard("Quer brincar comigo?");
            Until(() => Shows("A menina"), 5f);

            Heard("Morwen, Morwen... MORWEN!");
            Assert.True(Shows("Lady Morwen respondeu"));
            var dama = Monster.All.First(m => m.kind == MonsterKind.Dama);
            Assert.Equal(MState.Chase, dama.State.Value);

            string word = HouseReactions.I.Forbidden.Value.ToString();
            float noise = me.Stats.noise;
            Heard("Ai, " + word.ToUpper() + "!");
            Assert.True(Shows("disse a Palavra Proibida"));
            Assert.Equal(noise + 30f, me.Stats.noise);

            var arm = Armadura(new Vector3(7.5f, 0, 16f), 0);
            Heard("É a armadura?");
            Assert.Equal(MState.Investigate, arm.State.Value);

            Heard("Tem alguém aqui?");   // a question counts only with the recorder in hand
            Assert.False(Shows("o gravador escutou"));
            InvestigationKit.Current = KitTool.Gravador;
            Heard("Tem alguém aqui?");
            Assert.True(Shows("o gravador escutou"));
        }

        [Fact]
        public void MicLevelAndReadFollowTheRingAcrossItsEnd()
        {
            Assert.False(Mic.Ensure());   // no file: no device, and the callers' "no mic" paths run
            Assert.Equal(0, Mic.Read(new float[64]));
            UseMic(Wav("ramp", 16000, i => (short)((i % 16000) * 4 - 32000)));
            Assert.True(Mic.Ensure());
            // Skip the device's clock to just before the 10 s ring ends, then read on across the wrap.
            var clock = typeof(Microphone).GetField("startTime", Hidden);
            clock.SetValue(null, (float)clock.GetValue(null) - 9.9f);
            var buf = new float[16000];
            long got = 0;
            Assert.True(Live(() =>
            {
                int n;
                while ((n = Mic.Read(buf)) > 0)
                {
                    for (int i = 0; i < n; i++, got++)
                        Assert.Equal((got % 16000 * 4 - 32000) / 32768f, buf[i]);
                }
                return got > 161000;
            }));

            UseMic(Tone(0.1f, 1f));
            Assert.True(Live(() => Mic.Level > 0));
            Assert.InRange(Mic.Level, 0.40f, 0.45f);   // RMS 0.0707 x 6
        }

        [Fact]
        public void NormalizeMatchesWholeWordsWithoutAccentsOrCase()
        {
            Assert.Equal(" voce ta ai tem alguem qual o seu nome ", VoiceCommands.Normalize("VOCÊ tá aí?! Tem ALGUÉM… Qual o seu nome"));
            Assert.Equal("", VoiceCommands.Normalize(null));
            var me = Night(new Vector3(12.8f, 0, 4f), 90);
            var arm = Armadura(new Vector3(7.5f, 0, 16f), 0);
            Heard("Armaduras e morwenzinha");   // neither is the whole word
            Assert.Equal(MState.Dormant, arm.State.Value);
            Heard("marwen");                 // one call: a whisper, the chain waits for three
            Assert.False(Shows("Lady Morwen"));
            Heard("Mor Wen, MORVEN");        // 1 + 2 within 20 s make three
            Assert.True(Shows("Lady Morwen respondeu"));
        }

        [Fact]
        public void VoiceReactionsKeepTheirCooldowns()
        {
            var me = HostLocal();
            AutoTest.God = true;
            void Say(VoiceEvt e, int arg = 0) { me.VoiceRpc(e, (byte)arg); Frames(1); }
            Say(VoiceEvt.Proibida);   // only at night
            Assert.Equal(0f, me.Stats.noise);
            StartNight();
            me.TeleportRpc(new Vector3(12.8f, 0, 4f), 90); me.AutoLook(90, 0);
            Frames(3);
            // The forbidden word: 25 s per player.
            Say(VoiceEvt.Proibida); Say(VoiceEvt.Proibida);
            Assert.Equal(30f, me.Stats.noise);
            // The girl: one visit for everybody every 75 s.
            Say(VoiceEvt.Brincar);
            Until(() => Shows("A menina"), 4f);
            // The mirror: calls 20 s or more apart start over; a summon rests that mirror 120 s.
            Say(VoiceEvt.Espelho, 2);
            Frames(26 * 30);
            Assert.False(Shows("A menina"));
            Say(VoiceEvt.Brincar);
            Frames(4 * 30);
            Assert.False(Shows("A menina"));
            Say(VoiceEvt.Proibida);
            Assert.Equal(60f, me.Stats.noise);
            Say(VoiceEvt.Espelho, 1);
            Assert.False(Shows("Lady Morwen"));
            Say(VoiceEvt.Espelho, 2);
            Assert.True(Shows("Lady Morwen"));
            var dama = Monster.All.First(m => m.kind == MonsterKind.Dama);
            dama.TrailerPlace(new Vector3(50f, 0, 16f), 0, MState.Wander);
            Say(VoiceEvt.Espelho, 3);
            Assert.Equal(MState.Wander, dama.State.Value);
            // A monster's name: a call with none of that kind about costs nothing; a heard one rests names 15 s.
            Say(VoiceEvt.NomeMonstro, (int)MonsterKind.Armadura);
            var a = Armadura(new Vector3(7.5f, 0, 16f), 0);
            Say(VoiceEvt.NomeMonstro, (int)MonsterKind.Armadura);
            Assert.Equal(MState.Investigate, a.State.Value);
            a.TrailerPlace(new Vector3(7.5f, 0, 16f), 0, MState.Dormant);
            Say(VoiceEvt.NomeMonstro, (int)MonsterKind.Armadura);
            Assert.Equal(MState.Dormant, a.State.Value);
        }
    }
}
