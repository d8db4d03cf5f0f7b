/*
 * Runs the online flow against an in-process NakamaServer: a dedicated game server that registers
 * and sends heartbeats, registration retries and missing-config exits, lobby and matchmaking
 * screens that queue through RPCs, and quitting a match back to Home. Each test instance starts
 * its own NakamaServer on a free port with 1-second heartbeats, records Unity log messages for
 * assertions and registers a Home scene whose rig carries MatchLifecycle and a MatchmakingService
 * pointed at that port. Server settings come from environment variables that ServerConfig sets
 * before Host.StartPlayer boots Home. Dispose unhooks the logger, clears those variables, stops
 * Nakama and shuts both Mirror sides down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using Mirror;
using Nakama;
using NakamaStandIn;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class OnlineTests : Scene, IDisposable
{
    readonly NakamaServer nakama;
    readonly int nakamaPort = FreePort(), gamePort = FreePort();
    /// <summary>
    /// Every Unity log message in arrival order, searched with Contains and StartsWith.
    /// </summary>
    readonly List<string> log = new List<string>();
    /// <summary>
    /// All variables ServerConfig sets, so Dispose and the missing-config case can clear them.
    /// </summary>
    static readonly string[] EnvNames = { "GS_PUBLIC_HOST", "GS_NAKAMA_URL", "NAKAMA_HTTP_KEY", "GS_SHARED_SECRET", "GS_PORT" };

    public OnlineTests()
    {
        // HeartbeatSeconds 1 is the interval behind the "heartbeat every 1s" log line the
        // registration test waits for.
        nakama = new NakamaServer(new NakamaOptions { Port = nakamaPort, HeartbeatSeconds = 1 });
        nakama.Start();
        Application.logMessageReceived += Log;
    }

    void Log(string s, string trace, LogType t) => log.Add(s);

    public void Dispose()
    {
        Application.logMessageReceived -= Log;
        // Environment variables are process-wide, so clearing them keeps one test's server
        // settings from reaching the next.
        foreach (var n in EnvNames) Environment.SetEnvironmentVariable(n, null);
        nakama.Dispose();
        NetworkClient.Shutdown();
        NetworkServer.Shutdown();
    }

    /// <summary>
    /// Registers a factory for Home; extra lets a caller add components to the rig.
    /// </summary>
    void HomeScene(Action<GameObject> extra = null) =>
        SceneManager.Register("Home", () => Rig(gamePort, rig => { rig.AddComponent<MatchLifecycle>(); rig.AddComponent<MatchmakingService>().port = nakamaPort; extra?.Invoke(rig); }));

    /// <summary>
    /// The default key equals the http_key RegisterGameServer puts in its URL; the back-off test
    /// passes "wrong-key" to make registration fail.
    /// </summary>
    void ServerConfig(string httpKey = "defaulthttpkey")
    {
        Environment.SetEnvironmentVariable("GS_PUBLIC_HOST", "127.0.0.1");
        Environment.SetEnvironmentVariable("GS_NAKAMA_URL", $"http://127.0.0.1:{nakamaPort}");
        Environment.SetEnvironmentVariable("NAKAMA_HTTP_KEY", httpKey);
        Environment.SetEnvironmentVariable("GS_SHARED_SECRET", "devsecret");
        Environment.SetEnvironmentVariable("GS_PORT", gamePort.ToString());
    }

    [Fact]
    public void Dedicated_server_registers_and_reports_players_in_heartbeats()
    {
        ServerConfig();
        HomeScene();
        // The second argument is true here and false in the client-build case, which expects no
        // GameServerBootstrap.
        Host.StartPlayer("Home", true, typeof(GameServerBootstrap).Assembly);
        string id = $"127.0.0.1:{gamePort}";
        Assert.True(Until(() => nakama.Servers.ContainsKey(id)));
        Assert.True(NetworkServer.active);
        Assert.Contains($"GameServer: listening on 127.0.0.1:{gamePort} as '{id}'", log);
        Assert.True(Until(() => log.Contains("GameServer: registered with Nakama (heartbeat every 1s)")));
        Assert.True(Until(() => nakama.Servers[id].Heartbeats > 0));
        // With no players connected the registered server is not in use.
        Assert.False(nakama.Servers[id].InUse);

        NetworkManager.singleton.StartClient();                // a player joins this server
        Assert.True(Until(() => nakama.Servers[id].PlayerCount == 1 && nakama.Servers[id].InUse));

        nakama.Servers.Clear();                                // Nakama forgot it: it registers again
        Assert.True(Until(() => nakama.Servers.ContainsKey(id)));
        Assert.Contains("GameServer: Nakama asked us to re-register.", log);
    }

    [Fact]
    public void Registration_backs_off_while_refused_and_missing_config_quits_with_1()
    {
        ServerConfig("wrong-key");
        HomeScene();
        Host.StartPlayer("Home", true, typeof(GameServerBootstrap).Assembly);
        // A wrong HTTP key gives HTTP 401; attempt 2 must come 1.95 to 2.6 s after attempt 1,
        // attempt 3 must follow, and nothing is registered.
        Assert.True(Until(() => log.Any(l => l.StartsWith("GameServer: registration attempt 1 failed - HTTP 401"))));
        float first = Time.time;
        Assert.True(Until(() => log.Any(l => l.StartsWith("GameServer: registration attempt 2 failed"))));
        Assert.InRange(Time.time - first, 1.95f, 2.6f);
        Assert.True(Until(() => log.Any(l => l.StartsWith("GameServer: registration attempt 3 failed"))));
        Assert.Empty(nakama.Servers);

        new OnlineTests_();                                     // a fresh process, without configuration
        // With every variable cleared, the player must ask to quit with exit code 1 and log the
        // missing GS_PUBLIC_HOST and GS_NAKAMA_URL with their command-line flags.
        foreach (var n in EnvNames) Environment.SetEnvironmentVariable(n, null);
        HomeScene();
        Host.StartPlayer("Home", true, typeof(GameServerBootstrap).Assembly);
        Run(0.1f);
        Assert.True(Host.QuitRequested);
        Assert.Equal(1, Host.ExitCode);
        Assert.Contains(log, l => l.StartsWith("GameServer: missing required configuration: GS_PUBLIC_HOST/-public-host GS_NAKAMA_URL/-nakama-url"));

        new OnlineTests_();                                     // a client build: no server, no quit
        HomeScene();
        // A client build with the same empty settings must neither quit nor create the bootstrap
        // instance.
        Host.StartPlayer("Home", false, typeof(GameServerBootstrap).Assembly);
        Run(0.1f);
        Assert.False(Host.QuitRequested);
        Assert.Null(GameServerBootstrap.Instance);
    }
    /// <summary>
    /// An empty Scene subclass constructed between phases of the back-off test.
    /// </summary>
    class OnlineTests_ : Scene { }

    /// <summary>Another player, queued through Nakama as a second client would.</summary>
    async System.Threading.Tasks.Task<ISession> Bob(Client client)
    {
        // Device id device-bob with username bob; the join RPC asks for OneVsOne, the mode whose
        // two-player lobby the tests fill.
        var s = await client.AuthenticateDeviceAsync("device-bob", "bob");
        await client.RpcAsync(s, "rpc_mm_join", "{\"mode\":\"OneVsOne\"}");
        return s;
    }

    /// <summary>
    /// Starts a Mirror server and registers it as gs1 with capacity 10 straight through Nakama's
    /// HTTP RPC route; the key and X-GS-Secret are the same values ServerConfig uses, and unwrap
    /// sends the JSON body as it is.
    /// </summary>
    void RegisterGameServer()
    {
        NetworkManager.singleton.StartServer();
        var req = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{nakamaPort}/v2/rpc/rpc_gs_register?http_key=defaulthttpkey&unwrap")
        { Content = new StringContent($"{{\"server_id\":\"gs1\",\"public_host\":\"127.0.0.1\",\"port\":{gamePort},\"capacity\":10}}", Encoding.UTF8, "application/json") };
        req.Headers.Add("X-GS-Secret", "devsecret");
        // Send blocks until the reply; a failing status fails the test here.
        Assert.True(new HttpClient().Send(req).IsSuccessStatusCode);
    }

    /// <summary>
    /// Builds the panel inactive so its status text and player slots are set before LobbyManager is
    /// enabled; activating it starts the search.
    /// </summary>
    LobbyManager Panel()
    {
        var go = new GameObject("LobbyPanel");
        go.SetActive(false);
        var panel = go.AddComponent<LobbyManager>();
        panel.statusText = new GameObject("Status").AddComponent<TextMeshProUGUI>();
        panel.player1 = new GameObject("P1");
        panel.player2 = new GameObject("P2");
        return panel;
    }

    [Fact]
    public void Lobby_panel_fills_its_slots_then_closes_and_connects()
    {
        HomeScene();
        Host.StartPlayer("Home", false);
        NetworkManager.singleton.GetComponent<MatchmakingService>().username = "ann";
        RegisterGameServer();
        var panel = Panel();
        panel.gameObject.SetActive(true);
        // On enable the panel shows the search text with only the first slot, then the waiting
        // count once the join is in.
        Assert.Equal("Searching for a 1 vs 1 match...", panel.statusText.text);
        Assert.True(panel.player1.activeSelf && !panel.player2.activeSelf);
        Assert.True(Until(() => panel.statusText.text == "Waiting for players (1/2)..."));

        int most = 0;
        // OnPlayerCount is static; most keeps the highest count seen, which must reach 2 once bob
        // joins.
        MatchmakingService.OnPlayerCount += n => most = Math.Max(most, n);
        Bob(new Client("http", "127.0.0.1", nakamaPort, "defaultkey")).Wait();
        // Two players form the match: the panel closes, slot 2 shows and the client connects to
        // gs1.
        Assert.True(Until(() => !panel.gameObject.activeSelf));
        Assert.Equal(2, most);
        Assert.True(panel.player2.activeSelf);
        Assert.True(Until(() => NetworkServer.connections.Count == 1 && NetworkClient.isConnected));
    }

    [Fact]
    public void Lobby_panel_cancel_leaves_the_queue_and_errors_show_as_status()
    {
        HomeScene();
        Host.StartPlayer("Home", false);
        var panel = Panel();
        panel.gameObject.SetActive(true);
        Assert.True(Until(() => panel.statusText.text == "Waiting for players (1/2)..."));
        // QuitButton hides the panel and leaves the queue.
        panel.QuitButton();
        Assert.False(panel.gameObject.activeSelf);
        panel.gameObject.SetActive(true);                      // queued again with its session, so the join is on its way,
        panel.QuitButton();                                    // and cancelled in the same frame

        // bob ends up alone in a lobby instead of joining ann's
        var bob = new Client("http", "127.0.0.1", nakamaPort, "defaultkey");
        var s = Bob(bob).Result;
        Assert.True(Until(() => bob.RpcAsync(s, "rpc_mm_join", "{\"mode\":\"OneVsOne\"}").Result.Payload.Contains("\"players\":[{\"username\":\"bob\",\"team\":0}]")));

        // With Nakama stopped, a new panel for user cy must show the join failure in its status
        // and stay open.
        nakama.Dispose();
        var offline = Panel();
        NetworkManager.singleton.GetComponent<MatchmakingService>().username = "cy";
        offline.gameObject.SetActive(true);
        Assert.True(Until(() => offline.statusText.text.StartsWith("Could not join the queue")));
        Assert.True(offline.gameObject.activeSelf);
    }

    [Fact]
    public void Matchmaking_screen_shows_team_rosters_and_hides_on_close()
    {
        HomeScene();
        Host.StartPlayer("Home", false);
        NetworkManager.singleton.GetComponent<MatchmakingService>().username = "ann";
        RegisterGameServer();
        // One roster slot: a name text plus the empty and filled state objects it switches
        // between.
        MatchmakingScreen.MatchmakingPlayerScreenReferences Slot() => new MatchmakingScreen.MatchmakingPlayerScreenReferences
        { name = new GameObject("Name").AddComponent<TextMeshProUGUI>(), emptyState = new GameObject("Empty"), filledState = new GameObject("Filled") };
        var a = Slot(); var b = Slot();
        var go = new GameObject("Screen");
        go.SetActive(false);
        var screen = go.AddComponent<MatchmakingScreen>();
        // The team arrays and status text are private fields, set by reflection while the object
        // is inactive so they are in place before it enables.
        typeof(MatchmakingScreen).GetField("playersTeamA", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(screen, new[] { a });
        typeof(MatchmakingScreen).GetField("playersTeamB", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(screen, new[] { b });
        var status = new GameObject("Status").AddComponent<TextMeshProUGUI>();
        typeof(MatchmakingScreen).GetField("statusText", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(screen, status);
        go.SetActive(true);
        // Team B shows "Searching..." until filled; ann's name reaches team A's slot after the
        // join.
        Assert.Equal("Searching...", b.name.text);
        Assert.True(Until(() => a.name.text == "ann"));
        Assert.True(b.emptyState.activeSelf && !b.filledState.activeSelf);

        string bRoster = null;
        // OnRosterChanged is static; the handler keeps the first username on team 1.
        MatchmakingService.OnRosterChanged += r => bRoster = r.Team(1).FirstOrDefault()?.username;
        Bob(new Client("http", "127.0.0.1", nakamaPort, "defaultkey")).Wait();
        // When the match forms the screen hides but keeps the last roster: bob's slot filled and
        // the status announcing the join.
        Assert.True(Until(() => !go.activeSelf));
        Assert.Equal("bob", bRoster);
        Assert.Equal("bob", b.name.text);
        Assert.True(b.filledState.activeSelf && !b.emptyState.activeSelf);
        Assert.Equal("Match found! Joining the server...", status.text);
    }

    [Fact]
    public void Quit_leaves_the_match_for_home_through_matchmaking_or_by_stopping()
    {
        HomeScene();
        Host.StartPlayer("Home", false);
        // Kept so a reloaded Home can be recognised by a different NetworkManager singleton.
        var first = NetworkManager.singleton;
        NetworkManager.singleton.StartHost();
        var quit = Add<MatchQuitButton>("Quit");
        quit.Quit();                                           // through MatchmakingService
        Run(0.1f);
        Assert.False(NetworkClient.active || NetworkServer.active);   // a host stops both sides
        Assert.NotSame(first, NetworkManager.singleton);       // Home was loaded again
        Assert.Equal("Home", SceneManager.GetActiveScene().name);

        // Home is registered again with a plain rig, so Quit finds no MatchmakingService and stops
        // the host itself.
        SceneManager.Register("Home", () => Rig(gamePort));    // a Home without matchmaking
        SceneManager.LoadScene("Home");
        Run(0.1f);
        NetworkManager.singleton.StartHost();
        quit = Add<MatchQuitButton>("Quit");
        quit.Quit();
        // Both sides are already stopped inside Quit, before any frame runs; one frame later no
        // MatchQuitButton is left.
        Assert.False(NetworkServer.active || NetworkClient.active);
        Run(0.1f);
        Assert.Null(UnityEngine.Object.FindAnyObjectByType<MatchQuitButton>());
    }
}
