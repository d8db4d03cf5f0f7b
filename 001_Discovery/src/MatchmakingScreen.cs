/*
 * Runs a matchmaking panel that queues for its configured mode when enabled and shows each team's
 * roster. OnEnable subscribes to MatchmakingService's static events, resets every slot to its
 * empty state, then queues through the service found on the NetworkManager singleton. OnDisable
 * removes the same handlers, so enabling the panel again does not subscribe twice. Roster updates
 * fill the team 0 and team 1 slots in order, and a lobby-closed event hides the panel. QuitButton
 * either cancels through the service or, with no service, hides the panel itself.
 */
using System;
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;

/// <summary>
/// Drives the matchmaking panel: joins the queue for a mode as it opens and
/// swaps each team slot from its empty-state graphic to its filled-state
/// graphic as players arrive.
/// </summary>
public class MatchmakingScreen : MonoBehaviour
{
    [Header("Mode")]
    [Tooltip("Which queue this panel joins when it opens.")]
    [SerializeField] private GameMode mode = GameMode.OneVsOne;

    [Header("Team slots")]
    [SerializeField] private MatchmakingPlayerScreenReferences[] playersTeamA;
    [SerializeField] private MatchmakingPlayerScreenReferences[] playersTeamB;
    public TMP_Text teamAName;
    public TMP_Text teamBName;

    [Tooltip("Placeholder shown in a slot with no player yet.")]
    [SerializeField] private string emptySlotLabel = "Searching...";

    [Header("Status")]
    [SerializeField] private TMP_Text statusText;

    // ---------- lifecycle ----------

    void OnEnable()
    {
        MatchmakingService.OnStatus      += HandleStatus;
        MatchmakingService.OnRosterChanged += HandleRoster;
        MatchmakingService.OnError       += HandleError;
        MatchmakingService.OnLobbyClosed += HandleClosed;

        // Slots are cleared before queueing so names from an earlier search are not shown while
        // the first roster is awaited.
        ClearSlots();
        HandleStatus($"Searching for a {mode.DisplayName()} match...");

        var mm = Matchmaker;
        if (mm != null) mm.Queue(mode);
        else HandleError("Matchmaking is unavailable (network rig missing).");
    }

    void OnDisable()
    {
        MatchmakingService.OnStatus      -= HandleStatus;
        MatchmakingService.OnRosterChanged -= HandleRoster;
        MatchmakingService.OnError       -= HandleError;
        MatchmakingService.OnLobbyClosed -= HandleClosed;
    }

    /// <summary>Wire to a Cancel button.</summary>
    public void QuitButton()
    {
        var mm = Matchmaker;
        if (mm != null) mm.Cancel();
        else gameObject.SetActive(false);
    }

    // ---------- helpers ----------

    static MatchmakingService Matchmaker =>
        NetworkManager.singleton != null
            ? NetworkManager.singleton.GetComponent<MatchmakingService>()
            : null;

    void HandleStatus(string status)
    {
        if (statusText != null) statusText.text = status;
    }

    void HandleError(string message)
    {
        // A failure is reported through the error event instead of status.
        if (statusText != null) statusText.text = message;
    }

    void HandleClosed() => gameObject.SetActive(false);

    void HandleRoster(MatchRoster roster)
    {
        // A null roster leaves the slots as they are rather than clearing them.
        if (roster == null) return;
        FillTeam(playersTeamA, roster.Team(0));
        FillTeam(playersTeamB, roster.Team(1));
    }

    void FillTeam(MatchmakingPlayerScreenReferences[] slots, List<RosterPlayer> players)
    {
        if (slots == null) return;

        for (int i = 0; i < slots.Length; i++)
        {
            var slot = slots[i];
            if (slot == null) continue;

            // Slots past the roster's size stay empty: with 3 slots and 2 players, slot 2 shows
            // the placeholder and its empty-state object.
            bool filled = players != null && i < players.Count;

            if (slot.name != null)
                slot.name.text = filled ? players[i].username : emptySlotLabel;

            // The two state objects are always toggled opposite each other, and either may be left
            // unassigned.
            if (slot.emptyState != null) slot.emptyState.SetActive(!filled);
            if (slot.filledState != null) slot.filledState.SetActive(filled);
        }
    }

    void ClearSlots()
    {
        // Passing null player lists marks every slot as unfilled.
        FillTeam(playersTeamA, null);
        FillTeam(playersTeamB, null);
    }

    [Serializable]
    public class MatchmakingPlayerScreenReferences
    {
        public TMP_Text name;
        [Tooltip("Optional: shown while this slot is still empty.")]
        public GameObject emptyState;
        [Tooltip("Optional: shown once a real player fills this slot.")]
        public GameObject filledState;
    }
}
