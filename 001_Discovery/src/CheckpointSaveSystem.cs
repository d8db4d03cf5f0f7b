using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Manages time-trial checkpoint saving/reset logic.
/// Saves coins, gems, gear, health at each checkpoint.
/// On 3rd death before Checkpoint 1, resets everything.
/// On 3rd death at Checkpoint 2+, keeps saved progress.
/// Attach to a persistent manager GameObject.
/// </summary>
public class CheckpointSaveSystem : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; a second instance destroys its own GameObject and leaves this reference on the
    /// first.
    /// </summary>
    public static CheckpointSaveSystem Instance { get; private set; }

    // Track the last checkpoint id (-1 = none yet)
    private int _lastCheckpointId = -1;

    // Snapshot of saved data at last checkpoint
    private struct Snapshot
    {
        public int coins;
        public int currency;
        public int gems;
        public int rankPoints;
        public bool glueGloves;
        public bool doubleJumpShoes;
        public int doubleJumpUsesLeft;
        public bool dash;
        public bool invisibleCloak;
        public bool staminaJuice;
    }

    // Track items collected so we can restore them
    private readonly List<CoinRecord> _collectedCoins = new List<CoinRecord>();
    /// <summary>
    /// Struct record: changing checkpointId needs a read, modify and write back into the list by
    /// index, as the save loop does.
    /// </summary>
    private struct CoinRecord { public CoinPickup coin; public int checkpointId; }

    private readonly List<GearRecord> _collectedGears = new List<GearRecord>();
    private struct GearRecord { public GearPickup gear; public int checkpointId; }

    /// <summary>
    /// False until the first save and cleared again by a full reset, so OnRespawn can choose
    /// between reset and restore.
    /// </summary>
    private bool _hasSnapshot;
    private Snapshot _snap;

    private void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
    }

    // ---- Called by CheckpointTrigger when player reaches a checkpoint ----
    public void SaveAtCheckpoint(int checkpointId)
    {
        // Any id is stored, but OnLifeReset treats ids below 1 as no checkpoint, so an id of 0
        // still leads to a full reset there.
        _lastCheckpointId = checkpointId;
        _hasSnapshot = true;

        // Snapshot current state
        var hud = CanvasGameHUDController.Instance;
        // With no HUD the currency fields are snapshotted as 0 and a later restore writes those
        // zeros back.
        _snap = new Snapshot
        {
            coins = hud != null ? hud.CollectedCoins : 0,
            currency = hud != null ? hud.Currency : 0,
            gems = hud != null ? hud.CollectedGems : 0,
            rankPoints = hud != null ? hud.TotalRankPoints : 0
        };

        // If the gear system is missing, the gear fields keep the defaults of the new snapshot,
        // which are false and 0.
        var gearSys = ClimbingGearSystem.Instance;
        if (gearSys != null)
        {
            _snap.glueGloves = gearSys.hasGlueGloves;
            _snap.doubleJumpShoes = gearSys.hasDoubleJumpShoes;
            _snap.doubleJumpUsesLeft = gearSys.doubleJumpUsesLeft;
            _snap.dash = gearSys.hasDash;
            _snap.invisibleCloak = gearSys.hasInvisibleCloak;
            _snap.staminaJuice = gearSys.hasStaminaJuice;
        }

        // Mark all collected items since last checkpoint as "saved"
        for (int i = 0; i < _collectedCoins.Count; i++)
        {
            var rec = _collectedCoins[i];
            // -1 marks a pickup since the last save; stamping it here keeps later restores from
            // re-showing it.
            if (rec.checkpointId < 0) // not yet assigned
            {
                rec.checkpointId = checkpointId;
                _collectedCoins[i] = rec;
            }
        }
        for (int i = 0; i < _collectedGears.Count; i++)
        {
            var rec = _collectedGears[i];
            if (rec.checkpointId < 0)
            {
                rec.checkpointId = checkpointId;
                _collectedGears[i] = rec;
            }
        }

        // Example: three coins picked up after checkpoint 2 get id 2 here and stay hidden after
        // any later respawn.
        Debug.Log($"[Checkpoint] Saved at {checkpointId}. Coins={_snap.coins}, Currency={_snap.currency}, Gems={_snap.gems}");
    }

    // ---- Register collectables as player picks them up ----
    public void RegisterCoinCollected(CoinPickup coin)
    {
        // Each pickup starts unsaved with id -1 until the next SaveAtCheckpoint call.
        _collectedCoins.Add(new CoinRecord { coin = coin, checkpointId = -1 });
    }

    public void RegisterGearCollected(GearPickup gear)
    {
        _collectedGears.Add(new GearRecord { gear = gear, checkpointId = -1 });
    }

    // ---- Called when player uses last life (PlayerHealth.LoseLife when at 0 lives) ----
    public void OnLifeReset()
    {
        // Check: did player reach any checkpoint?
        if (_lastCheckpointId < 1) // no Checkpoint1 yet → full reset
        {
            Debug.Log("[Checkpoint] 3rd Life lost before Checkpoint 1. Resetting everything.");
            // Cleared first so the following OnRespawn also takes the full-reset path.
            _hasSnapshot = false;
            ResetEverything();
        }
        else
        {
            // Nothing is changed here; the snapshot stays and OnRespawn restores it.
            Debug.Log($"[Checkpoint] 3rd Life lost at Checkpoint {_lastCheckpointId}. Keeping progress.");
            // Respawn via RespawnManager already handles spawn position
        }
    }

    // ---- Called by RespawnManager before teleporting ----
    public void OnRespawn()
    {
        // Both paths re-enable unsaved pickups; only the full reset also zeros the HUD and clears
        // the gear.
        if (!_hasSnapshot)
        {
            // Full reset — nothing collected yet
            ResetEverything();
        }
        else
        {
            RestoreToSnapshot();
        }
    }

    private void ResetEverything()
    {
        Debug.Log("[Checkpoint] No checkpoint — full reset.");

        // ResetAllGear also writes to PlayerPrefs, so the cleared gear carries over into the next
        // session.
        CanvasGameHUDController.Instance?.ResetToZero();
        ClimbingGearSystem.Instance?.ResetAllGear();
        ClimbingGearSystem.Instance?.UpdateVisualsPublic();
        StaminaSystem.Instance?.RefillFull();

        // Re-show ALL collectables
        foreach (var rec in _collectedCoins)
            if (rec.coin != null) rec.coin.gameObject.SetActive(true);
        foreach (var rec in _collectedGears)
            if (rec.gear != null) rec.gear.gameObject.SetActive(true);

        // Cleared after re-enabling; otherwise re-collected objects would be listed twice.
        _collectedCoins.Clear();
        _collectedGears.Clear();
    }

    private void RestoreToSnapshot()
    {
        Debug.Log($"[Checkpoint] Restoring to checkpoint {_lastCheckpointId}.");

        // Restore HUD
        var hud = CanvasGameHUDController.Instance;
        // RestoreFromCheckpoint gets values as they were at save time, so currency earned since
        // then is dropped.
        if (hud != null)
            hud.RestoreFromCheckpoint(_snap.coins, _snap.currency, _snap.gems, _snap.rankPoints);

        // Restore gear
        var gear = ClimbingGearSystem.Instance;
        if (gear != null)
        {
            // Assigned directly, without SaveGearState, so PlayerPrefs keep the values from before
            // the respawn until the next gear change.
            gear.hasGlueGloves = _snap.glueGloves;
            gear.hasDoubleJumpShoes = _snap.doubleJumpShoes;
            gear.doubleJumpUsesLeft = _snap.doubleJumpUsesLeft;
            gear.hasDash = _snap.dash;
            gear.hasInvisibleCloak = _snap.invisibleCloak;
            gear.hasStaminaJuice = _snap.staminaJuice;
            gear.UpdateVisualsPublic();
        }

        // Re-show items collected AFTER last checkpoint
        var toKeepCoins = new List<CoinRecord>();
        var toKeepGears = new List<GearRecord>();

        foreach (var rec in _collectedCoins)
        {
            // Re-enabling the object runs the coin's OnEnable, which makes it collectable again.
            if (rec.checkpointId < 0) // was never checkpointed → restore
            {
                if (rec.coin != null) rec.coin.gameObject.SetActive(true);
            }
            else
                toKeepCoins.Add(rec); // keep (already saved)
        }
        foreach (var rec in _collectedGears)
        {
            if (rec.checkpointId < 0)
            {
                if (rec.gear != null) rec.gear.gameObject.SetActive(true);
            }
            else
                toKeepGears.Add(rec);
        }

        // Rebuilt from the kept lists because the loops above cannot remove items from the list
        // they iterate.
        _collectedCoins.Clear();
        _collectedGears.Clear();
        _collectedCoins.AddRange(toKeepCoins);
        _collectedGears.AddRange(toKeepGears);
    }
}
