/*
 * Exercises the traversal controller and the systems around it from end to end: movement states,
 * jumps, climbing, ledges, slides, ropes, launches, multiplayer binding, IK, stamina, lives and
 * touch input. Each test lays out boxes with the inherited scene helpers and spawns a player,
 * adding extra components through an optional callback. It then sets axes, keys or touch fields,
 * steps time with Run, and asserts on currentState, position and velocity. Axes and keys stay set
 * until a test changes them, so the order of set, run and assert in each test is part of what is
 * checked. Host.Reset lets one test build several layouts in turn.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Xunit;
using State = PlayerTraversalController.TraversalState;

public class PlayerTests : Scene
{
    /// <summary>
    /// Static so the Player callback lambda can hand back the StaminaSystem it adds; the test reads
    /// it again after the sprint has drained.
    /// </summary>
    static StaminaSystem stamina;

    [Fact]
    public void Walks_runs_sprints_while_stamina_lasts_and_crouches()
    {
        Floor();
        // The added StaminaSystem gives sprinting a limit that this test later exhausts.
        var p = Player(Vector3.zero, go => stamina = go.AddComponent<StaminaSystem>());
        Run(0.5f);
        Assert.Equal(State.Idle, p.currentState);

        // Holding Vertical at 1 for one second must carry the player between 2.5 and 4 metres
        // along +Z.
        Input.SetAxis("Vertical", 1f);
        Run(1f);
        Assert.Equal(State.Walking, p.currentState);
        Assert.InRange(p.transform.position.z, 2.5f, 4f);

        Input.SetKey(KeyCode.LeftShift, true);
        // The run distance is measured from z saved here, so the walk so far is not counted;
        // LeftShift alone gives Running at 5.5 to 6.6 metres per second.
        float z = p.transform.position.z;
        Run(1f);
        Assert.Equal(State.Running, p.currentState);
        Assert.InRange(p.transform.position.z - z, 5.5f, 6.6f);

        // Sprinting needs the touch handler's sprintHeld, and the handler is attached and assigned
        // to mobileInput by hand because nothing else binds it here.
        var touch = p.gameObject.AddComponent<MobileInputHandler>();
        p.mobileInput = touch;
        touch.sprintHeld = true;
        Run(1f);
        Assert.Equal(State.Sprinting, p.currentState);
        Run(5f);                                   // 100 stamina at 20/s is gone
        // One second plus five of sprinting at 20 per second is 120, more than the 100 stamina, so
        // sprinting stops even though sprintHeld is still true.
        Assert.False(stamina.CanSprint);
        Assert.NotEqual(State.Sprinting, p.currentState);

        // Both sprint inputs are released and half a second passes before C, so the crouch starts
        // from a walk; crouching out of a run slides instead.
        touch.sprintHeld = false;
        Input.SetKey(KeyCode.LeftShift, false);
        Run(0.5f);
        Input.SetKey(KeyCode.C, true);
        Run(0.5f);
        Assert.Equal(State.Crouching, p.currentState);
        // Crouching shrinks the CharacterController below 1.8 m.
        Assert.True(p.GetComponent<CharacterController>().height < 1.8f);
    }

    [Fact]
    public void Camera_forward_steers_the_walk()
    {
        Floor();
        // Tagging the object MainCamera makes it Camera.main.
        var cam = new GameObject("Camera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        cam.transform.rotation = Quaternion.Euler(30, 90, 0);   // looking down along +X
        var p = Player(Vector3.zero);
        Input.SetAxis("Vertical", 1f);
        Run(1f);
        // The 30 degree pitch must not tilt the move: forward goes along flattened +X, more than
        // 2.5 m in a second, with z staying within 0.1 of zero.
        Assert.True(p.transform.position.x > 2.5f && Mathf.Abs(p.transform.position.z) < 0.1f);
    }

    [Fact]
    public void Jumps_with_coyote_time_buffer_super_jump_and_air_jump()
    {
        // The ledge top sits at y 0 and spans z -2 to 2, and the lower floor's top is at y -5, so
        // stepping off the ledge drops five metres.
        Box("Ledge", new Vector3(0, -0.5f, 0), new Vector3(4, 1, 4));
        Box("Low", new Vector3(0, -5.5f, 0), new Vector3(100, 1, 100));
        var p = Player(Vector3.zero, go => go.AddComponent<DoubleJumpSystem>());
        Run(0.5f);
        // A plain jump from standing must be rising faster than 3 m/s and ungrounded after 0.1 s,
        // then back on the ledge 1.5 s later.
        Input.PressButton("Jump");
        Run(0.1f);
        Assert.True(p.velocity.y > 3f && !p.IsGrounded);
        Run(1.5f);
        Assert.True(p.IsGrounded);

        // walk off the edge, then jump within the coyote time
        Input.SetAxis("Vertical", 1f);
        while (p.transform.position.z < 2.05f) Run(1f / 60f);
        // Crossing z 2.05 puts the player past the ledge edge at z 2, and the further 0.1 s of
        // falling stays inside the coyote window, so the next press still counts as a ground jump.
        Run(0.1f);
        Input.PressButton("Jump");
        Run(1f / 60f);
        Assert.True(p.velocity.y > 3f);

        // after the coyote time a press uses the air jump, and a second one finds none left
        Input.SetAxis("Vertical", 0f);
        // Another 0.6 s takes the player past the coyote window; the press then launches faster
        // than 4 m/s as an air jump and leaves AirJumpsLeft at zero.
        Run(0.6f);
        Input.PressButton("Jump");
        Run(1f / 60f);
        Assert.True(p.velocity.y > 4f);
        Assert.Equal(0, DoubleJumpSystem.Instance.AirJumpsLeft);

        // a press just before landing is buffered and jumps on touchdown
        while (p.transform.position.y > -4.6f) Run(1f / 60f);
        // The press comes about 0.4 m above the lower floor's top at -5; being above -4.5 after
        // 0.4 s shows the press was held over and fired on landing.
        Input.PressButton("Jump");
        Run(0.4f);
        Assert.True(p.transform.position.y > -4.5f);
    }

    [Fact]
    public void Super_jump_uses_the_shoes()
    {
        Floor();
        ClimbingGearSystem gear = null;
        var p = Player(Vector3.zero, go => gear = go.AddComponent<ClimbingGearSystem>());
        // The granted shoes make the next ground jump launch faster than 13 m/s, and that jump
        // clears hasDoubleJumpShoes.
        gear.GrantGear("DoubleJump");
        Run(0.5f);
        Input.PressButton("Jump");
        Run(1f / 60f);
        Assert.True(p.velocity.y > 13f);
        Assert.False(gear.hasDoubleJumpShoes);
    }

    [Fact]
    public void Air_keeps_launch_and_sprint_jump_speed_and_steers_toward_the_input()
    {
        Floor();
        // The trigger stands in the walk path at z 3; the loop walks into it until the player is
        // thrown upward at 10 m/s or more, giving up after 60 frames.
        var king = Box("King", new Vector3(0, 0.5f, 3), new Vector3(2, 1, 2), trigger: true).AddComponent<MushroomKingLauncher>();
        king.launchDirection = Vector3.right;
        var p = Player(Vector3.zero);
        Input.SetAxis("Vertical", 1f);
        for (int i = 0; i < 60 && p.velocity.y < 10f; i++) Run(1f / 60f);
        Input.SetAxis("Vertical", 0f);
        // Forward is released so only the launch moves the player; at about 44.7 m/s, 0.3 s covers
        // roughly 13.4 m of +X, over the 10 m asserted.
        float x = p.transform.position.x;
        Run(0.3f);
        Assert.True(p.transform.position.x - x > 10f);          // about 44.7 m/s along launchDirection

        Host.Reset();
        Floor();
        p = Player(Vector3.zero);
        p.mobileInput = p.gameObject.AddComponent<MobileInputHandler>();
        p.mobileInput.sprintHeld = true;
        Input.SetAxis("Vertical", 1f);
        Run(0.5f);
        Input.PressButton("Jump");
        Run(10f / 60f);
        Assert.InRange(p.velocity.z, 7.6f, 7.8f);               // 7 x 1.1, kept while held forward
        Input.SetAxis("Vertical", 0f);
        // Turning input to +X for five frames at 24 per second can change velocity.x by up to 24 ×
        // 5/60 = 2 m/s, so above 1 is required.
        Input.SetAxis("Horizontal", 1f);
        Run(5f / 60f);
        Assert.True(p.velocity.x > 1f);                         // steered toward +X at 24/s
    }

    [Fact]
    public void A_low_pad_launch_rises_to_its_full_height()
    {
        Floor();
        // The pad lies under the spawn point, so the player is launched without moving; the 0.4
        // multiplier shortens the launch.
        Box("Pad", new Vector3(0, 0.1f, 0), new Vector3(2, 0.2f, 2), trigger: true).AddComponent<JumpPad>().jumpHeightMultiplier = 0.4f;
        var p = Player(Vector3.zero);
        float peak = 0f;
        // Keeps the highest y over 60 frames; 5.06 squared over 2 × 15.5 × 0.62 is 25.60 / 19.22,
        // about 1.33 m, inside the asserted range.
        for (int i = 0; i < 60; i++) { Run(1f / 60f); peak = Mathf.Max(peak, p.transform.position.y); }
        Assert.InRange(peak, 1.15f, 1.5f);                      // 5.06^2 / (2 x 15.5 x 0.62)
    }

    [Fact]
    public void Steps_up_low_obstacles_and_vaults_waist_high_ones()
    {
        Floor();
        // The step's top is at 0.45 m and its near face at z 1.5; the loop notes whether StepUp
        // was ever seen, then checks the player ended on top.
        Box("Step", new Vector3(0, 0.225f, 3.5f), new Vector3(4, 0.45f, 4));
        var p = Player(Vector3.zero);
        Input.SetAxis("Vertical", 1f);
        bool stepped = false;
        for (int i = 0; i < 60; i++) { Run(1f / 60f); stepped |= p.currentState == State.StepUp; }
        Assert.True(stepped);
        Assert.True(p.transform.position.y > 0.4f);

        Host.Reset();
        Floor();
        // A one metre Vaultable wall with faces at z 1.75 and 2.25; vaulting must carry the player
        // past z 2 within 90 frames.
        Box("Wall", new Vector3(0, 0.5f, 2), new Vector3(4, 1f, 0.5f), Vaultable);
        p = Player(Vector3.zero);
        Input.SetAxis("Vertical", 1f);
        bool vaulted = false;
        for (int i = 0; i < 90; i++) { Run(1f / 60f); vaulted |= p.currentState == State.Vaulting; }
        Assert.True(vaulted);
        Assert.True(p.transform.position.z > 2f);
    }

    /// <summary>
    /// Builds a floor and a Climbable wall of the given height with its near face at z 1, and walks
    /// at it for 0.3 s. It fails unless the player is already Climbing, and leaves Vertical at 1
    /// for the caller.
    /// </summary>
    static PlayerTraversalController Climbing(float wallHeight)
    {
        Floor();
        Box("Wall", new Vector3(0, wallHeight / 2f, 2.5f), new Vector3(4, wallHeight, 3f), Climbable);
        var p = Player(Vector3.zero);
        Input.SetAxis("Vertical", 1f);
        Run(0.3f);
        Assert.Equal(State.Climbing, p.currentState);
        return p;
    }

    [Fact]
    public void Climbs_a_wall_and_over_its_top()
    {
        var p = Climbing(3f);
        bool over = false;
        // Holding up climbs the 3 m wall, and the loop stops once Vaulting starts at the top,
        // bounded by 300 frames (five seconds).
        for (int i = 0; i < 300 && !over; i++) { Run(1f / 60f); over = p.currentState == State.Vaulting; }
        Assert.True(over);
        Input.SetAxis("Vertical", 0f);
        // With input released, 1.2 s lets the vault finish on the top at y 3, past the face at z
        // 1.
        Run(1.2f);
        Assert.True(p.transform.position.y > 2.9f && p.transform.position.z > 1f);
    }

    /// <summary>
    /// Places a 6 m wide Climbable block with its top at y 3 and its near face at wallZ, spawns the
    /// player at y 1.6 in front of it, and runs 0.4 s so a ledge in reach is grabbed; extra goes to
    /// Player to add components.
    /// </summary>
    static PlayerTraversalController Hanging(out GameObject wall, float wallZ = 0.9f, System.Action<GameObject> extra = null)
    {
        wall = Box("Ledge", new Vector3(0, 1f, wallZ + 1.5f), new Vector3(6, 4f, 3f), Climbable);
        var p = Player(new Vector3(0, 1.6f, 0), extra);
        Run(0.4f);
        return p;
    }

    [Fact]
    public void Grabs_a_ledge_shimmies_climbs_up_and_drops()
    {
        var p = Hanging(out _);
        // The hang leaves the player near y 1, two metres under the ledge top.
        Assert.Equal(State.LedgeHanging, p.currentState);
        Assert.InRange(p.transform.position.y, 0.9f, 1.1f);

        // Up while hanging starts a climb-up, seen as Vaulting within 0.1 s, and after a second
        // the player stands above 2.9 m.
        Input.SetAxis("Vertical", 1f);
        Run(0.1f);
        Assert.Equal(State.Vaulting, p.currentState);
        Run(1f);
        Assert.True(p.transform.position.y > 2.9f);

        Host.Reset();
        p = Hanging(out _);
        Input.SetAxis("Horizontal", 1f);
        float xBefore = p.transform.position.x;
        Run(0.3f);
        Assert.Equal(State.LedgeShimmying, p.currentState);
        // facing the ledge (+Z), right is +X
        Assert.True(p.transform.position.x > xBefore + 0.1f);

        // a climb-up after the shimmy still lands on the ledge top
        Run(0.2f);
        Input.SetAxis("Horizontal", 0f);
        Input.SetAxis("Vertical", 1f);
        // The climb-up must end grounded within 0.05 m of the top at y 3, whatever x the shimmy
        // reached.
        Run(1.2f);
        Assert.True(p.IsGrounded);
        Assert.InRange(p.transform.position.y, 2.95f, 3.05f);

        // backing into a climbable wall a metre high grabs it standing on the floor, not in it
        Host.Reset();
        Floor();
        // Default rotation points the camera along +Z, so Vertical -1 walks backward along -Z
        // toward the low wall.
        new GameObject("Camera", typeof(Camera)) { tag = "MainCamera" };
        // The low wall spans z -1.7 to -1.3 with its top at y 1.
        Box("Low", new Vector3(0, 0.5f, -1.5f), new Vector3(4, 1f, 0.4f), Climbable);
        p = Player(Vector3.zero);
        Input.SetAxis("Vertical", -1f);
        bool grabbed = false; float lowest = 0f;
        // Tracks the lowest y over 90 frames; staying above -0.05 shows the grab did not pull the
        // player into the floor.
        for (int i = 0; i < 90; i++) { Run(1f / 60f); grabbed |= p.currentState == State.LedgeHanging; lowest = Mathf.Min(lowest, p.transform.position.y); }
        Assert.True(grabbed);
        Assert.True(lowest > -0.05f);
    }

    [Fact]
    public void Climb_down_wall_jump_and_ledge_drop_leave_the_wall()
    {
        // After 0.5 s of climbing a 5 m wall, holding down must bring the player back to the floor
        // within 0.5 s and out of Climbing.
        var p = Climbing(5f);
        Run(0.5f);
        Input.SetAxis("Vertical", -1f);
        Run(0.5f);
        Assert.True(p.IsGrounded && p.transform.position.y < 0.05f);
        Assert.NotEqual(State.Climbing, p.currentState);

        Host.Reset();
        p = Climbing(5f);
        Input.SetAxis("Vertical", 0f);
        // Jumping with no vertical input pushes the player off the face at z 1 and into the air,
        // behind its start at z 0.
        Input.PressButton("Jump");
        Run(0.3f);
        Assert.Equal(State.InAir, p.currentState);
        Assert.True(p.transform.position.z < 0f);               // pushed off the wall face at z 1

        Host.Reset();
        // Lowers the floor to y -1 under the hanging spot so the drop has somewhere to land.
        Floor(-1f);
        p = Hanging(out _);
        Input.SetAxis("Vertical", -1f);
        Run(1f / 60f);
        Assert.Equal(State.InAir, p.currentState);
        Input.SetAxis("Vertical", 0f);
        Run(0.8f);
        Assert.True(p.IsGrounded && p.transform.position.y < -0.95f);
    }

    [Fact]
    public void Glue_gloves_reach_a_far_ledge_and_are_used_up()
    {
        ClimbingGearSystem gear = null;
        // With wallZ 3 the ledge face is 3 m ahead, out of reach; the callback keeps the
        // ClimbingGearSystem in gear but grants nothing.
        var p = Hanging(out _, 3f, go => { gear = go.AddComponent<ClimbingGearSystem>(); });
        Assert.NotEqual(State.LedgeHanging, p.currentState);   // out of reach without gloves

        // Rebuilds the far ledge after a reset, with the face at z 3 as before, and spawns a
        // player holding GlueGloves.
        PlayerTraversalController Gloved()
        {
            Host.Reset();
            new Scene_();
            Box("Ledge", new Vector3(0, 1f, 4.5f), new Vector3(6, 4f, 3f), Climbable);
            // Briefly activating the object lets ClimbingGearSystem wake before GrantGear; it is
            // set inactive again before Player continues.
            return Player(new Vector3(0, 1.6f, 0), go => { gear = go.AddComponent<ClimbingGearSystem>(); go.SetActive(true); gear.GrantGear("GlueGloves"); go.SetActive(false); });
        }
        p = Gloved();
        // The gloves pull the player 3 m to the ledge within 0.6 s, hanging or shimmying past z 2,
        // and are spent on the way.
        Run(0.6f);
        Assert.True(p.currentState == State.LedgeHanging || p.currentState == State.LedgeShimmying);
        Assert.True(p.transform.position.z > 2f);
        Assert.False(gear.hasGlueGloves);

        // up held during the pull climbs on from the ledge once the pull has arrived there
        p = Gloved();
        // Waits up to 60 frames for LedgeHanging, then holds up for up to 60 more while still
        // hanging; the climb-up must start as Vaulting past z 2.4.
        for (int i = 0; i < 60 && p.currentState != State.LedgeHanging; i++) Run(1f / 60f);
        Input.SetAxis("Vertical", 1f);
        for (int i = 0; i < 60 && p.currentState == State.LedgeHanging; i++) Run(1f / 60f);
        Assert.Equal(State.Vaulting, p.currentState);
        Assert.True(p.transform.position.z > 2.4f);
    }
    /// <summary>
    /// Empty subclass of Scene, constructed inside Gloved right after Host.Reset.
    /// </summary>
    class Scene_ : Scene { }

    [Fact]
    public void Slides_from_a_run_and_on_request()
    {
        Floor();
        var p = Player(Vector3.zero);
        Input.SetAxis("Vertical", 1f);
        Input.SetKey(KeyCode.LeftShift, true);
        Run(0.5f);
        // C pressed out of a run starts a slide, checked two frames later.
        Input.SetKey(KeyCode.C, true);
        Run(1f / 60f);
        Run(1f / 60f);
        Assert.Equal(State.SlideUnder, p.currentState);
        float z = p.transform.position.z;
        // Over 0.3 s the slide covers more than 2 m, above 6.6 m/s, and half a second later it has
        // ended on its own while C is still held.
        Run(0.3f);
        Assert.True(p.transform.position.z - z > 2f);
        Run(0.5f);
        Assert.NotEqual(State.SlideUnder, p.currentState);

        Input.SetKey(KeyCode.C, false);
        Input.SetKey(KeyCode.LeftShift, false);
        Input.SetAxis("Vertical", 0f);
        Run(0.5f);
        // RequestSlide starts a slide at once from a standstill, with no key or axis held.
        p.RequestSlide();
        Assert.Equal(State.SlideUnder, p.currentState);
    }

    [Fact]
    public void Slide_ducks_under_a_bar_and_ends_when_it_lands_across_a_gap()
    {
        Floor();
        Box("Bar", new Vector3(0, 1.5f, 4f), new Vector3(4, 0.6f, 0.3f));      // underside at 1.2 m
        var p = Player(Vector3.zero);
        Input.SetAxis("Vertical", 1f);
        Input.SetKey(KeyCode.LeftShift, true);
        // The bar is 4 m ahead; passing z 5 within 0.7 s shows the slide went beneath it instead
        // of stopping.
        Run(0.3f);
        Input.SetKey(KeyCode.C, true);
        Run(0.7f);
        Assert.True(p.transform.position.z > 5f);

        Host.Reset();
        // Near spans z -2 to 2 and Far 3.2 to 7.2, both topped at y 0; crossing the gap ends the
        // slide, and with C still held the state settles into Crouching.
        Box("Near", new Vector3(0, -0.5f, 0), new Vector3(4, 1, 4));
        Box("Far", new Vector3(0, -0.5f, 5.2f), new Vector3(4, 1, 4));         // a 1.2 m gap
        p = Player(Vector3.zero);
        Input.SetAxis("Vertical", 1f);
        Input.SetKey(KeyCode.LeftShift, true);
        Run(0.1f);
        Input.SetKey(KeyCode.C, true);
        Run(0.5f);
        Assert.Equal(State.Crouching, p.currentState);
        // Releasing C for 0.2 s lets the player run again, since Shift and forward are still held.
        Input.SetKey(KeyCode.C, false);
        Run(0.2f);
        Input.SetKey(KeyCode.C, true);                           // a crouch out of the run slides again
        Run(2f / 60f);
        Assert.Equal(State.SlideUnder, p.currentState);
    }

    [Fact]
    public void Swings_on_a_rope_and_lets_go_with_its_speed()
    {
        // The 5 m rope hangs from y 9 to y 4, and the player spawns 0.5 m beside its lower end at
        // y 4.2.
        var rope = Box("Rope", new Vector3(0, 6.5f, 0), new Vector3(0.1f, 5f, 0.1f), Rope);
        Physics.IgnoreLayerCollision(PlayerLayer, Rope);   // the player never stands on ropes
        var p = Player(new Vector3(0.5f, 4.2f, 0), go => go.AddComponent<RopeSwingHandler>());
        // ropeSwing is assigned by hand from the component the callback added.
        p.ropeSwing = p.GetComponent<RopeSwingHandler>();
        Run(0.35f);
        Assert.Equal(State.RopeSwinging, p.currentState);
        Vector3 start = p.transform.position;
        Input.SetAxis("Horizontal", -1f);           // pumps the swing
        Run(0.5f);
        Assert.True(Vector3.Distance(start, p.transform.position) > 0.3f);
        // The swing keeps the player about 3 m from the rope box's centre at y 6.5.
        Assert.InRange(Vector3.Distance(p.transform.position, rope.transform.position), 2.5f, 3.5f);

        Input.PressButton("Jump");
        Run(1f / 60f);
        Assert.Equal(State.InAir, p.currentState);
        // Letting go must hand over exactly the velocity the handler reports.
        Assert.Equal(p.ropeSwing.GetReleaseVelocity(), p.velocity);
        Assert.True(p.velocity.magnitude > 0.3f);
        Run(0.3f);
        Assert.NotEqual(State.RopeSwinging, p.currentState);    // not caught again by the same rope
    }

    [Fact]
    public void Local_player_binds_its_systems_huds_cameras_and_respawn()
    {
        Floor();
        var camGo = new GameObject("Cam");
        var cine = camGo.AddComponent<Unity.Cinemachine.CinemachineCamera>();
        camGo.AddComponent<Unity.Cinemachine.CinemachineOrbitalFollow>();
        camGo.AddComponent<ThirdPersonCameraController>();
        var touch = Add<MobileInputHandler>("Touch");
        var respawn = Add<RespawnManager>("Respawn");
        var hud = Add<CanvasHUDController>("Hud");
        var canvasHud = Add<CanvasGameHUDController>("GameHUDCanvas");
        // The local player spawns at (0, 0, 5) with every singleton-backed system; Respawn must
        // bring it back to this point.
        var p = Player(new Vector3(0, 0, 5), go => { go.AddComponent<StaminaSystem>(); go.AddComponent<PlayerHealth>(); go.AddComponent<ClimbingGearSystem>(); go.AddComponent<InvisibilitySystem>(); go.AddComponent<WallClimbSystem>(); });
        // a remote copy spawned after the local player claims the singletons in its Awake
        Player(new Vector3(3, 0, 5), go => { go.AddComponent<Mirror.NetworkIdentity>(); go.AddComponent<InvisibilitySystem>(); go.AddComponent<WallClimbSystem>(); go.GetComponent<PlayerTraversalController>().isMultiplayer = true; });
        Run(0.1f);
        // Local and each Instance must still be the local player's own components, though the
        // remote copy carries InvisibilitySystem and WallClimbSystem too.
        Assert.Same(p, PlayerTraversalController.Local);
        Assert.Same(p.GetComponent<StaminaSystem>(), StaminaSystem.Instance);
        Assert.Same(p.GetComponent<PlayerHealth>(), PlayerHealth.Instance);
        Assert.Same(p.GetComponent<ClimbingGearSystem>(), ClimbingGearSystem.Instance);
        Assert.Same(p.GetComponent<InvisibilitySystem>(), InvisibilitySystem.Instance);
        Assert.Same(p.GetComponent<WallClimbSystem>(), WallClimbSystem.Instance);
        // and one spawned after the local player has bound them
        Player(new Vector3(-3, 0, 5), go => { go.AddComponent<Mirror.NetworkIdentity>(); go.AddComponent<InvisibilitySystem>(); go.AddComponent<WallClimbSystem>(); go.GetComponent<PlayerTraversalController>().isMultiplayer = true; });
        Run(1f / 60f);
        Assert.Same(p.GetComponent<InvisibilitySystem>(), InvisibilitySystem.Instance);
        Assert.Same(p.GetComponent<WallClimbSystem>(), WallClimbSystem.Instance);
        // Binding also sets the camera follow target, links the touch handler both ways, and fills
        // the HUD's player and the canvas HUD's mobileInput.
        Assert.Same(p.playerCamLookTransform, cine.Follow);
        Assert.Same(p, touch.player);
        Assert.Same(touch, p.mobileInput);
        Assert.Same(p, hud.player);
        Assert.Same(touch, canvasHud.mobileInput);
        p.transform.position = new Vector3(9, 9, 9);
        respawn.Respawn();
        Assert.Equal(new Vector3(0, 0, 5), p.transform.position);
    }

    [Fact]
    public void Remote_player_binds_nothing_and_turns_off_its_ik()
    {
        Floor();
        var touch = Add<MobileInputHandler>("Touch");
        // The only player here has NetworkIdentity and isMultiplayer set, so it counts as remote
        // and nothing binds to it.
        var p = Player(Vector3.zero, go => { go.AddComponent<Mirror.NetworkIdentity>(); go.AddComponent<RootMotion.FinalIK.GrounderBipedIK>(); go.GetComponent<PlayerTraversalController>().isMultiplayer = true; });
        Input.SetAxis("Vertical", 1f);
        Run(0.5f);
        Assert.Null(PlayerTraversalController.Local);
        Assert.Null(touch.player);
        Assert.False(p.GetComponent<RootMotion.FinalIK.GrounderBipedIK>().enabled);
        // Half a second of forward input leaves z within 0.01 of zero, so a remote player ignores
        // local input.
        Assert.InRange(p.transform.position.z, -0.01f, 0.01f);
    }

    [Fact]
    public void Impulses_and_launches_reach_the_player()
    {
        Floor();
        var p = Player(Vector3.zero);
        Run(0.5f);
        var col = p.GetComponent<Collider>();
        // TryGetVelocity finds the player through its collider; AddImpulse adds to the current
        // velocity and ungrounds at once, before any Run.
        Assert.True(PlayerImpulse.TryGetVelocity(col, out var v));
        Assert.True(PlayerImpulse.AddImpulse(col, new Vector3(0, 6, 0)));
        Assert.False(p.IsGrounded);
        Assert.Equal(4f, p.velocity.y, 3);          // added to the -2 that holds it on the ground
        Run(0.1f);
        Assert.True(p.transform.position.y > 0.3f);
        // A collider with no player behind it makes AddImpulse return false.
        Assert.False(PlayerImpulse.AddImpulse(Box("Rock", Vector3.one * 50, Vector3.one).GetComponent<Collider>(), Vector3.up));

        Run(2f);
        // LaunchWithVelocity replaces the velocity outright rather than adding to it.
        p.LaunchWithVelocity(new Vector3(0, 10, -5));
        Assert.Equal(new Vector3(0, 10, -5), p.velocity);
        Run(0.2f);
        Assert.True(p.transform.position.y > 1f);
    }

    [Fact]
    public void Detector_classifies_obstacles_and_narrow_surfaces()
    {
        // The probe is a bare CharacterController with a TraversalDetector, standing on a 0.2 m
        // wide beam that must read as narrow.
        var beam = Box("Beam", new Vector3(0, -0.5f, 0), new Vector3(0.2f, 1, 20));
        var go = new GameObject("Probe") { layer = PlayerLayer };
        go.AddComponent<CharacterController>().height = 1.8f;
        var d = go.AddComponent<TraversalDetector>();
        d.groundLayer = 1 << Ground; d.climbableLayer = 1 << Climbable; d.vaultableLayer = 1 << Vaultable;
        Run(1f / 60f);
        Assert.True(d.isOnNarrowSurface);
        Assert.False(d.hasObstacleAhead);
        // The 10 m box spans x -5 to 5, so at x 5 the probe stands on its edge, yet wide ground
        // must not count as narrow.
        go.transform.position = new Vector3(5, 0, 0);           // at the edge of wide ground
        var wide = Box("Wide", new Vector3(0, -0.5f, 0), new Vector3(10, 1, 20));
        Run(1f / 60f);
        Assert.False(d.isOnNarrowSurface);
        wide.SetActive(false);
        go.transform.position = Vector3.zero;

        var obstacle = Box("Obstacle", new Vector3(0, 0.15f, 0.6f), new Vector3(2, 0.3f, 0.2f));
        // With localScale 1, BoxCollider.size equals world size, so each change below sets the
        // height directly; centred at y 0.15, height 0.6 puts the top at 0.45 m.
        obstacle.transform.localScale = new Vector3(1, 1, 1);
        obstacle.GetComponent<BoxCollider>().size = new Vector3(2, 0.6f, 0.2f);
        Run(1f / 60f);
        Assert.True(d.hasObstacleAhead && d.obstacleIsStep);

        // Height 2 puts the top at 1.15 m, which must read as vaultable.
        obstacle.GetComponent<BoxCollider>().size = new Vector3(2, 2f, 0.2f);
        Run(1f / 60f);
        Assert.True(d.obstacleIsVaultable);

        // Height 3.6 puts the top at 1.95 m, which must read as climbable with a ledge; the face
        // toward the probe is at z 0.5 and points along -Z.
        obstacle.GetComponent<BoxCollider>().size = new Vector3(2, 3.6f, 0.2f);
        Run(1f / 60f);
        Assert.True(d.obstacleIsClimbable && d.hasLedgeAhead);
        Assert.Equal(new Vector3(0, 0, -1), d.ledgeWallNormal);
    }

    [Fact]
    public void Foot_ik_plants_feet_on_the_ground_and_limbs_become_double_sided()
    {
        // The floor top is at y -0.1, and after 1.5 s the left foot target must sit between -0.12
        // and -0.05 with a weight above one half.
        Box("Floor", new Vector3(0, -0.6f, 0), new Vector3(10, 1, 10));
        var p = Player(Vector3.zero, go => go.AddComponent<FootIK>().groundLayer = 1 << Ground);
        var anim = p.GetComponent<Animator>();
        Run(1.5f);
        Assert.InRange(anim.GetIKPosition(AvatarIKGoal.LeftFoot).y, -0.12f, -0.05f);
        Assert.True(anim.GetIKPositionWeight(AvatarIKGoal.LeftFoot) > 0.5f);

        var mat = new Material((Shader)null);
        // Built inactive so targetRenderers is set before LimbVisualFixer wakes on activation; it
        // must then set _Cull to 0 and turn on double-sided GI.
        var limb = new GameObject("Arm"); limb.SetActive(false);
        var smr = limb.AddComponent<SkinnedMeshRenderer>(); smr.sharedMaterial = mat;
        limb.AddComponent<LimbVisualFixer>().targetRenderers = new[] { smr };
        limb.SetActive(true);
        Assert.Equal(0f, mat.GetFloat("_Cull"));
        Assert.True(mat.HasProperty("_Cull") && mat.doubleSidedGI);
    }

    [Fact]
    public void Grounder_weight_follows_the_state()
    {
        Floor();
        // The grounder starts at weight 0; FinalIKManager must raise it to 1 while grounded and
        // drop it to 0 once a jump leaves the ground.
        var p = Player(Vector3.zero, go => { go.AddComponent<RootMotion.FinalIK.GrounderBipedIK>().weight = 0f; go.AddComponent<FinalIKManager>(); });
        var grounder = p.GetComponent<RootMotion.FinalIK.GrounderBipedIK>();
        Run(0.5f);
        Assert.Equal(1f, grounder.weight);
        Input.PressButton("Jump");
        Run(0.15f);
        Assert.Equal(0f, grounder.weight);
    }

    [Fact]
    public void Stamina_drains_while_sprinting_refills_and_draws_its_bar()
    {
        Floor();
        var bar = new GameObject("Bar").AddComponent<UnityEngine.UI.Image>();
        var group = new GameObject("Group").AddComponent<CanvasGroup>();
        var p = Player(Vector3.zero, go => { var s = go.AddComponent<StaminaSystem>(); s.staminaImage = bar; s.staminaBarGroup = group; });
        var s = p.GetComponent<StaminaSystem>();
        p.mobileInput = p.gameObject.AddComponent<MobileInputHandler>();
        p.mobileInput.sprintHeld = true;
        Input.SetAxis("Vertical", 1f);
        // Two seconds of sprinting at 20 per second take 40 from 100, leaving 0.6; the bar must
        // match and its group stay fully visible while draining.
        Run(2f);
        Assert.InRange(s.StaminaNormalized, 0.55f, 0.7f);
        Assert.Equal(s.StaminaNormalized, bar.fillAmount);
        Assert.Equal(1f, group.alpha);
        p.mobileInput.sprintHeld = false;
        Run(1f);
        Assert.True(s.StaminaNormalized > 0.7f);
        // After RefillFull and one frame, the bar is full and the group hidden.
        s.RefillFull();
        Run(1f / 60f);
        Assert.Equal(1f, bar.fillAmount);
        Assert.Equal(0f, group.alpha);
    }

    [Fact]
    public void Lives_are_lost_in_danger_zones_and_the_last_one_resets_progress()
    {
        Floor();
        var save = Add<CheckpointSaveSystem>("Save");
        var hud = Add<CanvasGameHUDController>("Hud", h => h.totalCoins = 10);
        var respawn = Add<RespawnManager>("Respawn");
        var p = Player(Vector3.zero, go => go.AddComponent<PlayerHealth>());
        // A solid 1 m high DangerZone box across the path from z 9 to 11.
        var lava = Box("Lava", new Vector3(0, 0.5f, 10), new Vector3(4, 1, 2), trigger: false);
        lava.AddComponent<DangerZone>();
        Run(0.2f);
        hud.AddCoin(3);

        Input.SetAxis("Vertical", 1f);
        // Walking into the lava costs one life of three and puts the player back short of z 9.
        Run(3f);
        Input.SetAxis("Vertical", 0f);
        Assert.Equal(2, PlayerHealth.Instance.Lives);
        Assert.True(p.transform.position.z < 9f);
        Assert.Equal(0, hud.CollectedCoins);        // no checkpoint yet: a respawn resets everything

        hud.AddCoin(3);
        // Checkpoint 2 keeps 3 coins; the 2 added afterwards are dropped on the next lost life.
        save.SaveAtCheckpoint(2);
        hud.AddCoin(2);
        PlayerHealth.Instance.LoseLife();
        Assert.Equal(1, PlayerHealth.Instance.Lives);
        Assert.Equal(3, hud.CollectedCoins);
        hud.AddCoin(1);
        PlayerHealth.Instance.LoseLife();           // the last life: progress kept from checkpoint 2
        // Losing the last life restores lives to 3 and trims coins to the checkpoint's 3, dropping
        // the 1 added since.
        Assert.Equal(3, PlayerHealth.Instance.Lives);
        Assert.Equal(3, hud.CollectedCoins);
    }

    [Fact]
    public void Touch_stick_buttons_look_and_sprint_hold_drive_the_player()
    {
        Floor();
        var touch = Add<MobileInputHandler>("Touch");
        var proxy = Add<MobileInputProxy>("Stick", x => x.target = touch);
        var sprint = Add<SprintHoldButton>("Sprint");
        var p = Player(Vector3.zero);
        Run(0.3f);
        proxy.OnPointerDown(new PointerEventData(null) { position = new Vector2(100, 100) });
        // Dragging 150 px straight up from the press point gives a move axis of exactly (0, 1).
        proxy.OnDrag(new PointerEventData(null) { position = new Vector2(100, 250) });
        Assert.Equal(new Vector2(0, 1), touch.moveAxis);
        Run(1f);
        Assert.Equal(State.Walking, p.currentState);
        Assert.True(p.transform.position.z > 2.5f);

        sprint.OnPointerDown(null);
        Assert.True(touch.sprintHeld);
        // Sliding the finger off the sprint button releases the hold, as lifting it would.
        sprint.OnPointerExit(null);
        Assert.False(touch.sprintHeld);

        proxy.OnPointerUp(null);
        Assert.Equal(Vector2.zero, touch.moveAxis);
        Run(0.3f);
        // The player consumes jumpPressed in the next frame, clearing it as it jumps.
        touch.OnJumpPressed();
        Run(1f / 60f);
        Assert.False(touch.jumpPressed);
        Assert.True(p.velocity.y > 3f);

        touch.OnCrouchPressed();
        Assert.True(touch.crouchHeld);
        touch.OnCrouchPressed();
        touch.SetLookTouch(true);
        // A delta received during a look touch is kept as given, and ending the touch clears it.
        touch.ReceiveLookDelta(new Vector2(5, -2));
        Assert.Equal(new Vector2(5, -2), touch.lookDelta);
        touch.SetLookTouch(false);
        Assert.Equal(Vector2.zero, touch.lookDelta);
    }

    [Fact]
    public void Virtual_joystick_feeds_the_move_action_as_a_gamepad()
    {
        var canvas = new GameObject("Canvas", typeof(RectTransform));
        var playerGo = new GameObject("PlayerInput");
        // PlayerInput stays inactive until the Move action on the gamepad left stick is added, so
        // both components start with the action already present.
        playerGo.SetActive(false);
        var input = playerGo.AddComponent<PlayerInput>();
        input.actions.actions.Add(new InputAction("Move", binding: "<Gamepad>/leftStick"));
        var reader = playerGo.AddComponent<PlayerInputController>();
        playerGo.SetActive(true);

        var stickGo = new GameObject("Joystick", typeof(RectTransform));
        stickGo.transform.SetParent(canvas.transform, false);
        var rt = (RectTransform)stickGo.transform;
        rt.anchoredPosition = Vector2.zero; rt.sizeDelta = new Vector2(200, 200);    // centred at (960, 540)
        stickGo.SetActive(false);
        var stick = stickGo.AddComponent<VirtualJoystickPlayerInput>();
        stickGo.SetActive(true);
        stick.SetPlayerInput(input);

        // A drag 150 px right of the stick's centre reads as full right, and after one frame the
        // controller reports the same value through the gamepad binding.
        stick.OnDrag(new PointerEventData(null) { position = new Vector2(960 + 150, 540) });
        Assert.Equal(new Vector2(1, 0), stick.Value);
        Run(1f / 60f);
        Assert.Equal(new Vector2(1, 0), reader.MovementInputVector);

        stick.OnDrag(new PointerEventData(null) { position = new Vector2(962, 540) });   // inside the dead zone
        Run(1f / 60f);
        // Two pixels from centre falls inside the dead zone, so the reported move drops back to
        // zero.
        Assert.Equal(Vector2.zero, reader.MovementInputVector);
    }
}
