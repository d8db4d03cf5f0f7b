// Stand-in of the game's Nakama server: device sessions, the game servers' registration and
// heartbeat RPCs (checked against the http key and shared secret), and the matchmaking lobby RPCs
// (checked against the session). Every answer is computed from what it was sent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace NakamaStandIn
{
    /// <summary>
    /// Each HTTP request is handled on its own pool task, and the server, lobby and username tables
    /// are changed under one lock. Game servers first register, then send heartbeats with their
    /// player count and in_use flag. A lobby that fills is handed the first free server with enough
    /// capacity, which stays reserved for 30 seconds unless a heartbeat reports it in use.
    /// </summary>
    public class NakamaOptions
    {
        public int Port = 7350;
        public string HttpKey = "defaulthttpkey";
        public string SharedSecret = "devsecret";
        public string ServerKey = "defaultkey";
        public int HeartbeatSeconds = 5;
    }

    public class GameServerEntry
    {
        public string Id, Host, Region;
        public int Port, Capacity, PlayerCount, Heartbeats;
        public bool InUse;
        public DateTime ReservedUntil;
        public bool Free => !InUse && PlayerCount == 0 && DateTime.UtcNow > ReservedUntil;
    }

    class Lobby
    {
        public string Id, Mode, State = "waiting";
        public int Size;
        public readonly List<(string userId, string username)> Players = new List<(string, string)>();
        public GameServerEntry Server;
    }

    public class NakamaServer : IDisposable
    {
        readonly NakamaOptions o;
        readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// The signing key is drawn anew for each process, so tokens stop verifying after a
        /// restart, whereas Nakama signs with its configured session key.
        /// </summary>
        readonly byte[] signingKey = RandomNumberGenerator.GetBytes(32);
        readonly object gate = new object();
        public readonly Dictionary<string, GameServerEntry> Servers = new Dictionary<string, GameServerEntry>();
        readonly Dictionary<string, Lobby> lobbies = new Dictionary<string, Lobby>();
        readonly Dictionary<string, string> usernames = new Dictionary<string, string>();
        static readonly Dictionary<string, int> ModeSizes = new Dictionary<string, int> { { "OneVsOne", 2 } };
        public int Port { get; private set; }

        public NakamaServer(NakamaOptions options) { o = options; }

        public void Start()
        {
            Port = o.Port;
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Start();
            Task.Run(Loop);
        }

        async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch (Exception) { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        public void Dispose() { try { listener.Stop(); listener.Close(); } catch (Exception) { } }

        void Handle(HttpListenerContext ctx)
        {
            int status = 200; string body;
            try
            {
                string text = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                string path = ctx.Request.Url.AbsolutePath;
                if (ctx.Request.HttpMethod == "POST" && path == "/v2/account/authenticate/device") body = Authenticate(ctx.Request, text);
                else if (ctx.Request.HttpMethod == "POST" && path.StartsWith("/v2/rpc/")) body = Rpc(ctx.Request, Uri.UnescapeDataString(path.Substring(8)), text);
                else throw new ApiError(404, 5, "Not found");
            }
            catch (ApiError e) { status = e.Status; body = new JsonObject { ["error"] = e.Message, ["message"] = e.Message, ["code"] = e.Code }.ToJsonString(); }
            catch (Exception e) { status = 400; body = new JsonObject { ["error"] = e.Message, ["message"] = e.Message, ["code"] = 3 }.ToJsonString(); }
            var bytes = Encoding.UTF8.GetBytes(body);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        class ApiError : Exception { public int Status, Code; public ApiError(int s, int c, string m) : base(m) { Status = s; Code = c; } }

        // ---- sessions ----
        string Authenticate(HttpListenerRequest req, string text)
        {
            string basic = req.Headers["Authorization"] ?? "";
            string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(o.ServerKey + ":"));
            if (basic != expected) throw new ApiError(401, 16, "Server key invalid");
            string deviceId = JsonNode.Parse(text)?["id"]?.GetValue<string>();
            if (string.IsNullOrEmpty(deviceId) || deviceId.Length < 10 || deviceId.Length > 128) throw new ApiError(400, 3, "Device ID invalid, must be 10-128 bytes.");
            // The user id is an MD5 hash of the device id, so the same device always maps to the
            // same id; Nakama draws a random id when it creates the account.
            string userId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(deviceId))).ToString();
            bool created;
            lock (gate)
            {
                created = !usernames.ContainsKey(userId);
                // Without a username in the query, the device id becomes the username; Nakama
                // generates a random one instead.
                if (created) usernames[userId] = req.QueryString["username"] ?? deviceId;
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return new JsonObject { ["token"] = Token(userId, usernames[userId], now + 3600), ["refresh_token"] = Token(userId, usernames[userId], now + 7200), ["created"] = created }.ToJsonString();
        }

        string Token(string uid, string usn, long exp)
        {
            string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            string head = B64(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            string payload = B64(Encoding.UTF8.GetBytes(new JsonObject { ["uid"] = uid, ["usn"] = usn, ["exp"] = exp, ["iat"] = exp - 3600, ["tid"] = Guid.NewGuid().ToString() }.ToJsonString()));
            return head + "." + payload + "." + B64(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(head + "." + payload)));
        }

        string UserFromToken(string auth)
        {
            if (auth == null || !auth.StartsWith("Bearer ")) throw new ApiError(401, 16, "Auth token required");
            var parts = auth.Substring(7).Split('.');
            if (parts.Length != 3 || Token2Sig(parts[0] + "." + parts[1]) != parts[2]) throw new ApiError(401, 16, "Auth token invalid");
            string json = Encoding.UTF8.GetString(Convert.FromBase64String(Pad(parts[1].Replace('-', '+').Replace('_', '/'))));
            var p = JsonNode.Parse(json);
            if (p["exp"].GetValue<long>() < DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new ApiError(401, 16, "Auth token invalid");
            return p["uid"].GetValue<string>();
        }
        string Token2Sig(string data) => Convert.ToBase64String(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(data))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        static string Pad(string s) => s + new string('=', (4 - s.Length % 4) % 4);

        // ---- RPCs ----
        string Rpc(HttpListenerRequest req, string id, string text)
        {
            if (req.QueryString["http_key"] != null)
            {
                if (req.QueryString["http_key"] != o.HttpKey) throw new ApiError(401, 16, "HTTP key invalid");
                if (req.Headers["X-GS-Secret"] != o.SharedSecret) throw new ApiError(401, 16, "Game server secret invalid");
                // Game-server calls parse the body as a JSON object whether or not unwrap is
                // given, where Nakama without unwrap expects the body as a JSON-encoded string;
                // the session path below accepts both forms.
                var input = JsonNode.Parse(string.IsNullOrEmpty(text) ? "{}" : text);
                string result;
                lock (gate)
                {
                    if (id == "rpc_gs_register") result = Register(input);
                    else if (id == "rpc_gs_heartbeat") result = Heartbeat(input);
                    else throw new ApiError(404, 5, "RPC function not found");
                }
                if (req.Url.Query.Contains("unwrap")) return result;
                return new JsonObject { ["id"] = id, ["payload"] = result }.ToJsonString();
            }
            string user = UserFromToken(req.Headers["Authorization"]);
            string payload = text.TrimStart().StartsWith("\"") ? JsonSerializer.Deserialize<string>(text) : text;
            var args = JsonNode.Parse(string.IsNullOrEmpty(payload) ? "{}" : payload);
            string answer;
            lock (gate)
            {
                switch (id)
                {
                    case "rpc_mm_join": answer = Join(user, args); break;
                    case "rpc_mm_status": answer = Describe(FindLobby(args)); break;
                    case "rpc_mm_leave": answer = Leave(user, args); break;
                    default: throw new ApiError(404, 5, "RPC function not found");
                }
            }
            return new JsonObject { ["id"] = id, ["payload"] = answer }.ToJsonString();
        }

        string Register(JsonNode a)
        {
            string id = a["server_id"]?.GetValue<string>();
            if (string.IsNullOrEmpty(id)) throw new ApiError(400, 3, "server_id required");
            Servers[id] = new GameServerEntry
            {
                Id = id, Host = a["public_host"]?.GetValue<string>(), Port = a["port"]?.GetValue<int>() ?? 0,
                Region = a["region"]?.GetValue<string>(), Capacity = a["capacity"]?.GetValue<int>() ?? 0
            };
            Console.WriteLine($"registered game server {id} at {Servers[id].Host}:{Servers[id].Port}, capacity {Servers[id].Capacity}");
            return new JsonObject { ["heartbeat_sec"] = o.HeartbeatSeconds }.ToJsonString();
        }

        string Heartbeat(JsonNode a)
        {
            string id = a["server_id"]?.GetValue<string>();
            if (id == null || !Servers.TryGetValue(id, out var s)) return new JsonObject { ["reregister"] = true }.ToJsonString();
            s.Heartbeats++;
            s.PlayerCount = a["player_count"]?.GetValue<int>() ?? 0;
            s.InUse = a["in_use"]?.GetValue<bool>() ?? false;
            if (s.InUse) s.ReservedUntil = DateTime.MinValue;
            Console.WriteLine($"heartbeat from {id}: {s.PlayerCount} players, in_use {s.InUse.ToString().ToLowerInvariant()}");
            return new JsonObject { ["reregister"] = false }.ToJsonString();
        }

        string Join(string user, JsonNode a)
        {
            string mode = a["mode"]?.GetValue<string>();
            if (mode == null || !ModeSizes.TryGetValue(mode, out int size)) throw new ApiError(400, 3, "Unknown mode");
            var lobby = lobbies.Values.FirstOrDefault(l => l.State != "ready" && l.Players.Any(p => p.userId == user))
                        ?? lobbies.Values.FirstOrDefault(l => l.Mode == mode && l.State == "waiting" && l.Players.Count < l.Size);
            if (lobby == null)
            {
                lobby = new Lobby { Id = Guid.NewGuid().ToString(), Mode = mode, Size = size };
                lobbies[lobby.Id] = lobby;
            }
            if (!lobby.Players.Any(p => p.userId == user)) lobby.Players.Add((user, usernames[user]));
            if (lobby.Players.Count >= lobby.Size) lobby.State = "full";
            return Describe(lobby);
        }

        Lobby FindLobby(JsonNode a)
        {
            string id = a["lobby_id"]?.GetValue<string>();
            if (id == null || !lobbies.TryGetValue(id, out var lobby)) throw new ApiError(404, 5, "Lobby not found");
            return lobby;
        }

        string Leave(string user, JsonNode a)
        {
            var lobby = FindLobby(a);
            lobby.Players.RemoveAll(p => p.userId == user);
            if (lobby.Players.Count == 0) lobbies.Remove(lobby.Id);
            else if (lobby.State == "full") lobby.State = "waiting";
            return Describe(lobby);
        }

        /// <summary>The lobby as the clients read it; a full lobby is handed a free registered server.</summary>
        string Describe(Lobby lobby)
        {
            if (lobby.State == "full")
            {
                var server = Servers.Values.FirstOrDefault(s => s.Free && s.Capacity >= lobby.Size);
                if (server != null)
                {
                    server.ReservedUntil = DateTime.UtcNow.AddSeconds(30);
                    lobby.Server = server; lobby.State = "ready";
                }
            }
            var players = new JsonArray();
            for (int i = 0; i < lobby.Players.Count; i++) players.Add(new JsonObject { ["username"] = lobby.Players[i].username, ["team"] = i % 2 });
            return new JsonObject
            {
                ["lobby_id"] = lobby.Id, ["mode"] = lobby.Mode, ["state"] = lobby.State, ["size"] = lobby.Size, ["players"] = players,
                ["server_host"] = lobby.Server?.Host, ["server_port"] = lobby.Server?.Port ?? 0
            }.ToJsonString();
        }
    }
}
