/*
 * Runs one queue attempt at a time as a coroutine. QueueRoutine authenticates once per component
 * and reuses the session, sends the join RPC, then polls the status RPC every pollSeconds until
 * the lobby reports "ready". When it is ready, Connect points Mirror at the reported server. The
 * fields _client, _session, _lobbyId and _join are shared with Leave, which Cancel and QuitToHome
 * call after stopping the coroutine so the lobby is left. Fail clears _queue and raises OnError;
 * the routine then stops itself with yield break.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using Mirror;
using Nakama;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Matchmaking through Nakama. Sits on the NetworkManager object. Queue joins a mode's lobby and
/// polls it, reporting the players as they arrive; once the lobby is full and has a game server,
/// the client connects to it with Mirror and the lobby panel is closed. Events are raised on the
/// main thread, from this component's coroutine.
/// </summary>
public class MatchmakingService : MonoBehaviour
{
    public static event Action<string> OnStatus;
    public static event Action<string> OnError;
    public static event Action<int> OnPlayerCount;
    public static event Action<MatchRoster> OnRosterChanged;
    public static event Action OnLobbyClosed;

    [Header("Nakama")]
    public string scheme = "http";
    public string host = "127.0.0.1";
    public int port = 7350;
    public string serverKey = "defaultkey";

    [Header("Player")]
    [Tooltip("Name shown in the lobby. Empty = a generated name.")]
    public string username;

    [Tooltip("Seconds between lobby reads while waiting.")]
    public float pollSeconds = 0.5f;
    public string homeSceneName = "Home";

    [Serializable] private class LobbyRequest { public string mode; public string lobby_id; }
    [Serializable] private class LobbyState
    {
        public string lobby_id;
        public string state;
        public int size;
        public RosterPlayer[] players;
        public string server_host;
        public int server_port;
    }

    private IClient _client;
    private ISession _session;
    private string _lobbyId;
    private Task<IApiRpc> _join;
    private Coroutine _queue;

    public void Queue(GameMode mode)
    {
        // A second Queue call replaces the running poll instead of running two at once.
        if (_queue != null) StopCoroutine(_queue);
        _queue = StartCoroutine(QueueRoutine(mode));
    }

    /// <summary>Leaves the queue and closes the lobby panel.</summary>
    public void Cancel()
    {
        if (_queue != null) StopCoroutine(_queue);
        _queue = null;
        Leave();
        OnLobbyClosed?.Invoke();
    }

    /// <summary>Leaves the match, stops what runs (host, client or server) and goes back to the
    /// home scene.</summary>
    public void QuitToHome()
    {
        if (_queue != null) StopCoroutine(_queue);
        _queue = null;
        Leave();
        NetworkManager manager = GetComponent<NetworkManager>();
        if (manager != null) MatchQuitButton.StopNetwork(manager);
        SceneManager.LoadScene(homeSceneName);
    }

    private IEnumerator QueueRoutine(GameMode mode)
    {
        if (_session == null)
        {
            // The generated name is stored in the field, so later queues reuse it and the device
            // id built from it. Range's int upper bound is exclusive, giving 1000 to 9998.
            if (string.IsNullOrEmpty(username)) username = "player" + UnityEngine.Random.Range(1000, 9999);
            _client = new Client(scheme, host, port, serverKey) { GlobalRetryConfiguration = new RetryConfiguration(100, 1) };
            // The third argument creates the account if it does not exist yet. The same name gives
            // the same device id, and so the same account.
            Task<ISession> auth = _client.AuthenticateDeviceAsync("device-" + username, username, true);
            while (!auth.IsCompleted) yield return null;
            if (auth.IsFaulted) { Fail("Could not reach matchmaking: " + Reason(auth)); yield break; }
            _session = auth.Result;
        }

        // The task is also kept in _join, so Leave can leave a lobby whose join is still in
        // flight; the local copy survives Leave clearing the field.
        Task<IApiRpc> join = _join = Rpc("rpc_mm_join", new LobbyRequest { mode = mode.ToString() });
        while (!join.IsCompleted) yield return null;
        _join = null;
        if (join.IsFaulted) { Fail("Could not join the queue: " + Reason(join)); yield break; }
        _lobbyId = JsonUtility.FromJson<LobbyState>(join.Result.Payload).lobby_id;

        // Starting at -1 makes the first poll always report, even an empty lobby with 0 players.
        int shownCount = -1;
        while (true)
        {
            Task<IApiRpc> read = Rpc("rpc_mm_status", new LobbyRequest { lobby_id = _lobbyId });
            while (!read.IsCompleted) yield return null;
            if (read.IsFaulted) { Fail("Lost the lobby: " + Reason(read)); yield break; }
            LobbyState lobby = JsonUtility.FromJson<LobbyState>(read.Result.Payload);
            int count = lobby.players != null ? lobby.players.Length : 0;
            if (count != shownCount)
            {
                shownCount = count;
                OnPlayerCount?.Invoke(count);
                OnRosterChanged?.Invoke(new MatchRoster(lobby.players));
                OnStatus?.Invoke($"Waiting for players ({count}/{lobby.size})...");
            }
            // Only "ready" ends the loop and "full" only changes the status text; any other state
            // keeps polling.
            if (lobby.state == "ready")
            {
                Connect(lobby.server_host, lobby.server_port);
                break;
            }
            if (lobby.state == "full") OnStatus?.Invoke("Match found! Waiting for a free server...");
            yield return new WaitForSeconds(pollSeconds);
        }
        _queue = null;
    }

    private void Connect(string serverHost, int serverPort)
    {
        OnStatus?.Invoke("Match found! Joining the server...");
        NetworkManager manager = GetComponent<NetworkManager>();
        if (manager == null) manager = NetworkManager.singleton;
        if (manager == null) { Fail("Matchmaking is unavailable (network rig missing)."); return; }
        manager.networkAddress = serverHost;
        // The port is set only for a PortTransport; other transports keep their own port. The
        // ushort cast wraps larger values, so 70000 becomes 4464.
        if (Transport.active is PortTransport pt) pt.Port = (ushort)serverPort;
        manager.StartClient();
        OnLobbyClosed?.Invoke();
    }

    private void Leave()
    {
        // A join still on its way when the queue is stopped leaves the lobby it answers with.
        if (_join != null)
            _join.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) Rpc("rpc_mm_leave", new LobbyRequest { lobby_id = JsonUtility.FromJson<LobbyState>(t.Result.Payload).lobby_id }); });
        _join = null;
        // With no session or no lobby id there is nothing to leave, so the leave RPC is skipped.
        if (_client == null || _session == null || string.IsNullOrEmpty(_lobbyId)) return;
        // The leave RPC is sent without waiting for its result.
        Rpc("rpc_mm_leave", new LobbyRequest { lobby_id = _lobbyId });
        _lobbyId = null;
    }

    /// <summary>
    /// Needs _client and _session, which exist only after authentication succeeds.
    /// </summary>
    private Task<IApiRpc> Rpc(string id, LobbyRequest request) => _client.RpcAsync(_session, id, JsonUtility.ToJson(request));

    private void Fail(string message)
    {
        _queue = null;
        OnError?.Invoke(message);
    }

    private static string Reason(Task task)
    {
        // GetBaseException unwraps the task's AggregateException down to the innermost error.
        Exception e = task.Exception?.GetBaseException();
        return e != null ? e.Message : "unknown error";
    }
}
