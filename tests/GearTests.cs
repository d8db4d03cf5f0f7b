/*
 * Tests the climbing gear system: granting, consuming and saving gear through PlayerPrefs, the
 * visuals gear switches, HUD icons, gear and coin pickups, the timed wall-climb orb, invisibility
 * and checkpoint restore. Each test builds its objects with the Scene helpers (Floor, Player, Box,
 * Add), advances time with Run and then asserts on component fields. Several tests walk the player
 * by setting the Vertical axis and running frames, so distances and run times decide whether a
 * trigger is reached. PlayerPrefs is shared state: the inventory test relies on a second
 * ClimbingGearSystem reading what the first one saved.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using State = PlayerTraversalController.TraversalState;

public class GearTests : Scene
{
    /// <summary>
    /// Creates a named child that keeps its local transform (worldPositionStays false) and gets a
    /// MeshRenderer with a material built from a null shader, so the gear and invisibility code has
    /// renderers to toggle and materials to tint.
    /// </summary>
    static GameObject Part(string name, GameObject parent)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
        return go;
    }

    [Fact]
    public void Gear_inventory_persists_grants_consumes_and_drives_visuals()
    {
        Floor();
        GameObject shoes = null, feet = null, skin = null;
        // The setup callback adds RunShoes and BodyFeet, the two visuals whose active state the
        // gear code switches, and Skin, the renderer whose alpha the cloak changes; it also adds
        // the stamina and gear components.
        var p = Player(Vector3.zero, go => { shoes = Part("RunShoes", go); feet = Part("BodyFeet", go); skin = Part("Skin", go); go.AddComponent<StaminaSystem>(); go.AddComponent<ClimbingGearSystem>(); });
        var gear = p.GetComponent<ClimbingGearSystem>();
        // Before any gear is granted, half a second of frames must leave the shoe model hidden and
        // the bare feet shown.
        Run(0.5f);
        Assert.False(shoes.activeSelf);
        Assert.True(feet.activeSelf);

        gear.GrantGear("DoubleJump");
        gear.GrantGear("GlueGloves");
        // An id that names no gear must not throw; nothing later depends on it.
        gear.GrantGear("Nothing");
        Run(1f / 60f);
        Assert.True(shoes.activeSelf && !feet.activeSelf);
        // DoubleJump gives two uses and stores 1 under HasDoubleJumpShoes, the key a later session
        // reads.
        Assert.Equal(2, gear.doubleJumpUsesLeft);
        Assert.Equal(1, PlayerPrefs.GetInt("HasDoubleJumpShoes"));
        // The first ConsumeSuperJump returns true and the second false, so one super jump is
        // available with this gear.
        Assert.True(gear.ConsumeSuperJump());
        Assert.False(gear.ConsumeSuperJump());
        // Gloves are single use: consuming returns true and clears hasGlueGloves.
        Assert.True(gear.ConsumeGlueGloves());
        Assert.False(gear.hasGlueGloves);

        // dash: 5 m forward with the controller off, then on again
        gear.GrantGear("Dash");
        // UseDash spends the item and turns the CharacterController off at once; 0.3 s later the
        // player must be 5 to 5.5 m forward on z with the controller back on, so the dash finishes
        // within that time.
        gear.UseDash();
        Assert.False(gear.hasDash);
        Assert.False(p.GetComponent<CharacterController>().enabled);
        Run(0.3f);
        Assert.InRange(p.transform.position.z, 5f, 5.5f);
        Assert.True(p.GetComponent<CharacterController>().enabled);

        // stamina juice refills the stamina on this player
        var stamina = p.GetComponent<StaminaSystem>();
        // Sprinting forward for a second drains stamina, so the juice's refill to exactly 1 can be
        // seen; both inputs are released afterwards so later frames stop draining.
        p.mobileInput = p.gameObject.AddComponent<MobileInputHandler>();
        p.mobileInput.sprintHeld = true;
        Input.SetAxis("Vertical", 1f);
        Run(1f);
        Input.SetAxis("Vertical", 0f);
        p.mobileInput.sprintHeld = false;
        gear.GrantGear("StaminaJuice");
        gear.UseStaminaJuice();
        Assert.Equal(1f, stamina.StaminaNormalized);
        Assert.False(gear.hasStaminaJuice);

        // cloak: see-through until the player walks
        Run(0.5f);
        gear.GrantGear("InvisibleCloak");
        gear.UseInvisibleCloak();
        // The cloak sets the Skin material alpha to 0.15 (compared to three decimals) and stays
        // owned while the player stands; forward input spends it and brings alpha back to 1.
        Assert.Equal(0.15f, skin.GetComponent<Renderer>().materials[0].color.a, 3);
        Run(0.5f);
        Assert.True(gear.hasInvisibleCloak);
        Input.SetAxis("Vertical", 1f);
        Run(0.2f);
        Assert.False(gear.hasInvisibleCloak);
        Assert.Equal(1f, skin.GetComponent<Renderer>().materials[0].color.a);

        // a new session loads what was saved; a reset clears and saves it
        gear.GrantGear("Dash");
        var other = new GameObject("Other").AddComponent<ClimbingGearSystem>();
        Assert.True(other.hasDash && !other.hasGlueGloves);
        // ResetAllGear on the second instance writes zeros back, so HasDash then reads 0.
        other.ResetAllGear();
        Assert.Equal(0, PlayerPrefs.GetInt("HasDash"));
    }

    [Fact]
    public void Gear_icons_show_owned_gear_tinted_by_use_and_click_to_use()
    {
        // The HUD is given only its icon objects, each with an Image; it finds the gear system
        // without a reference from the test.
        var gear = new GameObject("Gear").AddComponent<ClimbingGearSystem>();
        GameObject Icon(string n) { var go = new GameObject(n); go.AddComponent<Image>(); return go; }
        var hud = Add<GearHUDManager>("GearHud", h => { h.dashIcon = Icon("Dash"); h.doubleJumpIcon = Icon("Shoes"); h.staminaJuiceIcon = Icon("Juice"); });
        Run(1f / 60f);
        Assert.False(hud.dashIcon.activeSelf);
        gear.GrantGear("DoubleJump");
        gear.GrantGear("StaminaJuice");
        Run(1f / 60f);
        Assert.True(hud.doubleJumpIcon.activeSelf);
        // Owned gear with uses left shows at alpha 0.8; with doubleJumpUsesLeft set to 0 the icon
        // stays visible but dims to 0.25.
        Assert.Equal(0.8f, hud.doubleJumpIcon.GetComponent<Image>().color.a, 3);
        gear.doubleJumpUsesLeft = 0;
        Run(1f / 60f);
        Assert.Equal(0.25f, hud.doubleJumpIcon.GetComponent<Image>().color.a, 3);

        // The test never added a Button to this icon, so the one clicked here comes from the HUD;
        // the click uses the juice at once and the icon hides on the next frame.
        hud.staminaJuiceIcon.GetComponent<Button>().onClick.Invoke();
        Assert.False(gear.hasStaminaJuice);
        Run(1f / 60f);
        Assert.False(hud.staminaJuiceIcon.activeSelf);
    }

    [Fact]
    public void Gear_pickup_grants_its_gear_and_counts_as_a_gem()
    {
        Floor();
        var hud = Add<CanvasGameHUDController>("Hud");
        var save = Add<CheckpointSaveSystem>("Save");
        // A trigger box 3 m ahead at height 1; its gearId chooses which gear is granted.
        var pickup = Box("Gloves", new Vector3(0, 1, 3), Vector3.one, trigger: true).AddComponent<GearPickup>();
        pickup.gearId = "GlueGloves";
        var p = Player(Vector3.zero, go => go.AddComponent<ClimbingGearSystem>());
        Run(0.1f);
        // After 0.1 s the HUD already counts the gear pickup in totalGems, before it is collected.
        Assert.Equal(1, hud.totalGems);
        Input.SetAxis("Vertical", 1f);
        // 1.5 s of walking carries the player into the trigger; collecting grants the gloves, adds
        // one collected gem and deactivates the pickup.
        Run(1.5f);
        Assert.True(p.GetComponent<ClimbingGearSystem>().hasGlueGloves);
        Assert.Equal(1, hud.CollectedGems);
        Assert.False(pickup.gameObject.activeSelf);
        save.OnRespawn();                                      // no checkpoint: it comes back
        Assert.True(pickup.gameObject.activeSelf);
    }

    [Fact]
    public void Wall_climb_pickup_widens_climbing_for_a_time_and_respawns()
    {
        Floor();
        // The orb is a trigger 2 m ahead with a child Mesh renderer; that renderer and the orb's
        // collider are what hiding and respawning switch.
        var orb = Box("Orb", new Vector3(0, 1, 2), Vector3.one, trigger: true);
        Part("Mesh", orb);
        var pickup = orb.AddComponent<WallClimbPickup>();
        // Climbing lasts 2 s and the orb returns 3 s after pickup; the pickup happens within the
        // first second, so the checks at 3.1 s and 4.1 s of total time fall after the effect ends
        // and after the respawn.
        pickup.duration = 2f; pickup.respawnSeconds = 3f;
        var p = Player(Vector3.zero);
        Input.SetAxis("Vertical", 1f);
        Run(1f);
        Input.SetAxis("Vertical", 0f);
        // The WallClimbSystem is looked up only after the pickup and must exist and be active.
        var climb = p.GetComponent<WallClimbSystem>();
        Assert.True(climb != null && climb.IsActive);
        // While active, climbableLayer covers every layer (~0, all bits set); afterwards it must
        // be back to the single bit 1 << Climbable.
        Assert.Equal(~0, (int)p.climbableLayer);
        Assert.False(orb.GetComponentInChildren<Renderer>().enabled);
        Run(2.1f);
        Assert.False(climb.IsActive);
        Assert.Equal(1 << Climbable, (int)p.climbableLayer);
        Run(1f);
        Assert.True(orb.GetComponentInChildren<Renderer>().enabled && orb.GetComponent<Collider>().enabled);
    }

    [Fact]
    public void Invisibility_hides_visible_renderers_for_a_time()
    {
        // A bare root with two renderers, one already disabled, checks that invisibility restores
        // only what it hid.
        var root = new GameObject("Player");
        var body = Part("Body", root);
        var hidden = Part("Hat", root);
        hidden.GetComponent<Renderer>().enabled = false;
        var inv = root.AddComponent<InvisibilitySystem>();
        // A 2 s activation followed by a 1 s one: the effect is still on at 1.5 s, so the shorter
        // call does not cut the timer, and it is over by 2.1 s.
        inv.Activate(2f);
        inv.Activate(1f);
        Assert.False(body.GetComponent<Renderer>().enabled);
        Run(1.5f);
        Assert.True(inv.IsActive);
        Run(0.6f);
        Assert.True(body.GetComponent<Renderer>().enabled);
        // The Hat was already off before activation, so it stays off when the body comes back.
        Assert.False(hidden.GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void Coin_spins_bobs_pays_out_once_and_is_collectable_again_when_re_enabled()
    {
        Floor();
        // With startingCurrency 0, the coin's payout reads directly as Currency.
        var hud = Add<CanvasGameHUDController>("Hud", h => h.startingCurrency = 0);
        var save = Add<CheckpointSaveSystem>("Save");
        var coin = Box("Coin", new Vector3(0, 1, 4), Vector3.one, trigger: true).AddComponent<CoinPickup>();
        // Before any player exists, half a second must rotate the coin and move its height off 1
        // while keeping it within 0.2 of it.
        Run(0.5f);
        Assert.NotEqual(Quaternion.identity, coin.transform.rotation);
        Assert.InRange(coin.transform.position.y, 0.8f, 1.2f);
        Assert.NotEqual(1f, coin.transform.position.y);

        var p = Player(Vector3.zero);
        Input.SetAxis("Vertical", 1f);
        Run(1.5f);
        // Walking 1.5 s reaches the coin 4 m ahead; one collection gives one coin, 10 currency and
        // 10 rank points.
        Assert.False(coin.gameObject.activeSelf);
        Assert.Equal(1, hud.CollectedCoins);
        Assert.Equal(10, hud.Currency);
        Assert.Equal(10, hud.TotalRankPoints);
        Input.SetAxis("Vertical", 0f);

        save.OnRespawn();                                      // re-enabled by the checkpoint system
        Assert.True(coin.gameObject.activeSelf);
        // The player is moved to z 2 so one more second of walking reaches the re-enabled coin at
        // z 4.
        p.transform.position = new Vector3(0, 0, 2);
        Input.SetAxis("Vertical", 1f);
        Run(1f);
        Assert.False(coin.gameObject.activeSelf);
        Assert.Equal(1, hud.CollectedCoins);                   // the respawn had reset the HUD
    }

    [Fact]
    public void Checkpoints_keep_saved_pickups_and_restore_the_rest()
    {
        var hud = Add<CanvasGameHUDController>("Hud", h => h.totalCoins = 10);
        var save = Add<CheckpointSaveSystem>("Save");
        var gear = new GameObject("Gear").AddComponent<ClimbingGearSystem>();
        Run(0.1f);
        // Coin reports a collection the way a pickup would: add to the HUD, register the coin with
        // the save system, then deactivate it.
        CoinPickup Coin() { var c = new GameObject("Coin").AddComponent<CoinPickup>(); hud.AddCoin(); save.RegisterCoinCollected(c); c.gameObject.SetActive(false); return c; }
        var early = Coin();
        gear.GrantGear("Dash");
        // Checkpoint 1 records the early coin and the owned dash; the late coin and losing the
        // dash come after it, so the respawn must restore the dash and reactivate only the late
        // coin, leaving one collected coin.
        save.SaveAtCheckpoint(1);
        var late = Coin();
        gear.hasDash = false;
        save.OnRespawn();
        Assert.False(early.gameObject.activeSelf);
        Assert.True(late.gameObject.activeSelf);
        Assert.Equal(1, hud.CollectedCoins);
        Assert.True(gear.hasDash);

        // A second CheckpointSaveSystem must remove itself on its first frame so Instance stays
        // the first; the Unity == null check is true for a destroyed component, which Assert.Null
        // would not see.
        var second = Add<CheckpointSaveSystem>("Duplicate");
        Run(1f / 60f);
        Assert.Same(save, CheckpointSaveSystem.Instance);
        Assert.True(second == null);

        // the last life before checkpoint 1 resets everything
        var fresh = new Fresh();
        hud = Add<CanvasGameHUDController>("Hud", h => h.totalCoins = 10);
        save = Add<CheckpointSaveSystem>("Save");
        Run(0.1f);
        // Two coins are saved at checkpoint 0, then OnLifeReset and OnRespawn must leave no
        // collected coins, so a life reset discards that save.
        hud.AddCoin(2);
        save.SaveAtCheckpoint(0);
        save.OnLifeReset();
        save.OnRespawn();
        Assert.Equal(0, hud.CollectedCoins);
    }
    /// <summary>
    /// An empty Scene subclass, used only to construct another Scene before the HUD and save system
    /// are built again.
    /// </summary>
    class Fresh : Scene { }
}
