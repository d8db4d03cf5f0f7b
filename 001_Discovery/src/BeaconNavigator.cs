/*
 * Guides the player through a chain of NavBeacon children one beacon at a time. Start fills or
 * keeps the chain and activates index 0. Update finds the player by tag, tracks falls, and when
 * the player comes within the active beacon's trigger radius it shuts that beacon down and calls
 * Advance. A long fall lands in RetargetNearest, which jumps to the closest beacon. Advance and
 * RetargetNearest both set _busyUntil, which holds off reach checks for a moment after a switch.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;

public class BeaconNavigator : MonoBehaviour
{
    [Tooltip("Auto-filled from children if empty: sorted highest number -> lowest, un-numbered last.")]
    public NavBeacon[] chain;
    public string playerTag = "Player";
    [Tooltip("A landing after falling at least this many meters retargets to the nearest beacon.")]
    public float fallRetargetThreshold = 18f;
    [Tooltip("Fired once when the final beacon is reached.")]
    public UnityEvent onChainCompleted;

    public int ActiveIndex { get; private set; } = -1;
    public bool Completed { get; private set; }

    Transform _player;
    PlayerTraversalController _pc;
    bool _wasGrounded = true;
    float _airStartY;
    float _busyUntil;

    void Start()
    {
        if (chain == null || chain.Length == 0) chain = CollectAndSort();
        if (chain.Length == 0)
        {
            Debug.LogWarning("BeaconNavigator: no NavBeacons found");
            enabled = false;
            return;
        }
        ActiveIndex = 0;           // index 0 has the highest number
        chain[0].Activate();
    }

    NavBeacon[] CollectAndSort()
    {
        var list = new System.Collections.Generic.List<NavBeacon>(
            GetComponentsInChildren<NavBeacon>(true));
        // Sorts by the parenthesised number in descending order, so "B (10)", "B (3)" and "B" come
        // out as 10, 3, then the un-numbered one, whose key is int.MinValue.
        list.Sort((a, b) => ParseKey(b.name).CompareTo(ParseKey(a.name)));
        return list.ToArray();
    }

    static int ParseKey(string n)
    {
        Match m = Regex.Match(n, @"\((\d+)\)");
        return m.Success ? int.Parse(m.Groups[1].Value) : int.MinValue;
    }

    void Update()
    {
        if (Completed) return;

        if (_player == null)
        {
            GameObject pg = GameObject.FindGameObjectWithTag(playerTag);
            if (pg == null) return;
            _player = pg.transform;
            _pc = pg.GetComponent<PlayerTraversalController>();
        }

        TrackFall();

        // ActiveIndex is -1 only after completion. The cooldown stops a beacon that was only just
        // activated from counting as reached.
        if (Time.time < _busyUntil || ActiveIndex < 0) return;
        NavBeacon target = chain[ActiveIndex];
        // A destroyed beacon is skipped instead of blocking the chain.
        if (target == null) { Advance(); return; }

        if (Vector3.Distance(_player.position, target.transform.position) <= target.triggerRadius)
        {
            target.ShutdownReached();
            Advance();
        }
    }

    void Advance()
    {
        // The last array slot is the lowest number. Setting the index to -1 plus Completed stops
        // Update, so onChainCompleted fires once.
        if (ActiveIndex >= chain.Length - 1)   // lowest number reached: that was the final beacon
        {
            ActiveIndex = -1;
            Completed = true;
            onChainCompleted?.Invoke();
            return;
        }
        ActiveIndex++;
        NavBeacon next = chain[ActiveIndex];
        // The beacon's own Activate runs 0.35 s later by method name, while reach checks wait 0.6
        // s, until after it has lit.
        _busyUntil = Time.time + 0.6f;
        next.Invoke("Activate", 0.35f);
    }

    void TrackFall()
    {
        // Without a PlayerTraversalController no falls are tracked. _wasGrounded starts true, so the first
        // takeoff records its height.
        if (_pc == null) return;
        bool grounded = _pc.IsGrounded;
        if (_wasGrounded && !grounded)
        {
            _airStartY = _player.position.y;
        }
        else if (!_wasGrounded && grounded)
        {
            // For example, take off at y = 40 and land at y = 20: the 20 m drop is at least the 18
            // m threshold, so the chain retargets.
            if ((_airStartY - _player.position.y) >= fallRetargetThreshold)
                RetargetNearest();
        }
        _wasGrounded = grounded;
    }

    void RetargetNearest()
    {
        int best = -1;
        float bestDist = float.MaxValue;
        for (int i = 0; i < chain.Length; i++)
        {
            if (chain[i] == null) continue;
            float d = Vector3.Distance(_player.position, chain[i].transform.position);
            if (d < bestDist) { bestDist = d; best = i; }
        }
        // If the nearest beacon is already the active one, the chain stays as it is.
        if (best < 0 || best == ActiveIndex) return;

        // The old target is switched off quickly before the new one is activated, so only one
        // beacon shows at a time.
        if (ActiveIndex >= 0 && chain[ActiveIndex] != null)
            chain[ActiveIndex].DeactivateQuick();
        Completed = false;
        ActiveIndex = best;
        chain[best].Activate();
        _busyUntil = Time.time + 0.4f;
    }
}
