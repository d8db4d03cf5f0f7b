using System.Linq;
using KinematicCharacterController;
using TMPro;
using UnityEngine;
using Xunit;
using State = PlayerTraversalController.TraversalState;

public class WorldTests : Scene
{
    /// <summary>
    /// Builds an object that has only a renderer and a mesh whose bounds are the given size, with
    /// no collider or rigidbody. The car test shows CarRollback adding a BoxCollider and Rigidbody
    /// to such an object itself.
    /// </summary>
    static GameObject Visual(string name, Vector3 pos, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = pos;
        // The mesh has no vertices. Its bounds alone give the size.
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
        go.AddComponent<MeshRenderer>();
        return go;
    }

    [Fact]
    public void Jump_pad_launches_straight_up()
    {
        Floor();
        // The pad is a trigger 3 m ahead along +Z, so walking forward from the origin enters it.
        var pad = Box("Pad", new Vector3(0, 0.1f, 3), new Vector3(2, 0.2f, 2), trigger: true).AddComponent<JumpPad>();
        var p = Player(Vector3.zero);
        Input.SetAxis("Vertical", 1f);
        float peak = 0f;
        // 120 frames is two seconds. The peak upward velocity is kept because gravity lowers it
        // after the launch.
        for (int i = 0; i < 120; i++) { Run(1f / 60f); peak = Mathf.Max(peak, p.velocity.y); }
        Assert.InRange(peak, 13.5f, 14f);                      // 8 * sqrt(3)
        Assert.True(p.transform.position.z > 3f);
    }

    [Fact]
    public void Mushroom_squashes_and_returns_to_rest()
    {
        Floor();
        // The squashed visual and the trigger sit at the same place and size, and the bounce
        // script is told to squash the visual.
        var cap = Visual("Cap", new Vector3(0, 0.5f, 3), new Vector3(2, 1, 2));
        var trig = Box("Top", new Vector3(0, 0.5f, 3), new Vector3(2, 1, 2), trigger: true);
        var bounce = trig.AddComponent<MushroomJumperBounce>();
        bounce.squashTarget = cap.transform;
        var p = Player(new Vector3(0, 0, 0.5f));
        // The player settles onto the floor before walking.
        Run(0.4f);
        Input.SetAxis("Vertical", 1f);
        // Steps at most one second, stopping as soon as the cap is below 95% of its height.
        for (int i = 0; i < 60 && cap.transform.localScale.y >= 0.95f; i++) Run(1f / 60f);
        Input.SetAxis("Vertical", 0f);
        // The controller is disabled while the transform is set directly and enabled again
        // afterwards.
        p.GetComponent<CharacterController>().enabled = false;
        p.transform.position = new Vector3(0, 0, -5);          // off the mushroom, so it does not bounce again
        p.GetComponent<CharacterController>().enabled = true;
        Assert.True(cap.transform.localScale.y < 0.95f && cap.transform.localScale.x > 1f);
        Assert.True(cap.transform.position.y < 0.5f);          // the base stays planted
        // After half a second the scale and position must be back at exactly their rest values.
        Run(0.5f);
        Assert.Equal(Vector3.one, cap.transform.localScale);
        Assert.Equal(new Vector3(0, 0.5f, 3), cap.transform.position);
    }

    [Fact]
    public void Mushroom_king_launches_along_its_arc()
    {
        Floor();
        var king = Box("King", new Vector3(0, 0.5f, 3), new Vector3(2, 1, 2), trigger: true).AddComponent<MushroomKingLauncher>();
        var p = Player(Vector3.zero);
        Run(0.4f);
        Input.SetAxis("Vertical", 1f);
        // Stops stepping once the upward speed passes 10, which marks the launch.
        for (int i = 0; i < 60 && p.velocity.y < 10f; i++) Run(1f / 60f);
        Input.SetAxis("Vertical", 0f);
        // sqrt(6000) is about 77.46, so the exact launch speed falls inside this range.
        Assert.InRange(p.velocity.y, 75f, 78f);                // sqrt(2 * 30 * 100)
        Run(0.3f);
        Assert.True(p.transform.position.y > 5f);
    }

