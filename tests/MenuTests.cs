// The title menu's jobs, driven through MainMenu, SettingsPanel and BestiaryPanel as the host builds them.
using System.IO;
using System.Linq;
using LorlaRia;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class MenuTests : GameTest
    {
        /// <summary>
        /// Gathers every Slider in no set order, yet the settings tests index the result directly,
        /// so the first entry must be the volume slider that drives AudioListener.volume.
        /// </summary>
        static Slider[] Sliders() => Object.FindObjectsByType<Slider>(FindObjectsSortMode.None);

        [Fact]
        public void StartShowsSplashThenMenuAndAnyKeySkips()
        {
            // Clears Splash's private static "shown" flag by reflection so this boot shows the
            // splash again; a static keeps its value across tests in one process.
            typeof(Splash).GetField("shown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            Boot();
            Assert.True(NetworkManagerExists());
            Assert.NotNull(Object.FindFirstObjectByType<Splash>());
            // All five title buttons must already exist while the splash is still up.
            foreach (var item in new[] { "HOSPEDAR A LIVE", "ENTRAR COM CÓDIGO", "BESTIÁRIO", "CONFIGURAÇÕES", "SAIR" })
                Assert.NotNull(FindButton(item));
            // Space stands in for any key; the splash object must then be gone within three
            // seconds.
            Press(Key.Space);
            Until(() => Object.FindFirstObjectByType<Splash>() == null, 3f);
        }

        static bool NetworkManagerExists() => Unity.Netcode.NetworkManager.Singleton != null;

        [Fact]
        public void LastErrorShowsOnceAndSairQuits()
        {
            // Set before Boot so the menu finds it on start; it must be shown and then set back to
            // null, which is what keeps it to one showing.
            Session.LastError = "Conexão encerrada.";
            Boot();
            Assert.True(Shows("Conexão encerrada."));
            Assert.Null(Session.LastError);
            Click("SAIR");
            // SAIR is checked through Engine.QuitRequested rather than by the process ending.
            Assert.True(Engine.QuitRequested);
        }

        [Fact]
        public void EscGoesBackFromBestiaryButNotFromSettings()
        {
            Boot();
            // The host button is kept so its visibility can be checked: while a panel is open it
            // stays in the hierarchy but inactive.
            var host = FindButton("HOSPEDAR A LIVE");
            Click("BESTIÁRIO");
            Assert.False(host.gameObject.activeInHierarchy);
            Press(Key.Escape);
            Assert.True(host.gameObject.activeInHierarchy);
            Click("CONFIGURAÇÕES");
            // Escape leaves the settings panel open, so its VOLTAR button is still there and is
            // the way back.
            Press(Key.Escape);
            Assert.NotNull(FindButton("VOLTAR"));
            Click("VOLTAR");
            Assert.Null(FindButton("VOLTAR"));
            Assert.True(host.gameObject.activeInHierarchy);
        }

        [Fact]
        public void HostingWithABlankNamePlaysAsPrimo()
        {
            Boot();
            Click("HOSPEDAR A LIVE");
            // The name field is the input whose placeholder text reads "Primo".
            var field = Object.FindObjectsByType<TMPro.TMP_InputField>(FindObjectsSortMode.None)
                .First(f => f.placeholder.GetComponent<TMPro.TMP_Text>().text == "Primo");
            // Whitespace only: the saved "name" preference and the networked DisplayName must both
            // come out as the placeholder "Primo".
            field.text = "   ";
            Click("COMEÇAR");
            Until(() => PlayerController.Local != null);
            Assert.Equal("Primo", PlayerPrefs.GetString("name", ""));
            Assert.Equal("Primo", PlayerController.Local.DisplayName.Value.ToString());
            Assert.Equal(6, Session.Code.Length);
        }

        [Fact]
        public void AudioAndVideoSettingsAreSavedAndApplied()
        {
            Boot();
            Click("CONFIGURAÇÕES");
            // The volume applies to AudioListener.volume as soon as the slider moves.
            Sliders()[0].value = 0.3f;
            Assert.Equal(0.3f, AudioListener.volume, 3);
            Click("Vídeo");
            Click("Qualidade gráfica");
            // A default of -1 tells a missing key from a saved 0, so the click must really have
            // written the setting.
            Assert.Equal(0, PlayerPrefs.GetInt("quality", -1));
            Click("Tela cheia");
            Assert.Equal(0, PlayerPrefs.GetInt("full", -1));
            Assert.Equal(FullScreenMode.Windowed, Screen.fullScreenMode);
            Click("VOLTAR");
            // The volume must still read back from PlayerPrefs after Engine.Reset, not only from
            // live state.
            Engine.Reset();
            Assert.Equal(0.3f, PlayerPrefs.GetFloat("vol", 0f), 3);
        }

        [Fact]
        public void ControlsMicAndGameSettingsAreSaved()
        {
            Boot();
            Click("CONFIGURAÇÕES");
            Click("Controles");
            // The sensitivity slider is picked by its 0.30 maximum, not by its place in the list.
            Sliders().First(s => s.maxValue == 0.30f).value = 0.2f;
            Click("Inverter mouse vertical");
            Click("Apertar V para falar");
            Click("Microfone");
            Assert.True(Shows("microfone local"));
            Click("Jogo");
            Click("Modo streamer");
            Assert.Equal(0.2f, Settings.Sensitivity, 3);
            // Each click must have left its setting on, and Sensitivity must hold the 0.2 set
            // above.
            Assert.True(Settings.InvertY && Settings.PushToTalk && Settings.StreamerMode);
        }

        [Fact]
        public void BestiaryShowsProgress()
        {
            // 5000 XP is stored before Boot; the bestiary must show the title Progress gives for
            // the level it works out from that.
            PlayerPrefs.SetInt("xp", 5000);
            Boot();
            Click("BESTIÁRIO");
            Assert.True(Shows("XP"));
            Assert.True(Shows(Progress.Title(Progress.Level)));
        }
    }
}
