/*
 * Shows a two-slot lobby panel that joins the matchmaking queue as soon as it becomes active.
 * OnEnable subscribes to MatchmakingService's static events, then queues the chosen mode through
 * the service found on the NetworkManager singleton. OnDisable removes the same handlers. Status
 * and error text share one label, player counts toggle the slots, and a lobby-closed event hides
 * the panel.
 */
using Mirror;
using TMPro;
using UnityEngine;

public class LobbyManager : MonoBehaviour
{
    [Header("Player slots")]
    public GameObject player1;
    public GameObject player2;

    [Header("UI")]
    public TextMeshProUGUI statusText;

    [Header("Mode")]
    [SerializeField] private GameMode mode = GameMode.OneVsOne;

    void OnEnable()
    {
        MatchmakingService.OnStatus      += HandleStatus;
        MatchmakingService.OnPlayerCount += HandlePlayerCount;
        MatchmakingService.OnLobbyClosed += HandleClosed;
        MatchmakingService.OnError       += HandleStatus;

        // Shows the local player's slot before any count arrives: 1 turns player1 on and player2
        // off.
        HandlePlayerCount(1);
        HandleStatus($"Searching for a {mode.DisplayName()} match...");

        var mm = Matchmaker;
        if (mm != null) mm.Queue(mode);
        else HandleStatus("Matchmaking is unavailable (network rig missing).");
    }

    void OnDisable()
    {
        MatchmakingService.OnStatus      -= HandleStatus;
        MatchmakingService.OnPlayerCount -= HandlePlayerCount;
        MatchmakingService.OnLobbyClosed -= HandleClosed;
        MatchmakingService.OnError       -= HandleStatus;
    }

    public void QuitButton()
    {
        var mm = Matchmaker;
        // When a service exists, this method leaves the panel open and hiding it is left to the
        // lobby-closed handler.
        if (mm != null) mm.Cancel();
        else gameObject.SetActive(false);
    }

    // ---------- helpers ----------

    static MatchmakingService Matchmaker =>
        NetworkManager.singleton != null
            ? NetworkManager.singleton.GetComponent<MatchmakingService>()
            : null;

    void HandleStatus(string s)
    {
        if (statusText != null) statusText.text = s;
    }

    /// <summary>
    /// A count of 0 hides both slots, and 2 or more shows both.
    /// </summary>
    void HandlePlayerCount(int n)
    {
        if (player1 != null) player1.SetActive(n >= 1);
        if (player2 != null) player2.SetActive(n >= 2);
    }

    void HandleClosed() => gameObject.SetActive(false);
}