    [Fact]
    public void Bounding_box_launch_flies_the_player_with_its_scripts_off()
    {
        Floor();
        // The trigger already covers the player standing at the origin, so the launch starts
        // without any input.
        var launcher = Box("Launch", new Vector3(0, 1, 0), new Vector3(3, 2, 3), trigger: true).AddComponent<BoundingBoxLauncher>();
        launcher.delay = 0.2f; launcher.peakHeight = 5f;
        var p = Player(Vector3.zero);
        // At 0.4 s the 0.2 s delay has passed and the controller script is switched off for the
        // flight.
        Run(0.4f);
        Assert.False(p.enabled);
        Run(0.3f);
        Assert.True(p.transform.position.y > 2f);
        // After the flight the script is on again, and the player has landed more than 4 m back
        // along -Z, on the floor top at y 0.
        Run(2f);
        Assert.True(p.enabled);
        Assert.True(p.transform.position.z < -4f);
        Assert.InRange(p.transform.position.y, -0.05f, 0.2f);

        // a rigidbody is launched by velocity
        new Fresh();
        Floor();
        launcher = Box("Launch", new Vector3(0, 1, 0), new Vector3(3, 2, 3), trigger: true).AddComponent<BoundingBoxLauncher>();
        launcher.delay = 0f; launcher.peakHeight = 5f;
        // The crate is tagged Player so the launcher acts on it, and its Rigidbody makes it the
        // velocity case.
        var crate = Box("Crate", new Vector3(0, 0.5f, 0), Vector3.one);
        crate.tag = "Player";
        var rb = crate.AddComponent<Rigidbody>();
        Run(0.2f);
        Assert.True(rb.linearVelocity.z < -1f && crate.transform.position.y > 1f);
        float peak = 0f;
        // 90 frames is 1.5 s, enough for the crate to pass its highest point.
        for (int i = 0; i < 90; i++) { Run(1f / 60f); peak = Mathf.Max(peak, crate.transform.position.y); }
        Assert.InRange(peak, 5f, 6f);                          // 5 above its start, under flight gravity

        // a body with neither falls from the default peak height onto the floor, not through it
        new Fresh();
        Floor();
        var pad = Box("Launch", new Vector3(0, 1, 0), new Vector3(3, 2, 3), trigger: true);
        // The pad itself has a kinematic Rigidbody. peakHeight is left at its default, and 89
        // degrees is a near-vertical launch.
        pad.AddComponent<Rigidbody>().isKinematic = true;
        launcher = pad.AddComponent<BoundingBoxLauncher>();
        launcher.delay = 0f; launcher.launchAngle = 89f;
        // The body has only a BoxCollider, with no Rigidbody and no controller.
        var body = Box("Body", Vector3.zero, new Vector3(0.8f, 1.8f, 0.8f));
        body.tag = "Player";
        // Raising the collider centre by half its 1.8 m height puts the bottom at the pivot, so
        // resting on the floor means y = 0.
        body.GetComponent<BoxCollider>().center = new Vector3(0, 0.9f, 0);
        // Seven seconds covers the whole fall, and y must end at 0 to two decimal places.
        Run(7f);
        Assert.Equal(0f, body.transform.position.y, 2);
    }
    /// <summary>
    /// A Scene subclass with no members of its own: constructing it only resets the engine.
    /// </summary>
    class Fresh : Scene { }

