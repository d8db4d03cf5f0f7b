using UnityEngine;
using System;

/// <summary>
/// Manages all climbing gear PowerUp collection and usage.
///
/// GEAR:
/// 1. Glue Gloves       → consumed on a surface grab.
/// 2. Double Jump Shoes → consumed on a super jump.
/// 3. Dash Gear        → after use, disappears. 5 m speed burst on the ground.
/// 4. Invisible Cloak  → after use, disappears. Invisible until player walks.
/// 5. Stamina Juice    → after use, disappears. Restore climbing stamina to 100%.
/// </summary>
public class ClimbingGearSystem : MonoBehaviour
{
    [Header("References")]
    public PlayerTraversalController player;
    public StaminaSystem stamina;
    public bool debugClearAllGearOnStart = false;

    // Renderers for the avatar (used by Invisible Cloak)
    public Renderer[] avatarRenderers;

    // ---- Gear Inventory ----
    [Header("Gear Inventory (set at runtime or inspector for testing)")]
    public bool hasGlueGloves;
    public bool hasDoubleJumpShoes;
    /// <summary>
    /// GrantGear sets this to 2 and ResetAllGear to 0; it is saved and restored, but neither
    /// consume method lowers it.
    /// </summary>
    public int doubleJumpUsesLeft;    // 2 = full, 0 = spent
    public int maxDoubleJumpUses = 2;
    public bool hasDash;
    public bool hasInvisibleCloak;
    public bool hasStaminaJuice;

    [Header("Visual Gear Models (Character Body)")]
    public GameObject[] doubleJumpShoesVisuals; // Assign the shoes mesh on the character body
    public GameObject[] glueGlovesVisuals;      // Assign the gloves mesh on the character body
    public GameObject[] invisibleCloakVisuals;  // Assign the cloak mesh on the character body

    [Header("Character Body Masking (Base Model)")]
    [Tooltip("Character's base hand meshes to hide when wearing gloves.")]
    public Renderer[] bodyHands;
    [Tooltip("Character's base foot meshes to hide when wearing shoes.")]
    public Renderer[] bodyFeet;
    [Tooltip("Character's base torso/cloak meshes to hide when wearing cloak.")]
    public Renderer[] bodyTorso;

    [ContextMenu("Reset All Gear")]
    public void ResetGearDebug()
    {
        ResetAllGear();
        UpdateVisuals();
        Debug.Log("[ClimbingGearSystem] Gear Reset via Inspector.");
    }

    // Internal state
    private bool isInvisible;

    // ---- Events ----
    public static ClimbingGearSystem Instance { get; private set; }

    // gear key
    public Action<string> OnGearUsed;
    /// <summary>
    /// Both events pass the same string keys that GrantGear accepts.
    /// </summary>
    public Action<string> OnGearEmpty;

    private void Awake()
    {
        // The first Awake claims the singleton; BindLocalInstance later overrides it for the local
        // avatar.
        if (Instance == null) Instance = this;
        // Overwrites any value from the inspector; it becomes null if no StaminaSystem is on this
        // GameObject.
        stamina = GetComponent<StaminaSystem>();
        if (player == null) player = GetComponent<PlayerTraversalController>();
        if (debugClearAllGearOnStart)
        {
            ResetAllGear();
        }
        else
        {
            // Gear kept across sessions in PlayerPrefs; keys with no value read as 0, meaning no
            // gear.
            LoadGearState();
        }
    }

    /// <summary>
    /// Called after the real player avatar is instantiated.
    /// Always points the singleton at the local player's gear component.
    /// </summary>
    public void BindLocalInstance()
    {
        Instance = this;
    }

    private void Start()
    {
        // The true argument includes inactive children, so gear meshes hidden earlier are still
        // found.
        var renderers = GetComponentsInChildren<Renderer>(true);
        
        if (bodyHands == null || bodyHands.Length == 0)
            bodyHands = Array.FindAll(renderers, r => r.name.Contains("Hands"));
            
        if (bodyFeet == null || bodyFeet.Length == 0)
            bodyFeet = Array.FindAll(renderers, r => r.name.Contains("Feet"));
            
        if (bodyTorso == null || bodyTorso.Length == 0)
            bodyTorso = Array.FindAll(renderers, r => r.name.Contains("Main") || r.name.Contains("Cloak") || r.name.Contains("Torso"));

        // Auto-find visual gear models on the character body if not assigned
        if (doubleJumpShoesVisuals == null || doubleJumpShoesVisuals.Length == 0)
        {
            // Matches both spellings, so meshes named either way are found.
            var shoes = Array.FindAll(renderers, r => r.name.Contains("Shose") || r.name.Contains("Shoes"));
            doubleJumpShoesVisuals = Array.ConvertAll(shoes, r => r.gameObject);
        }
        if (glueGlovesVisuals == null || glueGlovesVisuals.Length == 0)
        {
            var gloves = Array.FindAll(renderers, r => r.name.Contains("Glove"));
            glueGlovesVisuals = Array.ConvertAll(gloves, r => r.gameObject);
        }

        UpdateVisuals();
        Debug.Log($"[ClimbingGearSystem] Initialized. Found {bodyHands.Length} Hands, {bodyFeet.Length} Feet, {bodyTorso.Length} Torso parts.");
    }

