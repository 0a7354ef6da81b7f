// Stand-in replacement for Twitch's auth (id.twitch.tv device-code OAuth) and chat (irc-ws.chat.twitch.tv IRC over WebSocket) servers, on 127.0.0.1 only.
using System.Collections.Specialized;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

/// <summary>
/// Runs a local HTTP listener that answers a device-code sign-in and turns WebSocket requests into
/// IRC-style chat sessions. A device code that has been approved is exchanged at the token route
/// for an access and refresh token, and a chat NICK that is not justinfan must present that access
/// token as its PASS. The devices, tokens, ids and clients are shared between request tasks and are
/// guarded by one lock. Lines typed on stdin are sent to every channel a client has joined, and a
/// timer drops any client that did not answer the previous PING. Start must run before Stop.
/// </summary>
public static class TwitchServer
{
    class Device { public string Code, User, Login; public DateTime Ends; }
    class Client { public HttpListenerContext Ctx; public WebSocket Ws; public string Nick, Pass; public bool Tags, Authed, Ponged = true; public readonly HashSet<string> Chans = new(); public readonly SemaphoreSlim Lock = new(1, 1); }

    const int TokenLife = 14400, PingEvery = 60;
    static readonly object gate = new();
    static readonly Dictionary<string, Device> devices = new();                 // by device_code
    static readonly Dictionary<string, (string login, DateTime ends)> access = new();
    static readonly Dictionary<string, string> refresh = new(), ids = new();    // refresh token → login, login → user id
    static readonly List<Client> clients = new();
    static string root;
    static int codeLife;
    static HttpListener http;

    // dotnet run --project stubs/TwitchServer -- [port=8788] [code lifetime in seconds=1800]
    public static void Main(string[] args)
    {
        Start(args.Length > 0 ? int.Parse(args[0]) : 8788, args.Length > 1 ? int.Parse(args[1]) : 1800);
        Console.WriteLine($"Twitch stand-in at {root} (game: LORLARIA_TWITCH={root}). Type 'nick: text' or 'text' to chat as a viewer.");
        for (string l; (l = Console.ReadLine()) != null;) if (l.Trim().Length > 0) Viewer(l).Wait();
        Thread.Sleep(Timeout.Infinite);   // stdin closed: keep serving
    }