    [Fact]
    public void Boulder_waits_rolls_when_crossed_knocks_back_and_resets()
    {
        var slope = Box("Slope", new Vector3(0, -0.5f, 15), new Vector3(10, 1, 40));
        // With -20 degrees about X the slope climbs toward +Z, so the boulder at z 12 sits high
        // and rolls toward -Z.
        slope.transform.rotation = Quaternion.Euler(-20f, 0, 0);        // falls toward -Z
        var boulderGo = Visual("Boulder", new Vector3(0, 0.6f, 12), Vector3.one * 2);
        boulderGo.SetActive(false);                            // set up as its prefab is, before Awake
        var boulder = boulderGo.AddComponent<BoulderRoller>();
        boulder.sphereRadius = 1f; boulder.restResetDelay = 0.5f; boulder.maxRollTime = 6f;
        boulderGo.SetActive(true);
        // This lower floor catches whatever leaves the slope.
        Floor(-12f);
        // The relay trigger lies 2 m ahead of the player's start, so walking forward crosses it.
        var relay = Box("Relay", new Vector3(0, -4f, 2), new Vector3(4, 2, 0.5f), trigger: true).AddComponent<BoulderTriggerRelay>();
        // Before anyone crosses the relay, the boulder is parked: kinematic and not rolling.
        Run(0.5f);
        Assert.False(boulder.IsRolling);
        Assert.True(boulderGo.GetComponent<Rigidbody>().isKinematic);

        // The player starts on the slope behind the relay, below the boulder.
        var p = Player(new Vector3(0, -4.8f, 0));
        Run(0.5f);
        Input.SetAxis("Vertical", 1f);
        // Walks for at most two seconds, stopping once the relay has set the boulder rolling.
        for (int i = 0; i < 120 && !boulder.IsRolling; i++) Run(1f / 60f);
        Assert.True(boulder.IsRolling);
        Input.SetAxis("Vertical", 0f);
        float z0 = boulderGo.transform.position.z;
        Run(1f);
        // A rolling boulder must move more than a metre down the slope in one second.
        Assert.True(boulderGo.transform.position.z < z0 - 1f);

        bool knocked = false;
        // Waits up to five seconds for the hit, detected as a player velocity below -10 along Z.
        for (int i = 0; i < 300 && !knocked; i++) { Run(1f / 60f); knocked = p.velocity.z < -10f; }
        Assert.True(knocked);
        float z = p.transform.position.z;
        Run(0.3f);
        Assert.True(p.transform.position.z < z - 3f);          // shoved back by metres
        // restResetDelay and maxRollTime bound the wait. Until steps frames in real time until the
        // boulder stops.
        Assert.True(Until(() => !boulder.IsRolling, 5f));
        // The reset puts the boulder back exactly at its start.
        Assert.Equal(new Vector3(0, 0.6f, 12), boulderGo.transform.position);
    }

    [Fact]
    public void Danger_zone_costs_a_life_or_respawns()
    {
        Floor();
        // The box is made solid, but the assertion below requires DangerZone to turn its collider
        // into a trigger.
        var zone = Box("Spikes", new Vector3(0, 0.5f, 3), new Vector3(4, 1, 1));
        zone.AddComponent<DangerZone>();
        Assert.True(zone.GetComponent<Collider>().isTrigger);
        var respawn = Add<RespawnManager>("Respawn");
        var p = Player(Vector3.zero);
        Run(0.1f);
        Input.SetAxis("Vertical", 1f);
        // One second of walking from z 0 reaches the zone, which spans z 2.5 to 3.5.
        Run(1f);
        Assert.True(p.transform.position.z < 2f);              // sent back without lives to lose
    }

    [Fact]
    public void Victory_zone_freezes_the_player_stops_timers_and_scores()
    {
        Floor();
        // Both HUD kinds are present: the UI Toolkit one built by UiHud and the canvas one.
        // VictoryZone has to stop the timers of both.
        var doc = UiHud(out var hud);
        var canvasHud = Add<CanvasGameHUDController>("Canvas", h => h.levelDuration = 100f);
        Box("Finish", new Vector3(0, 1, 3), new Vector3(4, 2, 1), trigger: true).AddComponent<VictoryZone>();
        var p = Player(Vector3.zero);
        Run(0.2f);
        Input.SetAxis("Vertical", 1f);
        Run(1f);
        Assert.False(p.enabled);
        Assert.False(p.GetComponent<CharacterController>().enabled);
        // The remaining times are sampled once after the finish and again one second later. Equal
        // values mean both timers are stopped.
        float left = hud.GetRemainingTime(), canvasLeft = canvasHud.GetRemainingTime();
        Run(1f);
        Assert.Equal(left, hud.GetRemainingTime());
        Assert.Equal(canvasLeft, canvasHud.GetRemainingTime());
        Assert.Equal("RANK: CLIMBER", hud.GetComponent<UnityEngine.UIElements.UIDocument>().rootVisualElement.Q<UnityEngine.UIElements.Label>("RankLabel").text);
    }

    /// <summary>
    /// Shared with other test classes. It loads GameHUD.uxml from the Views folder next to the test
    /// binaries. The object stays inactive until both the document and the controller are attached.
    /// </summary>
    internal static UnityEngine.UIElements.UIDocument UiHud(out GameHUDController hud)
    {
        var go = new GameObject("UIHud");
        go.SetActive(false);
        var doc = go.AddComponent<UnityEngine.UIElements.UIDocument>();
        doc.visualTreeAsset = new UnityEngine.UIElements.VisualTreeAsset(System.IO.Path.Combine(System.AppContext.BaseDirectory, "Views", "GameHUD.uxml"));
        hud = go.AddComponent<GameHUDController>();
        go.SetActive(true);
        return doc;
    }