    // ---- Persistence ----
    private void SaveGearState()
    {
        PlayerPrefs.SetInt("HasGlueGloves", hasGlueGloves ? 1 : 0);
        PlayerPrefs.SetInt("HasDoubleJumpShoes", hasDoubleJumpShoes ? 1 : 0);
        PlayerPrefs.SetInt("HasDash", hasDash ? 1 : 0);
        PlayerPrefs.SetInt("HasInvisibleCloak", hasInvisibleCloak ? 1 : 0);
        PlayerPrefs.SetInt("HasStaminaJuice", hasStaminaJuice ? 1 : 0);
        PlayerPrefs.SetInt("DoubleJumpUsesLeft", doubleJumpUsesLeft);
        // Written to disk at once, so every grant or use is saved even if the app closes right
        // after.
        PlayerPrefs.Save();
    }

    private void LoadGearState()
    {
        hasGlueGloves = PlayerPrefs.GetInt("HasGlueGloves", 0) == 1;
        hasDoubleJumpShoes = PlayerPrefs.GetInt("HasDoubleJumpShoes", 0) == 1;
        hasDash = PlayerPrefs.GetInt("HasDash", 0) == 1;
        hasInvisibleCloak = PlayerPrefs.GetInt("HasInvisibleCloak", 0) == 1;
        hasStaminaJuice = PlayerPrefs.GetInt("HasStaminaJuice", 0) == 1;
        // Default 0 matches ResetAllGear, so a fresh install starts with no uses.
        doubleJumpUsesLeft = PlayerPrefs.GetInt("DoubleJumpUsesLeft", 0);
    }

    public void ResetAllGear()
    {
        hasGlueGloves = false;
        hasDoubleJumpShoes = false;
        hasDash = false;
        hasInvisibleCloak = false;
        hasStaminaJuice = false;
        doubleJumpUsesLeft = 0;
        SaveGearState();
    }

    // ===================================================================
    // GEAR USE METHODS
    // ===================================================================

    /// <summary>Double Jump Shoes: consumed through ConsumeSuperJump.</summary>
    public void UseDoubleJumpShoes()
    {
        // No longer a passive PowerUp collection
    }

    /// <summary>Glue Gloves: consumed through ConsumeGlueGloves.</summary>
    public void UseGlueGloves()
    {
        // No longer a passive PowerUp collection
    }

    /// <summary>Called by PlayerTraversalController on jump input. Consumes 1 charge. Returns true on success.</summary>
    public bool ConsumeSuperJump()
    {
        if (!hasDoubleJumpShoes) return false;

        // A single jump removes the whole item no matter how many uses are left.
        hasDoubleJumpShoes = false; 
        SaveGearState();
        OnGearEmpty?.Invoke("DoubleJump");
        return true;
    }

    /// <summary>Called by GlueGloveEffect on surface grab. Consumes 1 charge. Returns true on success.</summary>
    public bool ConsumeGlueGloves()
    {
        if (!hasGlueGloves) return false;

        hasGlueGloves = false;
        SaveGearState();
        OnGearEmpty?.Invoke("GlueGloves");
        return true;
    }

    /// <summary>Gear 3: Dash Gear = 5m speed burst, then disappears (use once).</summary>
    public void UseDash()
    {
        if (!hasDash) return;

        hasDash = false;
        SaveGearState();
        OnGearUsed?.Invoke("Dash");
        // The flag is cleared and saved before the dash runs, so interrupting it does not give the
        // item back.
        StartCoroutine(DashCoroutine());
    }

    private System.Collections.IEnumerator DashCoroutine()
    {
        float dashDistance = 5f;
        float dashDuration = 0.18f;
        float elapsed = 0f;
        // Requires a player (assigned, or the one this component sits on) with a CharacterController;
        // otherwise this throws here.
        var cc = player.GetComponent<CharacterController>();
        Vector3 dashDir = player.transform.forward;

        // Temporarily disable the CharacterController while moving the transform directly
        cc.enabled = false;

        while (elapsed < dashDuration)
        {
            // Speed = 5 / 0.18 ≈ 27.8 m/s; the last frame may overshoot, so the total distance can
            // be a bit over 5 m.
            player.transform.position += dashDir * (dashDistance / dashDuration) * Time.deltaTime;
            elapsed += Time.deltaTime;
            yield return null;
        }

        cc.enabled = true;
        OnGearEmpty?.Invoke("Dash");
    }

    /// <summary>Gear 4: Invisible Cloak = invisible until player walks, then disappears.</summary>
    public void UseInvisibleCloak()
    {
        // The cloak is used up only when the coroutine ends, so the isInvisible check blocks a
        // second start in the meantime.
        if (!hasInvisibleCloak || isInvisible) return;

        OnGearUsed?.Invoke("InvisibleCloak");
        StartCoroutine(InvisibilityCoroutine());
    }

