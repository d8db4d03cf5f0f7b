using System;
using System.Collections.Generic;

/// <summary>A player waiting in a matchmaking lobby. Team 0 is side A, 1 side B.</summary>
[Serializable]
public class RosterPlayer
{
    public string username;
    public int team;
}

/// <summary>The players of a lobby, split by side.</summary>
public class MatchRoster
{
    private readonly List<RosterPlayer>[] _teams = { new List<RosterPlayer>(), new List<RosterPlayer>() };

    public MatchRoster(IEnumerable<RosterPlayer> players)
    {
        if (players == null) return;
        foreach (var p in players)
            if (p != null && p.team >= 0 && p.team < _teams.Length) _teams[p.team].Add(p);
    }

    /// <summary>The players of a side (0 is A, 1 is B); empty for any other index.</summary>
    public List<RosterPlayer> Team(int index) => index >= 0 && index < _teams.Length ? _teams[index] : new List<RosterPlayer>();
}