    [Fact]
    public void Cars_turn_physical_when_seen_and_keep_under_their_speed_cap()
    {
        var slope = Box("Road", new Vector3(0, -0.5f, 0), new Vector3(10, 1, 200));
        slope.transform.rotation = Quaternion.Euler(-20f, 0, 0);
        var cam = new GameObject("Camera") { tag = "MainCamera" };
        cam.AddComponent<Camera>();
        cam.transform.position = new Vector3(0, 5, -60);
        // Placed at z -60 and yawed 180 degrees, the camera looks toward -Z, away from the car at
        // z 10.
        cam.transform.rotation = Quaternion.Euler(0, 180, 0);  // looking away
        var car = Visual("Car", new Vector3(0, 5.5f, 10), new Vector3(2, 1.5f, 4));
        var roll = car.AddComponent<CarRollback>();
        roll.maxSlideSpeed = 2f;
        // The Rigidbody comes from CarRollback, because Visual adds none.
        var rb = car.GetComponent<Rigidbody>();
        Assert.NotNull(car.GetComponent<BoxCollider>());
        // While unseen, the car stays kinematic and does not move from where it was placed.
        Run(1f);
        Assert.True(rb.isKinematic);
        Assert.Equal(new Vector3(0, 5.5f, 10), car.transform.position);

        // Identity rotation faces +Z, which puts the car in view.
        cam.transform.rotation = Quaternion.identity;          // now it is in view
        Run(0.5f);
        Assert.False(rb.isKinematic);
        Run(3f);
        // Once physical, the car slides back down the road, moving more than a metre in three
        // seconds.
        Assert.True(car.transform.position.z < 9f);
        Assert.True(rb.linearVelocity.magnitude <= 2f + 9.81f * Time.fixedDeltaTime);   // capped before the step adds gravity
    }

    [Fact]
    public void Lift_rises_with_the_player_aboard_and_returns()
    {
        Floor();
        var lc = Lift(6f, l => { l.activationDelay = 0.5f; l.returnDelay = 1f; l.riseDuration = 2f; l.returnDuration = 1f; });
        var lift = lc.gameObject;
        // The deck top is at y 0.5, so a player at 0.6 stands on it.
        var p = Player(new Vector3(0, 0.6f, 0));
        // Boarding counts only after activationDelay: not aboard at 0.3 s, aboard by 0.8 s.
        Run(0.3f);
        Assert.False(lc.IsPlayerAboard);
        Run(0.5f);
        Assert.True(lc.IsPlayerAboard);
        Assert.True(p.IsRidingMover);
        // With a 2 s rise, 2.2 s ends at the top. The deck centre is at 6 and its top at 6.25,
        // which is where the player's feet should be.
        Run(2.2f);
        Assert.InRange(lift.transform.position.y, 5.99f, 6.01f);
        Assert.InRange(p.transform.position.y, 6.2f, 6.35f);
        // Once the lift has arrived, the player no longer counts as aboard.
        Assert.False(lc.IsPlayerAboard);

        // With the player moved away, returnDelay 1 s plus returnDuration 1 s fits within 2.5 s,
        // bringing the deck back to its start at y 0.25.
        p.GetComponent<CharacterController>().enabled = false;
        p.transform.position = new Vector3(10, 0, 0);
        p.GetComponent<CharacterController>().enabled = true;
        Run(2.5f);
        Assert.InRange(lift.transform.position.y, 0.24f, 0.26f);
    }

