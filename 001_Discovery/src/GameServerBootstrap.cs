/*
 * Boots a headless dedicated server. When the process runs in batch mode, it creates one
 * persistent object whose Awake reads settings, taking command-line arguments first and
 * environment variables second. Its Start then runs a boot coroutine that validates the settings,
 * configures NakamaServerApi, loads Home if needed, sets the transport port and connection cap,
 * starts the Mirror server, and then registers. Registration retries until it succeeds and then
 * starts a heartbeat coroutine that reports the player count and whether a match is running. A
 * reregister reply hands control back to registration, which starts a new heartbeat loop.
 */
using System;
using System.Collections;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Headless dedicated-game-server logic. Reads its configuration from the command line or the
/// environment, loads the Home scene, starts the Mirror server on the configured port, registers
/// with Nakama and then keeps sending heartbeats with the current player count.
/// </summary>
public class GameServerBootstrap : MonoBehaviour
{
    private const string HomeScene = "Home";
    /// <summary>
    /// Used when no port is given or the given value doesn't parse as an int.
    /// </summary>
    private const int DefaultGsPort = 25565;
    /// <summary>
    /// Serves both as Mirror's maxConnections and as the capacity sent at registration.
    /// </summary>
    private const int MaxPlayers = 10;
    private string _publicHost;
    private int _port;
    private string _nakamaUrl;
    private string _httpKey;
    private string _sharedSecret;
    /// <summary>
    /// Default interval, replaced only by a positive heartbeat_sec in the registration reply.
    /// </summary>
    private int _heartbeatSeconds = 15;

    /// <summary>True once the game-server bootstrap has started in this process.</summary>
    public static bool IsGameServer { get; private set; }

    public static GameServerBootstrap Instance { get; private set; }

    /// <summary>The server identity we registered with Nakama.</summary>
    public static string ServerId { get; private set; } = string.Empty;

    // ---------------------------------------------------------------------------------------------

    /// <summary>Runs right after the first scene is loaded in every build; only the headless
    /// (batch-mode) dedicated-server build creates the persistent bootstrap object.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    private static void AutoBoot()
    {
        // Non-batch runs return here, so no bootstrap object or server ever exists in them.
        if (!Application.isBatchMode) return;
        var go = new GameObject("[GameServerBootstrap]");
        // Keeps the object and its coroutines alive across the Home scene load.
        DontDestroyOnLoad(go);
        go.AddComponent<GameServerBootstrap>();
    }

    private void Awake()
    {
        // A second copy destroys itself before touching any static state.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
        IsGameServer = true;
        Application.targetFrameRate = 60;
        Application.runInBackground = true;
        // Reading settings here sets ServerId before Start begins the boot sequence.
        ReadConfiguration();
    }

    private void Start()
    {
        StartCoroutine(BootSequence());
    }

    private void ReadConfiguration()
    {
        // For each setting, a command-line value wins and the environment variable is the
        // fallback; Env treats blank variables as unset.
        _publicHost = Arg("-public-host") ?? Env("GS_PUBLIC_HOST");
        _nakamaUrl  = Arg("-nakama-url")  ?? Env("GS_NAKAMA_URL");
        _httpKey    = Arg("-http-key")     ?? Env("NAKAMA_HTTP_KEY");
        _sharedSecret = Arg("-gs-secret") ?? Env("GS_SHARED_SECRET");
        string portStr = Arg("-port") ?? Env("GS_PORT");
        // With "-port 7777" the port is 7777; a missing value or "abc" gives 25565.
        _port = int.TryParse(portStr, out int p) ? p : DefaultGsPort;
        // The fallback ID joins host and port, so host "gs1" on port 7777 gives "gs1:7777".
        ServerId = Arg("-server-id") ?? Env("GS_SERVER_ID") ?? $"{_publicHost}:{_port}";
    }

    private bool ValidateConfiguration()
    {
        // Collects every missing setting so that a single log line names all of them.
        string missing = string.Empty;
        if (string.IsNullOrEmpty(_publicHost)) missing += " GS_PUBLIC_HOST/-public-host";
        if (string.IsNullOrEmpty(_nakamaUrl))   missing += " GS_NAKAMA_URL/-nakama-url";
        if (string.IsNullOrEmpty(_httpKey))     missing += " NAKAMA_HTTP_KEY/-http-key";
        if (string.IsNullOrEmpty(_sharedSecret)) missing += " GS_SHARED_SECRET/-gs-secret";
        if (missing.Length == 0) return true;

        Debug.LogError($"GameServer: missing required configuration:{missing}. Shutting down.");
        return false;
    }

    private System.Collections.IEnumerator BootSequence()
    {
        // Checked before anything contacts Nakama or opens a port.
        if (!ValidateConfiguration()) { Quit(1); yield break; }

        // Must come before any Rpc call in Register or HeartbeatLoop.
        NakamaServerApi.Instance.Configure(_nakamaUrl, _httpKey, _sharedSecret);

        if (SceneManager.GetActiveScene().name != HomeScene)
        {
            AsyncOperation load = SceneManager.LoadSceneAsync(HomeScene);
            while (load != null && !load.isDone) yield return null;
        }
        yield return null; // let the scene's objects finish Awake/Start

        NetworkManager manager = NetworkManager.singleton;
        if (manager == null)
        {
            Debug.LogError($"GameServer: no NetworkManager in scene '{HomeScene}'. Shutting down.");
            Quit(1);
            yield break;
        }

        // The port and connection cap are applied before StartServer so the server starts with
        // them.
        ApplyTransportPort(_port);
        manager.maxConnections = MaxPlayers;
        manager.StartServer();
        Debug.Log($"GameServer: listening on {_publicHost}:{_port} as '{ServerId}'");
        // Registration begins only after StartServer has been called.
        yield return Register();
    }

