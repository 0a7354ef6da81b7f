/*
 * Signs a user into Twitch and relays chat. TwitchAuth runs the device-code login: it requests a
 * code, lets the UI show it, opens the browser, polls the token endpoint, then validates the
 * token, which stores the login and sets Settings.TwitchChannel. TwitchChat opens an IRC websocket
 * to a channel, authenticating with that token only when the channel is the logged-in user's own
 * and otherwise joining under a justinfan nick, and reconnects with backoff after drops. Incoming
 * chat is parsed into (user, text) pairs on the concurrent Inbox, and Say sends only on an
 * authenticated connection. Every HTTP and socket address passes through At, so one environment
 * variable redirects them all.
 */
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace LorlaRia
{
    /// Twitch user login: Device Code Grant. No redirect URL, no client secret, so it
    /// works from a standalone build. Token stored in PlayerPrefs.
    public static class TwitchAuth
    {
        /// <summary>
        /// Sent with both the device request and each token poll.
        /// </summary>
        const string Scopes = "chat:read chat:edit";
        /// <summary>
        /// tw_login is written only by Validate, so LoggedIn stays false until a token has been
        /// validated at least once.
        /// </summary>
        public static string Login => PlayerPrefs.GetString("tw_login", "");
        public static string Token => PlayerPrefs.GetString("tw_access", "");
        public static bool LoggedIn => Login.Length > 0 && Token.Length > 0;
        public static bool Configured => !string.IsNullOrEmpty(Cfg.TwitchClientId);
        // LORLARIA_TWITCH=http://127.0.0.1:8788 sends auth and chat to the local stand-in server
        // (stubs/TwitchServer); unset keeps Twitch's own addresses.
        static string Local => Environment.GetEnvironmentVariable("LORLARIA_TWITCH")?.TrimEnd('/');
        /// <summary>
        /// With the variable unset or empty the URL is returned unchanged; otherwise the base
        /// replaces scheme, host and port while the original path and query are kept. For a wss URL
        /// the first four characters of the base become "ws", so an http base turns into ws and an
        /// https base into wss; trimming the trailing slash in Local keeps the join from doubling
        /// it.
        /// </summary>
        internal static string At(string url) => string.IsNullOrEmpty(Local) ? url
            : (url.StartsWith("wss:") ? "ws" + Local.Substring(4) : Local) + new Uri(url).PathAndQuery;

        /// Runs the full flow. onCode(code, url) fires so the UI can show it; the browser
        /// opens automatically. Returns true once signed in.
        public static async Task<bool> SignIn(Action<string, string> onCode)
        {
            // The device endpoint returns the code to show the user, the verification page, a
            // device code for polling, its lifetime in seconds and the poll interval.
            var (status, json) = await Post("https://id.twitch.tv/oauth2/device",
                "client_id=" + Cfg.TwitchClientId + "&scopes=" + Uri.EscapeDataString(Scopes));
            if (status != 200) { Debug.LogWarning("Twitch device: " + json); return false; }
            var dev = JsonUtility.FromJson<DeviceResp>(json);
            onCode?.Invoke(dev.user_code, dev.verification_uri);
            Application.OpenURL(dev.verification_uri);

            // Polling uses real time, so a changed Time.timeScale does not stretch or shrink the
            // code's lifetime.
            float until = Time.realtimeSinceStartup + dev.expires_in;
            while (Time.realtimeSinceStartup < until)
            {
                // Waits at least 1 second between polls, even when interval is 0 or missing.
                await Delay(Mathf.Max(1, dev.interval));
                var (c, body) = await Post("https://id.twitch.tv/oauth2/token",
                    "client_id=" + Cfg.TwitchClientId + "&scopes=" + Uri.EscapeDataString(Scopes)
                    + "&device_code=" + dev.device_code + "&grant_type=urn:ietf:params:oauth:grant-type:device_code");
                // Both tokens are stored on success, but sign-in succeeds only if Validate accepts
                // the new token and records the login.
                if (c == 200)
                {
                    var t = JsonUtility.FromJson<TokenResp>(body);
                    PlayerPrefs.SetString("tw_access", t.access_token);
                    PlayerPrefs.SetString("tw_refresh", t.refresh_token);
                    return await Validate();
                }
                // authorization_pending and slow_down mean the user has not finished yet, so
                // polling continues; any other error body ends the flow.
                if (!body.Contains("authorization_pending") && !body.Contains("slow_down"))
                { Debug.LogWarning("Twitch token: " + body); return false; }
            }
            // Reached when expires_in elapses without approval.
            return false;
        }

        /// True if the stored token still works (Twitch validates and we refresh when needed).
        public static async Task<bool> EnsureValid()
        {
            // The stored token is checked first; the refresh token is used only after validation
            // fails.
            if (!LoggedIn) return false;
            if (await Validate()) return true;
            string rt = PlayerPrefs.GetString("tw_refresh", "");
            // Without a refresh token the login cannot be recovered, so all stored credentials are
            // cleared and SignIn must run again.
            if (rt.Length == 0) { SignOut(); return false; }
            var (c, body) = await Post("https://id.twitch.tv/oauth2/token",
                "client_id=" + Cfg.TwitchClientId + "&grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(rt));
            // A rejected refresh also clears everything, which turns LoggedIn false.
            if (c != 200) { SignOut(); return false; }
            var t = JsonUtility.FromJson<TokenResp>(body);
            PlayerPrefs.SetString("tw_access", t.access_token);
            // The refresh response replaces the stored refresh token as well as the access token.
            PlayerPrefs.SetString("tw_refresh", t.refresh_token);
            return await Validate();
        }

        public static void SignOut()
        {
            PlayerPrefs.DeleteKey("tw_access"); PlayerPrefs.DeleteKey("tw_refresh");
            // Save writes the deletions to disk at once rather than leaving them to a normal quit.
            PlayerPrefs.DeleteKey("tw_login"); PlayerPrefs.Save();
        }

        static async Task<bool> Validate()
        {
            using var req = UnityWebRequest.Get(At("https://id.twitch.tv/oauth2/validate"));
            req.SetRequestHeader("Authorization", "OAuth " + Token);
            await Send(req);
            // A failed check leaves the stored tokens alone; EnsureValid decides whether to
            // refresh or clear them.
            if (req.responseCode != 200) return false;
            var v = JsonUtility.FromJson<ValidateResp>(req.downloadHandler.text);
            PlayerPrefs.SetString("tw_login", v.login);
            // The channel setting becomes the account's own login, the only channel where
            // TwitchChat sends the token.
            Settings.TwitchChannel = v.login;
            // This Save also persists the tokens that SignIn and EnsureValid wrote just before
            // calling Validate.
            PlayerPrefs.Save();
            return true;
        }

        static async Task<(long, string)> Post(string url, string body)
        {
            // The body is form-encoded key=value pairs; the status and raw text come back together
            // so callers can log error bodies.
            using var req = new UnityWebRequest(At(url), "POST");
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/x-www-form-urlencoded");
            await Send(req);
            return (req.responseCode, req.downloadHandler.text);
        }

        static async Task Send(UnityWebRequest req)
        {
            // Polls the operation with Task.Yield instead of blocking, so awaiting a request does
            // not freeze Unity's main thread.
            var op = req.SendWebRequest();
            while (!op.isDone) await Task.Yield();
        }

        /// <summary>
        /// A real-time wait on the same yield loop, unaffected by Time.timeScale.
        /// </summary>
        static async Task Delay(float seconds)
        {
            float until = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < until) await Task.Yield();
        }

        /// <summary>
        /// Field names match the JSON keys because JsonUtility maps by field name.
        /// </summary>
        [Serializable] class DeviceResp { public string device_code, user_code, verification_uri; public int expires_in, interval; }
        [Serializable] class TokenResp { public string access_token, refresh_token, message; }
        [Serializable] class ValidateResp { public string login, user_id; public int expires_in; }
    }

    /// Twitch chat over raw IRC websocket. The logged-in user chats as themselves in their
    /// own channel; otherwise it joins as a justinfan (anonymous) account and watches.
    public static class TwitchChat
    {
        /// <summary>
        /// Handle enqueues (user, text) pairs here from the read path; the concurrent queue lets a
        /// reader on another thread or frame dequeue without a lock.
        /// </summary>
        public static readonly ConcurrentQueue<(string user, string text)> Inbox = new();
        /// <summary>
        /// ClientWebSocket allows one send at a time, and Say, the PONG reply and the handshake can
        /// overlap, so every send waits on this one-slot semaphore.
        /// </summary>
        static readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        static ClientWebSocket ws;
        static CancellationTokenSource cts;
        public static bool Connected { get; private set; }
        public static string Channel { get; private set; }
        public static bool CanSend => Connected && authed;
        /// <summary>
        /// Set on each connection attempt and true only when the joined channel is the logged-in
        /// user's own.
        /// </summary>
        static bool authed;

        /// <summary>
        /// Fire-and-forget: the task is discarded and any failure is only logged inside Send.
        /// </summary>
        public static void Say(string msg) { if (CanSend) _ = Send("PRIVMSG #" + Channel + " :" + msg); }

        public static async void Connect(string channel)
        {
            // Normalises the input so "#Foo " and "foo" name the same channel.
            channel = (channel ?? "").Trim().TrimStart('#').ToLowerInvariant();
            if (channel.Length == 0) return;
            // Calling again with the current, connected channel does nothing; any other call tears
            // down the old loop first.
            if (Connected && channel == Channel) return;
            Disconnect();
            Channel = channel;
            // Each call gets a fresh token; Disconnect cancels it, which ends this loop and its
            // pending read.
            cts = new CancellationTokenSource();
            var token = cts.Token;
            // The wait doubles after each drop, 2, 4, 8 and 16 seconds, then stays at 30; a
            // successful join resets it to 2.
            int backoff = 2;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    ws = new ClientWebSocket();
                    await ws.ConnectAsync(new Uri(TwitchAuth.At("wss://irc-ws.chat.twitch.tv:443")), token);
                    // Tags are requested so PRIVMSG lines carry display-name, which Handle reads
                    // first.
                    await Send("CAP REQ :twitch.tv/tags");
                    // The token is offered only for the user's own channel; anywhere else a
                    // justinfan nick with a random five-digit suffix joins, and CanSend stays
                    // false.
                    authed = TwitchAuth.LoggedIn && TwitchAuth.Login == channel;
                    if (authed)
                    {
                        await Send("PASS oauth:" + TwitchAuth.Token);
                        await Send("NICK " + TwitchAuth.Login);
                    }
                    else
                    {
                        await Send("PASS SCHMOOPIIE");
                        await Send("NICK justinfan" + UnityEngine.Random.Range(10000, 99999));
                    }
                    await Send("JOIN #" + channel);
                    Connected = true; backoff = 2;
                    // ReadLoop returns when the server closes, the socket leaves Open or the token
                    // is cancelled; the loop then waits and reconnects unless cancelled.
                    await ReadLoop(token);
                }
                catch (Exception e) when (!token.IsCancellationRequested) { Debug.LogWarning("Twitch: " + e.Message); }
                // Reached after a normal close or a logged failure; once cancelled, the loop
                // breaks here instead of waiting.
                Connected = false;
                if (token.IsCancellationRequested) break;
                await Task.Delay(backoff * 1000);
                backoff = Math.Min(backoff * 2, 30);
            }
        }

        public static void Disconnect()
        {
            // Cancel stops the reconnect loop, and Abort ends the socket at once so a pending
            // ReceiveAsync returns instead of waiting on the server.
            cts?.Cancel();
            try { ws?.Abort(); } catch { }
            Connected = false;
        }

        static async Task Send(string line)
        {
            await sendLock.WaitAsync();
            try
            {
                // IRC lines end with CRLF, and each line goes out as one complete text frame.
                var bytes = Encoding.UTF8.GetBytes(line + "\r\n");
                // CancellationToken.None lets a started send finish even while Disconnect cancels;
                // errors are logged, not rethrown, so callers never see them.
                await ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception e) { Debug.LogWarning("Twitch send: " + e.Message); }
            finally { sendLock.Release(); }
        }

        static async Task ReadLoop(CancellationToken token)
        {
            // One websocket message may take several receives, so text builds up in sb until
            // EndOfMessage, and one message can hold several CRLF-separated IRC lines.
            var buf = new byte[8192];
            var sb = new StringBuilder();
            while (ws.State == WebSocketState.Open && !token.IsCancellationRequested)
            {
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), token);
                if (r.MessageType == WebSocketMessageType.Close) break;
                sb.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
                if (r.EndOfMessage)
                {
                    // RemoveEmptyEntries drops the empty piece after the final CRLF.
                    foreach (var line in sb.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                        await Handle(line);
                    sb.Clear();
                }
            }
        }

        static async Task Handle(string line)
        {
            // The server's keep-alive PING must be answered with PONG or the server drops the
            // connection.
            if (line.StartsWith("PING")) { await Send("PONG :tmi.twitch.tv"); return; }
            // Only chat messages are used; JOIN, numeric replies and every other line are ignored.
            int p = line.IndexOf(" PRIVMSG #", StringComparison.Ordinal);
            if (p < 0) return;
            string user = "";
            int d = line.IndexOf("display-name=", StringComparison.Ordinal);
            // 13 is the length of "display-name="; from "@badge-info=;display-name=Foo;emotes=
            // :foo!foo@host PRIVMSG #chan :hi" this yields "Foo".
            if (d >= 0) { int e = line.IndexOf(';', d); user = line.Substring(d + 13, (e < 0 ? line.Length : e) - d - 13); }
            if (user.Length == 0)
            {
                // For a tagged line, colon is the first " :" after the tags; for ":foo!foo@host
                // PRIVMSG #chan :hi", colon is -1 and bang is 4, so the substring from 1 of length
                // 3 is "foo".
                int bang = line.IndexOf('!'), colon = line.StartsWith(":") ? -1 : line.IndexOf(" :", StringComparison.Ordinal);
                // When display-name is missing or empty, the nick is taken from the
                // ":nick!user@host" prefix that comes after the tags, or starts an untagged line.
                if (bang > 0 && colon >= -1 && colon < bang) user = line.Substring(colon + 2, bang - colon - 2);
            }
            // The text starts after the first " :" following PRIVMSG, so colons inside the message
            // are kept: "PRIVMSG #chan :a :b" yields "a :b".
            int mStart = line.IndexOf(" :", p, StringComparison.Ordinal);
            if (mStart < 0) return;
            // A line with no usable name is still queued, with an empty user.
            Inbox.Enqueue((user, line.Substring(mStart + 2).Trim()));
        }
    }
}