    [Fact]
    public void Sliding_door_lift_opens_rises_when_inside_and_deck_follows_its_rig()
    {
        Floor();
        var car = new GameObject("Car");
        // The car is kept inactive until its children and the lift settings are in place.
        car.SetActive(false);
        var floorVis = Visual("CabinFloor", Vector3.zero, new Vector3(4, 0.2f, 4));
        floorVis.transform.SetParent(car.transform, false);
        floorVis.AddComponent<BoxCollider>().size = new Vector3(4, 0.2f, 4);
        Visual("BackWall", new Vector3(0, 1.5f, -2), new Vector3(4, 3, 0.1f)).transform.SetParent(car.transform, false);
        var door = Visual("Door", new Vector3(0, 1, 2), new Vector3(2, 2, 0.1f));
        door.transform.SetParent(car.transform, false);
        var lift = car.AddComponent<SlidingDoorLift>();
        lift.doorPanels = new[] { door.transform }; lift.ascendHeight = 5f; lift.ascendSpeed = 5f; lift.descendSpeed = 10f;
        car.SetActive(true);
        var p = Player(new Vector3(0, 0, -5f));
        Run(1.2f);
        // The door has slid open by 2.4 m along its local X.
        Assert.Equal(new Vector3(2.4f, 1, 2), door.transform.localPosition);
        p.GetComponent<CharacterController>().enabled = false;
        // The player is moved onto the cabin floor, whose top is at y 0.1.
        p.transform.position = new Vector3(0, 0.15f, 0);
        p.GetComponent<CharacterController>().enabled = true;
        Run(0.4f);
        Assert.False(lift.IsPlayerAboard);                     // waits ascendDelay before it rises
        Run(0.3f);
        Assert.True(lift.IsPlayerAboard);
        // Climbing 5 m at 5 m/s takes one second, so after 1.2 s the car is at 5.
        Run(1.2f);
        Assert.InRange(car.transform.position.y, 5f, 5.01f);
        Assert.True(p.transform.position.y > 5f);

        var rig = new GameObject("Rig");
        var deck = Box("Deck", new Vector3(2, 0, 0), new Vector3(2, 0.2f, 2));
        deck.SetActive(false);
        deck.AddComponent<KccRidePlatform>().followRig = rig.transform;
        deck.SetActive(true);
        // This first step runs while the rig is still at the origin with no rotation, with the
        // deck 2 m along +X.
        Run(0.1f);
        rig.transform.position = new Vector3(0, 3, 0);
        rig.transform.rotation = Quaternion.Euler(0, 90, 0);
        Run(0.1f);
        // The deck keeps its offset in the rig's frame: (2,0,0) yawed 90 degrees becomes (0,0,-2),
        // and adding the rig's (0,3,0) gives (0,3,-2).
        Assert.Equal(new Vector3(0, 3, -2), deck.transform.position);
        Assert.Equal(90f, deck.transform.eulerAngles.y, 2);
    }

    [Fact]
    public void Ride_camera_takes_over_while_aboard()
    {
        Floor();
        Unity.Cinemachine.CinemachineCamera cam = null;
        // The anchor and camera are built inside the callback, while the lift is still inactive,
        // before RideCamera is added.
        Lift(10f, l => l.activationDelay = 0.2f, lift =>
        {
            var anchor = new GameObject("RideCamAnchor");
            anchor.transform.SetParent(lift.transform, false);
            cam = new GameObject("RideCam").AddComponent<Unity.Cinemachine.CinemachineCamera>();
            cam.transform.SetParent(anchor.transform, false);
            lift.AddComponent<RideCamera>();
        });
        Assert.Equal(0, cam.Priority);
        Player(new Vector3(0, 0.6f, 0));
        // Past the 0.2 s activation delay, the ride camera has priority 200 and sits at a set
        // local offset.
        Run(0.6f);
        Assert.Equal(200, cam.Priority);
        Assert.Equal(new Vector3(0, 5, -12), cam.transform.localPosition);
        Run(3f);
        Assert.Equal(0, cam.Priority);                         // arrived: no longer riding
    }

    [Fact]
    public void Platform_moves_within_its_height_and_objects_spin()
    {
        // The platform runs with its default settings. Five seconds of frames record its lowest
        // and highest y.
        var plat = new GameObject("Platform").AddComponent<PlatformUpDown>();
        float lo = 9f, hi = -9f;
        for (int i = 0; i < 300; i++) { Run(1f / 60f); lo = Mathf.Min(lo, plat.transform.position.y); hi = Mathf.Max(hi, plat.transform.position.y); }
        Assert.True(lo >= 0f && hi <= 3f && hi - lo > 1f);

        var spinner = new GameObject("Spinner").AddComponent<rotate>();
        // Ten frames turn the object by 0.9 degrees, which is 5.4 degrees per second.
        Run(10f / 60f);
        Assert.Equal(0.9f, spinner.transform.localEulerAngles.y, 3);
    }