    /// <summary>Sets the listen port on a KcpTransport or PortTransport; any other transport
    /// is left at its configured value (with a warning).</summary>
    private void ApplyTransportPort(int port)
    {
        // The cast to ushort wraps values above 65535; for example, 70000 becomes 4464.
        if (Transport.active is kcp2k.KcpTransport kcp) kcp.port = (ushort)port;
        else if (Transport.active is PortTransport pt) pt.Port = (ushort)port;
        else Debug.LogWarning($"GameServer: transport {Transport.active?.GetType().Name ?? "none"}" +
                                " has no port to set; using its configured value.");
    }

    /// <summary>Registers with Nakama, retrying with a growing delay (capped at 30s) until it
    /// succeeds, then starts the heartbeat loop.</summary>
    private System.Collections.IEnumerator Register()
    {
        // Falls back to "lan" when neither the argument nor the variable is set.
        string region = Arg("-region") ?? Env("GS_REGION") ?? "lan";
        // Built once and reused unchanged for every retry.
        string payload = "{\"server_id\":\"" + ServerId + "\",\"public_host\":\"" + _publicHost + "\"," +
                         $"\"port\":{_port}," +
                         "\"region\":\"" + region + "\",\"build_version\":\"" + Application.version + "\"," +
                         $"\"capacity\":{MaxPlayers}}}";

        bool registered = false;
        int attempt = 0;
        while (!registered)
        {
            attempt++;
            // On success, the callback sets registered and may adopt heartbeat_sec from the reply;
            // a missing or zero value keeps the current interval.
            yield return NakamaServerApi.Instance.Rpc("rpc_gs_register", payload, (bool success, string response) =>
            {
                if (success)
                {
                    RegisterResult result = JsonUtility.FromJson<RegisterResult>(response);
                    if (result != null && result.heartbeat_sec > 0) _heartbeatSeconds = result.heartbeat_sec;
                    registered = true;
                    return;
                }
                Debug.LogWarning($"GameServer: registration attempt {attempt} failed - {response}");
            });
            if (registered) break;

            // The wait grows by 2s per attempt and is capped at 30s: attempt 1 waits 2s, attempt 5
            // waits 10s, and attempt 15 and later wait 30s.
            float delay = Mathf.Min(30f, 2f * attempt);
            yield return new WaitForSeconds(delay);
        }

        Debug.Log($"GameServer: registered with Nakama (heartbeat every {_heartbeatSeconds}s)");
        StartCoroutine(HeartbeatLoop());
    }

    private System.Collections.IEnumerator HeartbeatLoop()
    {
        // The interval is fixed when the loop starts, so a value from a later registration only
        // takes effect in the new loop that Register starts.
        var wait = new WaitForSeconds(_heartbeatSeconds);
        while (true)
        {
            yield return wait;

            // With no MatchLifecycle instance, the server reports itself as not in use.
            bool idle = MatchLifecycle.Instance == null || MatchLifecycle.Instance.IsIdle;
            // A null connections collection counts as zero players.
            int playerCount = NetworkServer.connections?.Count ?? 0;
            string payload = "{\"server_id\":\"" + ServerId + "\"," +
                             $"\"player_count\":{playerCount}," +
                             "\"in_use\":" + (idle ? "false" : "true") + "}";

            // Set inside the callback and read once the Rpc yield has finished.
            bool reregister = false;
            yield return NakamaServerApi.Instance.Rpc("rpc_gs_heartbeat", payload, (bool success, string response) =>
            {
                if (!success)
                {
                    Debug.LogWarning("GameServer: heartbeat failed - " + response);
                    return;
                }
                HeartbeatResult result = JsonUtility.FromJson<HeartbeatResult>(response);
                if (result != null && result.reregister)
                {
                    Debug.LogWarning("GameServer: Nakama asked us to re-register.");
                    reregister = true;
                }
            });

            if (reregister)
            {
                // Register starts a fresh heartbeat loop once it succeeds.
                StartCoroutine(Register());
                // Ending here prevents two heartbeat loops from running after Register starts
                // another.
                yield break;
            }
        }
    }

    private static bool HasFlag(string flag)
    {
        foreach (string a in Environment.GetCommandLineArgs())
            if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Returns the token that follows the first case-insensitive match; a name given as the last
    /// argument has no value and yields null.
    /// </summary>
    private static string Arg(string name)
    {
        string[] args = Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        return null;
    }

    private static string Env(string name)
    {
        string value = Environment.GetEnvironmentVariable(name);
        // Empty or whitespace-only values count as unset, so the ?? chains move on to the next
        // source.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static void Quit(int code)
    {
        // Called with code 1 when configuration is missing or no NetworkManager is found.
        Application.Quit(code);
    }
}
