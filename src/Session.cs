/*
 * Drives the network session lifecycle. Boot creates a persistent NetworkManager once the first
 * scene has loaded. InitServices signs in to Unity Services once, Host and Join create or join a
 * private Relay session, and HostLocal and JoinLocal connect directly over UnityTransport. Current
 * holds the joined session and feeds Code to the UI, while LastError carries messages back to the
 * menu. Leave and the client-stopped callback both end in BackToMenu, which restores the cursor
 * and loads the menu scene.
 */
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorlaRia
{
    /// <summary>
    /// Ponto de entrada. Na abertura cria o NetworkManager (NÃO é objeto de cena: morreria ao
    /// trocar de fase e o jogo fecharia sem aviso). Expõe o código da sala pra UI e cuida do
    /// retorno ao menu nas duas pontas.
    /// </summary>
    public static class Session
    {
        public const string GameScene = "Manor";
        public const string MenuScene = "Menu";

        public static ISession Current;
        public static string Code => Current?.Code ?? "LOCAL";
        public static string LastError; // mostrado na tela do menu

        static bool servicesReady;

        /// <summary>
        /// Runs once at startup after the first scene loads. If the NetworkManager prefab is
        /// missing from Resources, no manager exists and no stop handler is registered.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            Application.runInBackground = true;
            Layers.ApplyCollisionMatrix();
            AudioListener.volume = Settings.Volume;
            Settings.ApplyVideo();
            if (NetworkManager.Singleton == null)
            {
                var prefab = Resources.Load<GameObject>("NetworkManager");
                // DontDestroyOnLoad keeps the manager alive through the Single-mode scene loads
                // used to enter and leave a match.
                if (prefab) Object.DontDestroyOnLoad(Object.Instantiate(prefab));
            }
            if (NetworkManager.Singleton != null)
                NetworkManager.Singleton.OnClientStopped += _ => BackToMenu("Conexão encerrada.");
        }

        public static async Task InitServices()
        {
            // The flag is set only after sign-in succeeds, so a failed attempt is retried on the
            // next call.
            if (servicesReady) return;
            // Perfil separado por instalação pra nunca misturar sessão do Editor com a do jogo pronto.
            string tag = Mathf.Abs(Application.dataPath.GetHashCode()) % 100000 + "";
            var opts = new InitializationOptions();
            opts.SetProfile("p" + tag);
            await UnityServices.InitializeAsync(opts);
            if (!AuthenticationService.Instance.IsSignedIn) await AuthenticationService.Instance.SignInAnonymouslyAsync();
            servicesReady = true;
        }

        public static string AuthId => servicesReady ? AuthenticationService.Instance.PlayerId : "";

        public static async Task<bool> Host()
        {
            try
            {
                await InitServices();
                // IsPrivate keeps the session out of public listings, so players reach it through
                // its code.
                var opt = new SessionOptions { MaxPlayers = Cfg.MaxPlayers, IsPrivate = true }.WithRelayNetwork();
                // Current must be assigned before the voice channel name is built from its Id.
                Current = await MultiplayerService.Instance.CreateSessionAsync(opt);
                _ = VoiceChat.Join("sa_" + Current.Id); // NÃO segura o início da partida: se a voz
                                                        // atrasar, os 4 ficavam presos no menu do host.
                NetworkManager.Singleton.SceneManager.LoadScene(GameScene, LoadSceneMode.Single);
                return true;
            }
            catch (System.Exception e) { return Fail(e); }
        }

        public static async Task<bool> Join(string code)
        {
            try
            {
                await InitServices();
                // Codes are trimmed and upper-cased before lookup, so " abc12 " and "ABC12" reach
                // the same session.
                Current = await MultiplayerService.Instance.JoinSessionByCodeAsync(code.Trim().ToUpperInvariant());
                _ = VoiceChat.Join("sa_" + Current.Id);
                return true; // cena vem do host via NetworkSceneManager
            }
            catch (System.Exception e) { return Fail(e); }
        }

        // ---- rede local: endereço bruto, sem Relay ----
        public static void HostLocal()
        {
            // The host listens on all interfaces at port 7777, while its own connection data
            // points at loopback.
            NetworkManager.Singleton.GetComponent<UnityTransport>()
                .SetConnectionData("127.0.0.1", 7777, "0.0.0.0");
            // Voice and the scene load start only if StartHost succeeded; on failure nothing else
            // happens and LastError is not set.
            if (NetworkManager.Singleton.StartHost())
            {
                _ = TryLocalVoice();
                NetworkManager.Singleton.SceneManager.LoadScene(GameScene, LoadSceneMode.Single);
            }
        }
        public static void JoinLocal(string ip)
        {
            // Blank input falls back to loopback, and the port must match the host's 7777.
            NetworkManager.Singleton.GetComponent<UnityTransport>()
                .SetConnectionData(string.IsNullOrWhiteSpace(ip) ? "127.0.0.1" : ip.Trim(), 7777);
            if (NetworkManager.Singleton.StartClient()) _ = TryLocalVoice();
        }

        static async Task TryLocalVoice()
        {
            try
            {
                await InitServices();
                await VoiceChat.Join("sa_local");
            }
            catch (System.Exception e) { Debug.LogWarning("Voz indisponível no modo local: " + e.Message); }
        }

        public static async void Leave()
        {
            // Current is cleared first so Code reads LOCAL at once, while the saved reference is
            // still used to leave the service session.
            var was = Current;
            Current = null;
            // Sai do chat de voz ANTES de largar a rede.
            await VoiceChat.Leave();
            if (NetworkManager.Singleton && NetworkManager.Singleton.IsListening)
                NetworkManager.Singleton.Shutdown();
            // Errors while leaving the service session are only logged, so the return to the menu
            // still happens.
            try { if (was != null) await was.LeaveAsync(); }
            catch (System.Exception e) { Debug.LogWarning(e.Message); }
            BackToMenu();
        }

        static void BackToMenu(string msg = null)
        {
            if (msg != null) LastError = msg;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Skipping the load when the menu is already active avoids reloading it.
            if (SceneManager.GetActiveScene().name != MenuScene)
                SceneManager.LoadScene(MenuScene);
        }

        static bool Fail(System.Exception e)
        {
            Debug.LogException(e);
            // Messages containing "not found" or "NotFound" become a short code-not-found text,
            // and any other message is shown as is. The method always returns false, so callers
            // can return its result directly.
            LastError = e.Message.Contains("not found") || e.Message.Contains("NotFound")
                ? "Código não encontrado." : e.Message;
            return false;
        }
    }
}