    /// <summary>
    /// Beacons are parented first and then placed in world space, and their names carry the given
    /// number.
    /// </summary>
    static NavBeacon Beacon(Transform parent, int n, Vector3 pos)
    {
        var go = new GameObject($"Beacon ({n})");
        go.transform.SetParent(parent, false);
        go.transform.position = pos;
        return go.AddComponent<NavBeacon>();
    }

    [Fact]
    public void Beacon_chain_activates_advances_completes_and_retargets_after_a_fall()
    {
        Floor();
        var nav = new GameObject("Nav");
        nav.SetActive(false);
        // Neither the creation order nor the number in the name matches the chain asserted below.
        // That chain is ordered by distance from the player's start, nearest first.
        var b1 = Beacon(nav.transform, 1, new Vector3(0, 0, 40));
        var b3 = Beacon(nav.transform, 3, new Vector3(0, 0, 10));
        var b2 = Beacon(nav.transform, 2, new Vector3(0, 0, 25));
        var navigator = nav.AddComponent<BeaconNavigator>();
        int done = 0;
        // The event is created and subscribed before the navigator is enabled.
        navigator.onChainCompleted = new UnityEngine.Events.UnityEvent();
        navigator.onChainCompleted.AddListener(() => done++);
        nav.SetActive(true);
        var p = Player(Vector3.zero);
        Run(1f);
        Assert.Equal(new[] { b3, b2, b1 }, navigator.chain);
        Assert.True(b3.IsActive && !b2.IsActive);
        // The active beacon is lit above intensity 2 and its particles are playing.
        Assert.True(b3.GetComponentsInChildren<Light>()[0].intensity > 2f);
        Assert.True(b3.GetComponentInChildren<ParticleSystem>().isPlaying);

        Input.SetAxis("Vertical", 1f);
        Input.SetKey(KeyCode.LeftShift, true);
        Run(1.5f);
        // Reaching b3 at z 10 moves the index to the next beacon, but b2 only becomes active half
        // a second later.
        Assert.Equal(1, navigator.ActiveIndex);
        Assert.False(b3.IsActive);
        Run(0.5f);
        Assert.True(b2.IsActive);
        Run(5f);
        Assert.True(navigator.Completed);
        // Completion fires the event exactly once.
        Assert.Equal(1, done);
        // Beacons that have been passed have their lights switched off.
        Assert.False(b3.GetComponentsInChildren<Light>()[0].enabled);

        // a long fall retargets the nearest beacon
        Input.SetAxis("Vertical", 0f);
        // Forward input is released before the reset so the new player does not walk.
        var fresh = new Fresh();
        Floor();
        nav = new GameObject("Nav");
        b1 = Beacon(nav.transform, 1, new Vector3(0, 0, 40));
        b3 = Beacon(nav.transform, 3, new Vector3(0, 0, 10));
        navigator = nav.AddComponent<BeaconNavigator>();
        // The player drops from 30 m at z 30. b1 at z 40 is nearer than b3 at z 10, and the
        // assertion below expects b1 to be retargeted.
        p = Player(new Vector3(0, 30, 30));
        Run(0.5f);
        // Until waits in real time until the long fall ends on the floor.
        Assert.True(Until(() => p.IsGrounded && p.transform.position.y < 0.5f, 10f));
        Run(0.5f);
        Assert.Equal(1, navigator.ActiveIndex);
        Assert.True(b1.IsActive && !b3.IsActive);
    }

    [Fact]
    public void Npc_bubble_shows_near_and_hides_far()
    {
        var npc = new GameObject("Npc").AddComponent<NpcSpeechBubble>();
        // The bubble creates its own CanvasGroup and text child. The player is just an object
        // tagged Player.
        var group = npc.GetComponentInChildren<CanvasGroup>();
        var player = new GameObject("Player") { tag = "Player" };
        player.transform.position = new Vector3(0, 0, 20);
        // Distance alone decides visibility: hidden at 20 m, shown at 5 m, hidden again at 12 m.
        Run(0.5f);
        Assert.Equal(0f, group.alpha);
        player.transform.position = new Vector3(0, 0, 5);
        Run(0.5f);
        Assert.Equal(1f, group.alpha);
        Assert.Equal("You can do it!", npc.GetComponentInChildren<TextMeshProUGUI>().text);
        player.transform.position = new Vector3(0, 0, 12);
        Run(0.5f);
        Assert.Equal(0f, group.alpha);
    }