    public static void Start(int port, int codeSeconds = 1800)
    {
        root = $"http://127.0.0.1:{port}"; codeLife = codeSeconds;
        var http = TwitchServer.http = new HttpListener();
        http.Prefixes.Add(root + "/");
        http.Start();
        _ = Task.Run(async () => { while (true) { var ctx = await http.GetContextAsync(); _ = Task.Run(() => Serve(ctx)); } });
        // Twitch PINGs now and then and drops a client that did not PONG the previous one.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                await Task.Delay(PingEvery * 1000);
                if (!http.IsListening) return;
                foreach (var c in Snapshot())
                    if (!c.Ponged) { Console.WriteLine($"chat: {c.Nick} did not answer PING, dropped"); await Drop(c); }
                    else { c.Ponged = false; await Send(c, "PING :tmi.twitch.tv"); }
            }
        });
    }

    // Tests running it in-process stop it: the listener closes and every chat client is cut off.
    public static void Stop()
    {
        http.Stop();
        foreach (var c in Snapshot()) c.Ctx.Response.Abort();
    }

    static Client[] Snapshot() { lock (gate) return clients.ToArray(); }
    static string Rand(int n, string abc = "abcdefghijklmnopqrstuvwxyz0123456789") => RandomNumberGenerator.GetString(abc, n);
    static string Id(string login) { lock (gate) return ids.TryGetValue(login, out var id) ? id : ids[login] = (100001 + ids.Count).ToString(); }
    static (int, string) Err(int code, string msg) => (code, $"{{\"status\":{code},\"message\":\"{msg}\"}}");

    static async Task Serve(HttpListenerContext ctx)
    {
        var rq = ctx.Request;
        try
        {
            if (rq.IsWebSocketRequest) { await Chat(ctx, (await ctx.AcceptWebSocketAsync(null)).WebSocket); return; }
            var f = HttpUtility.ParseQueryString(rq.HttpMethod == "POST" ? await new StreamReader(rq.InputStream).ReadToEndAsync() : rq.Url.Query);
            var (code, body) = (rq.HttpMethod, rq.Url.AbsolutePath) switch
            {
                ("POST", "/oauth2/device") => NewDevice(),
                ("POST", "/oauth2/token") => Token(f),
                ("GET", "/oauth2/validate") => Validate(rq.Headers["Authorization"]),
                ("GET", "/activate") => Approve(f["device-code"], f["login"] ?? "streamer"),
                _ => Err(404, "not found")
            };
            var res = ctx.Response;
            res.StatusCode = code;
            res.ContentType = body.StartsWith("{") ? "application/json" : "text/plain; charset=utf-8";
            var b = Encoding.UTF8.GetBytes(body);
            res.ContentLength64 = b.Length;
            await res.OutputStream.WriteAsync(b);
            res.Close();
        }
        catch (Exception e) { Console.WriteLine("error: " + e.Message); }
    }

    static (int, string) NewDevice()
    {
        // The form body is ignored here, so no client_id or scope is needed, whereas Twitch
        // rejects a device request without a client_id.
        var d = new Device { Code = Rand(40), User = Rand(8, "ABCDEFGHJKLMNPQRSTUVWXYZ"), Ends = DateTime.UtcNow.AddSeconds(codeLife) };
        lock (gate) devices[d.Code] = d;
        // Opening this page approves the code with no sign-in, using the login from the query or
        // streamer. On Twitch, the viewer has to sign in on Twitch's own activation page.
        string uri = $"{root}/activate?device-code={d.User}";
        Console.WriteLine($"auth: code {d.User}, approve by opening {uri}  (add &login=<name>, default streamer)");
        return (200, $"{{\"device_code\":\"{d.Code}\",\"expires_in\":{codeLife},\"interval\":1,\"user_code\":\"{d.User}\",\"verification_uri\":\"{uri}\"}}");
    }

    static (int, string) Approve(string user, string login)
    {
        login = login.ToLowerInvariant();
        if (!Regex.IsMatch(login, "^[a-z0-9_]{1,25}$")) return (400, "bad login name");
        lock (gate)
        {
            var d = devices.Values.FirstOrDefault(x => x.User == user?.ToUpperInvariant() && x.Ends > DateTime.UtcNow);
            if (d == null) return (404, "unknown or expired code");
            d.Login = login;
        }
        Console.WriteLine($"auth: code {user} approved as {login}");
        return (200, $"Code {user} approved: signed in as {login}. You can close this page.");
    }

    static (int, string) Token(NameValueCollection f)
    {
        string login;
        lock (gate)
        {
            if (f["grant_type"] == "urn:ietf:params:oauth:grant-type:device_code")
            {
                if (!devices.TryGetValue(f["device_code"] ?? "", out var d) || d.Ends < DateTime.UtcNow)
                { devices.Remove(f["device_code"] ?? ""); return Err(400, "invalid device code"); }
                if (d.Login == null) return Err(400, "authorization_pending");
                devices.Remove(d.Code); login = d.Login;
            }
            else if (f["grant_type"] == "refresh_token")
            { if (!refresh.Remove(f["refresh_token"] ?? "", out login)) return Err(400, "Invalid refresh token"); }
            else return Err(400, "missing or unsupported grant_type");
            string a = Rand(30), r = Rand(50);
            access[a] = (login, DateTime.UtcNow.AddSeconds(TokenLife)); refresh[r] = login;
            Console.WriteLine($"auth: token issued to {login} ({f["grant_type"]})");
            // The scopes are always chat:read and chat:edit, whatever was requested, unlike
            // Twitch, which grants the requested scopes.
            return (200, $"{{\"access_token\":\"{a}\",\"expires_in\":{TokenLife},\"refresh_token\":\"{r}\",\"scope\":[\"chat:read\",\"chat:edit\"],\"token_type\":\"bearer\"}}");
        }
    }

    static bool Valid(string tok, out (string login, DateTime ends) t) { lock (gate) return access.TryGetValue(tok ?? "", out t) && t.ends > DateTime.UtcNow; }

    static (int, string) Validate(string auth)
    {
        var m = Regex.Match(auth ?? "", @"^(?i:OAuth|Bearer)\s+(\S+)$");
        if (!Valid(m.Groups[1].Value, out var t)) return Err(401, "invalid access token");
        // This reply has no client_id field, which Twitch's validate response includes.
        return (200, $"{{\"login\":\"{t.login}\",\"scopes\":[\"chat:read\",\"chat:edit\"],\"user_id\":\"{Id(t.login)}\",\"expires_in\":{(int)(t.ends - DateTime.UtcNow).TotalSeconds}}}");
    }

    static async Task Send(Client c, params string[] lines)
    {
        await c.Lock.WaitAsync();
        try { await c.Ws.SendAsync(Encoding.UTF8.GetBytes(string.Join("\r\n", lines) + "\r\n"), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch { }
        finally { c.Lock.Release(); }
    }

    static async Task Drop(Client c)
    {
        await c.Lock.WaitAsync();
        try { await c.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(2)); }
        catch { }
        finally { c.Lock.Release(); c.Ctx.Response.Abort(); }
    }

    static async Task Chat(HttpListenerContext ctx, WebSocket ws)
    {
        var c = new Client { Ctx = ctx, Ws = ws };
        lock (gate) clients.Add(c);
        var buf = new byte[8192];
        var msg = new MemoryStream();
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buf, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) break;
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                foreach (var line in Encoding.UTF8.GetString(msg.ToArray()).Split('\n'))
                    if (line.TrimEnd('\r').Length > 0 && !await Line(c, line.TrimEnd('\r')))
                    { await Drop(c); return; }
                msg.SetLength(0);
            }
        }
        catch { }
        finally { lock (gate) clients.Remove(c); ctx.Response.Abort(); Console.WriteLine($"chat: {c.Nick ?? "client"} disconnected"); }
    }

    // One IRC line from a client; false closes the connection.
    static async Task<bool> Line(Client c, string line)
    {
        var sp = line.Split(' ', 2);
        string arg = sp.Length > 1 ? sp[1].Trim() : "";
        switch (sp[0].ToUpperInvariant())
        {
            case "CAP":
                // Every requested capability is acknowledged and none is refused, whereas Twitch
                // refuses the ones it does not know.
                if (arg.StartsWith("REQ")) { c.Tags |= arg.Contains("twitch.tv/tags"); await Send(c, ":tmi.twitch.tv CAP * ACK " + arg.Substring(3).Trim()); }
                break;
            case "PASS": c.Pass = arg; break;
            case "NICK":
                c.Nick = arg.ToLowerInvariant();
                if (!c.Nick.StartsWith("justinfan"))
                {
                    if (!Valid(c.Pass?.StartsWith("oauth:") == true ? c.Pass.Substring(6) : "", out var t))
                    {
                        Console.WriteLine($"chat: login failed for {c.Nick}");
                        await Send(c, ":tmi.twitch.tv NOTICE * :Login authentication failed");
                        return false;
                    }
                    c.Nick = t.login; c.Authed = true;
                }
                // Only 001 and 376 are sent, not Twitch's full welcome sequence.
                await Send(c, $":tmi.twitch.tv 001 {c.Nick} :Welcome, GLHF!", $":tmi.twitch.tv 376 {c.Nick} :>");
                Console.WriteLine($"chat: {c.Nick} connected{(c.Authed ? " (signed in)" : " (anonymous)")}");
                break;
            case "JOIN":
                if (c.Nick == null) break;
                foreach (var ch in arg.Split(',').Select(x => x.Trim().TrimStart('#').ToLowerInvariant()).Where(x => x.Length > 0))
                {
                    lock (gate) c.Chans.Add(ch);
                    await Send(c, $":{c.Nick}!{c.Nick}@{c.Nick}.tmi.twitch.tv JOIN #{ch}",
                        $":{c.Nick}.tmi.twitch.tv 353 {c.Nick} = #{ch} :{c.Nick}", $":{c.Nick}.tmi.twitch.tv 366 {c.Nick} #{ch} :End of /NAMES list");
                    Console.WriteLine($"chat: {c.Nick} joined #{ch}");
                }
                break;
            case "PING": await Send(c, ":tmi.twitch.tv PONG tmi.twitch.tv " + arg); break;
            case "PONG": c.Ponged = true; break;
            case "PRIVMSG":
                int k = arg.IndexOf(" :", StringComparison.Ordinal);
                // The message is only printed here and never reaches the other clients in the
                // channel, unlike Twitch.
                if (c.Authed && k > 0) Console.WriteLine($"{arg[..k]} <{c.Nick}> {arg[(k + 2)..]}");   // anonymous accounts can't chat
                break;
        }
        return true;
    }

    // A line typed on stdin: "nick: text" or bare "text" (as espectador1), sent to every joined channel.
    public static async Task Viewer(string line)
    {
        var m = Regex.Match(line, @"^\s*([\p{L}\p{N}_]{1,25}):\s*(.*)$");
        string name = m.Success ? m.Groups[1].Value : "espectador1", text = m.Success ? m.Groups[2].Value : line.Trim();
        string login = name.ToLowerInvariant();
        (Client c, string ch)[] to;
        lock (gate) to = clients.SelectMany(c => c.Chans.Select(ch => (c, ch))).ToArray();
        foreach (var (c, ch) in to)
        {
            string tags = $"@badge-info=;badges=;color=;display-name={name};emotes=;first-msg=0;flags=;id={Guid.NewGuid()};mod=0;room-id={Id(ch)};"
                + $"subscriber=0;tmi-sent-ts={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()};turbo=0;user-id={Id(login)};user-type= ";
            await Send(c, (c.Tags ? tags : "") + $":{login}!{login}@{login}.tmi.twitch.tv PRIVMSG #{ch} :{text}");
        }
        Console.WriteLine(to.Length == 0 ? "(no client has joined a channel yet)" : $"-> {name}: {text}");
    }
}