    private System.Collections.IEnumerator InvisibilityCoroutine()
    {
        isInvisible = true;
        // Only the alpha changes; whether that shows depends on each material's shader blending.
        SetAvatarAlpha(0.15f);

        // Wait until player starts walking
        yield return new WaitUntil(() =>
            player.currentState == PlayerTraversalController.TraversalState.Walking ||
            player.currentState == PlayerTraversalController.TraversalState.Running ||
            player.currentState == PlayerTraversalController.TraversalState.Sprinting
        );

        // The cloak is cleared only once the player walks, runs or sprints, so other states keep
        // it active.
        SetAvatarAlpha(1f);
        isInvisible = false;
        hasInvisibleCloak = false;
        SaveGearState();
        OnGearEmpty?.Invoke("InvisibleCloak");
    }

    private void SetAvatarAlpha(float alpha)
    {
        var renderers = avatarRenderers != null && avatarRenderers.Length > 0
            ? avatarRenderers
            : GetComponentsInChildren<Renderer>();

        foreach (var r in renderers)
        {
            if (r == null) continue;
            // Renderer.materials creates instance copies, so shared materials and other objects
            // are untouched.
            foreach (var mat in r.materials)
            {
                // Legacy shaders use _Color and URP Lit uses _BaseColor; materials with neither
                // are skipped.
                if (mat.HasProperty("_Color"))
                {
                    var c = mat.color;
                    c.a = alpha;
                    mat.color = c;
                }
                else if (mat.HasProperty("_BaseColor"))
                {
                    var c = mat.GetColor("_BaseColor");
                    c.a = alpha;
                    mat.SetColor("_BaseColor", c);
                }
            }
        }
    }

    /// <summary>Gear 5: Stamina Juice = restores climbing stamina to 100%, then disappears.</summary>
    public void UseStaminaJuice()
    {
        if (!hasStaminaJuice) return;

        hasStaminaJuice = false;
        SaveGearState();
        // Stamina is refilled after the save, so a null stamina reference still uses up the juice.
        stamina?.RefillFull();
        OnGearUsed?.Invoke("StaminaJuice");
        OnGearEmpty?.Invoke("StaminaJuice");
    }

    // Grant a gear PowerUp by its id.
    public void GrantGear(string gearId)
    {
        // Unknown ids change nothing, but state is still saved.
        switch (gearId)
        {
            case "GlueGloves":    hasGlueGloves = true; break;
            // Granting shoes always resets uses to the full 2, whatever maxDoubleJumpUses holds.
            case "DoubleJump":    hasDoubleJumpShoes = true; doubleJumpUsesLeft = 2; break;
            case "Dash":          hasDash = true; break;
            case "InvisibleCloak": hasInvisibleCloak = true; break;
            case "StaminaJuice":  hasStaminaJuice = true; break;
        }
        SaveGearState();
    }

    private void Update()
    {
        // Called every frame, so direct field changes, like the checkpoint restore, appear without
        // a manual refresh.
        UpdateVisuals();
    }

    /// <summary>Public API to refresh the gear visuals.</summary>
    public void UpdateVisualsPublic()
    {
        UpdateVisuals();
    }

    private void UpdateVisuals()
    {
        bool hasShoes = hasDoubleJumpShoes;
        bool hasGloves = hasGlueGloves;
        bool hasCloak = hasInvisibleCloak;

        // 1. Drive visual gear model Enable/Disable (explicitly containing only the matching gear, no leftover models)
        if (doubleJumpShoesVisuals != null)
        {
            foreach (var v in doubleJumpShoesVisuals)
                if (v != null) v.SetActive(hasShoes);
        }
        if (glueGlovesVisuals != null)
        {
            foreach (var v in glueGlovesVisuals)
                if (v != null) v.SetActive(hasGloves);
        }
        if (invisibleCloakVisuals != null)
        {
            foreach (var v in invisibleCloakVisuals)
                if (v != null) v.SetActive(hasCloak);
        }

        // 2. Drive bare body part muting (preventing bare-model layer overlapping through cloths)
        if (bodyFeet != null)
        {
            foreach (var r in bodyFeet)
                if (r != null) r.gameObject.SetActive(!hasShoes && !hasCloak);
        }
        if (bodyHands != null)
        {
            foreach (var r in bodyHands)
                if (r != null) r.gameObject.SetActive(!hasGloves && !hasCloak);
        }
        if (bodyTorso != null)
        {
            foreach (var r in bodyTorso)
            {
                if (r == null) continue;
                string n = r.name;
                // Guards against torso matches like "MainFeet" being switched by the cloak rule,
                // which would fight the feet and hands loops.
                if (!n.Contains("Feet") && !n.Contains("Hands"))
                {
                    r.gameObject.SetActive(!hasCloak);
                }
            }
        }
    }
}