    [Fact]
    public void Cloud_hole_follows_the_player_sun_colours_by_angle_and_image_effect_blits()
    {
        var player = new GameObject("Player") { tag = "Player" };
        player.transform.position = new Vector3(1, 2, 3);
        var clouds = new GameObject("Clouds").AddComponent<VolumetricCloudController>();
        Run(1f / 60f);
        // xyz hold the player position. Disabling the controller sets the global vector back to
        // zero.
        Assert.Equal(new Vector4(1, 2, 3, 14), Shader.GetGlobalVector("_CloudPlayerPos"));
        clouds.enabled = false;
        Assert.Equal(Vector4.zero, Shader.GetGlobalVector("_CloudPlayerPos"));

        var sunGo = new GameObject("Sun");
        var light = sunGo.AddComponent<Light>();
        var sun = sunGo.AddComponent<FastSky_Sun_Color>();
        // A pitch of 90 degrees points the light straight down, which the test treats as noon.
        sunGo.transform.rotation = Quaternion.Euler(90, 0, 0);   // straight down: noon
        Run(1f / 60f);
        Assert.Equal(5f, light.intensity, 3);
        Assert.Equal(1f, RenderSettings.ambientIntensity, 3);
        sunGo.transform.rotation = Quaternion.Euler(-90, 0, 0);  // straight up from below: night
        Run(1f / 60f);
        Assert.Equal(0.1f, light.intensity, 3);

        var fx = new GameObject("Cam").AddComponent<O_CustomImageEffect>();
        // Calls OnRenderImage directly. There is no assertion, so the test passes if the call does
        // not throw.
        Host.Send(fx, "OnRenderImage", new RenderTexture(), new RenderTexture());
    }

    [Fact]
    public void Outline_meshes_are_built_with_averaged_normals()
    {
        var src = new GameObject("Box");
        src.transform.localScale = new Vector3(2, 2, 2);
        // Vertices 0 and 1 share a position but have different normals, while vertex 2 stands
        // alone.
        var mesh = new Mesh
        {
            vertices = new[] { new Vector3(0, 0, 0), new Vector3(0, 0, 0), new Vector3(1, 0, 0) },
            normals = new[] { Vector3.up, Vector3.right, Vector3.up },
            triangles = new[] { 0, 1, 2 }
        };
        src.AddComponent<MeshFilter>().sharedMesh = mesh;
        var demo = Add<Demonstration_MeshProcessing>("Demo", d => { d.g = new[] { src }; d.mat = new Material((Shader)null); });
        Run(1f / 60f);
        // The outline object is named after its source with " processed outline" appended.
        var outline = GameObject.Find("Box processed outline");
        var normals = outline.GetComponent<MeshFilter>().sharedMesh.normals;
        // The two coincident vertices get the average of up and right, which is (1,1,0)
        // normalized, and the lone vertex keeps up.
        Assert.Equal(new Vector3(1, 1, 0).normalized, normals[0]);
        Assert.Equal(normals[0], normals[1]);
        Assert.Equal(Vector3.up, normals[2]);
        Assert.Equal(Vector3.up, mesh.normals[0]);              // the source mesh is untouched
        Assert.Equal(0.025f, outline.GetComponent<MeshRenderer>().material.GetFloat("_Width"), 4);
    }

    [Fact]
    public void Solo_level_ends_when_the_hud_runs_out_of_time()
    {
        Floor();
        var solo = Add<SoloGameManager>("Solo");
        // A one-second level timer, with a text field for the HUD to write into.
        var hud = Add<CanvasGameHUDController>("Hud", h => { h.levelDuration = 1f; h.timerText = new GameObject("T").AddComponent<TextMeshProUGUI>(); });
        var p = Player(Vector3.zero);
        // At 0.5 s the level is still running. By 1.1 s time has run out, the player is frozen and
        // the timer reads 00:00.
        Run(0.5f);
        Assert.True(p.enabled);
        Run(0.6f);
        Assert.True(solo.LevelFinished);
        Assert.False(p.enabled);
        Assert.Equal("00:00", hud.timerText.text);
    }
}
