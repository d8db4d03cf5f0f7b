/*
 * Xunit tests for the third-person camera, the local-player camera binder, two canvas HUDs, the UI
 * Toolkit HUD and the safe-area fitter, each built in the Scene harness and advanced in simulated
 * time with Run. Camera tests assemble a Cinemachine camera whose two look-axis controllers share
 * one InputAction, feed it mouse, gamepad and enhanced-touch input, and read back orbit radius,
 * axis values and gains. HUD tests call the counters directly, send UI Toolkit pointer events
 * through the root's SendPointer, and check label text, style lengths, fill amounts and
 * MobileInputHandler flags.
 */
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.UI;
using UnityEngine.UIElements;
using TMPro;
using Xunit;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;
using TouchPhase = UnityEngine.InputSystem.TouchPhase;
using Image = UnityEngine.UI.Image;

public class CameraHudTests : Scene
{
    /// <summary>
    /// Builds the camera on an inactive object, so every component is in place and setup has
    /// written its private fields before activation. Both axis controllers read the same Look
    /// action with gains 1 and 2, which are the values the first test expects back after mouse
    /// input.
    /// </summary>
    static ThirdPersonCameraController Camera3rd(out CinemachineOrbitalFollow orbit, out CinemachineInputAxisController axes, System.Action<ThirdPersonCameraController> setup = null)
    {
        var go = new GameObject("PlayerCam");
        go.SetActive(false);
        go.AddComponent<CinemachineCamera>();
        orbit = go.AddComponent<CinemachineOrbitalFollow>();
        axes = go.AddComponent<CinemachineInputAxisController>();
        var look = new InputActionReference { action = new InputAction("Look", binding: "<Gamepad>/rightStick").AddBinding("<Mouse>/delta") };
        axes.Controllers.Add(new CinemachineInputAxisController.Controller { Name = "Look Orbit X", Input = new CinemachineInputAxisController.Reader { InputAction = look, Gain = 1f } });
        axes.Controllers.Add(new CinemachineInputAxisController.Controller { Name = "Look Orbit Y", Input = new CinemachineInputAxisController.Reader { InputAction = look, Gain = 2f } });
        var cam = go.AddComponent<ThirdPersonCameraController>();
        setup?.Invoke(cam);
        go.SetActive(true);
        return cam;
    }

    /// <summary>
    /// Only finds a private instance field declared on the object's own runtime type. A misspelt
    /// name, or a field declared on a base class, makes GetField return null and the call throw.
    /// </summary>
    static void SetField(object o, string name, object v) => o.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(o, v);

    [Fact]
    public void Camera_zooms_orbits_by_touch_scales_look_by_device_and_locks_the_cursor()
    {
        var mouse = InputSystem.AddDevice<Mouse>();
        var pad = InputSystem.AddDevice<Gamepad>();
        var cam = Camera3rd(out var orbit, out var axes, c => { SetField(c, "gamepadLookSensitivity", 2f); SetField(c, "invertGamepadY", true); SetField(c, "enableLookUpPullIn", false); });
        Run(1f / 60f);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        mouse.Set("scroll", new Vector2(0, 2));                 // one wheel step up: 2 * 2 closer
        Run(1f / 60f);
        mouse.Set("scroll", Vector2.zero);
        Run(2f);
        Assert.Equal(6f, orbit.Radius, 2);

        pad.Set("dpad/y", 1f);                                   // held: 8 per second, down to 3
        Run(1f);
        pad.Set("dpad/y", 0f);
        Run(1f);
        // Holding for a full second at 8 per second would take 6 to −2, so 3 is the lower limit
        // where the zoom stops.
        Assert.Equal(3f, orbit.Radius, 2);

        // pinch: two fingers closing by 100 px zoom out by 2
        Touch.SetActiveTouches(new Touch(0, TouchPhase.Began, new Vector2(800, 500), Vector2.zero), new Touch(1, TouchPhase.Began, new Vector2(1000, 500), Vector2.zero));
        Run(1f / 60f);
        Touch.SetActiveTouches(new Touch(0, TouchPhase.Moved, new Vector2(850, 500), new Vector2(50, 0)), new Touch(1, TouchPhase.Moved, new Vector2(950, 500), new Vector2(-50, 0)));
        Run(1f / 60f);
        Touch.SetActiveTouches(new Touch(0, TouchPhase.Ended, new Vector2(850, 500), Vector2.zero), new Touch(1, TouchPhase.Ended, new Vector2(1050, 500), Vector2.zero));
        Run(2f);
        // The fingers start 200 px apart and end 100 px apart, closing by 100 px, so the radius
        // goes from 3 to 3 + 2 = 5.
        Assert.Equal(5f, orbit.Radius, 2);

        // one finger orbits
        float h = orbit.HorizontalAxis.Value, v = orbit.VerticalAxis.Value;
        Touch.SetActiveTouches(new Touch(2, TouchPhase.Began, new Vector2(900, 500), Vector2.zero));
        Run(1f / 60f);
        Touch.SetActiveTouches(new Touch(2, TouchPhase.Moved, new Vector2(910, 510), new Vector2(10, 10)));
        Run(1f / 60f);
        Touch.SetActiveTouches();
        // A 10 by 10 px drag moves the horizontal axis by +2 and the vertical by −1.5, which is
        // 0.2 and −0.15 per pixel.
        Assert.Equal(h + 2f, orbit.HorizontalAxis.Value, 3);
        Assert.Equal(v - 1.5f, orbit.VerticalAxis.Value, 3);

        pad.Set("rightStick", new Vector2(0.5f, 0));             // the gamepad drives look
        Run(1f / 60f);
        // With gamepadLookSensitivity 2, the X gain becomes 1 × 2 and the Y gain 2 × 2, negated by
        // invertGamepadY to −4. Mouse input then restores the base gains of 1 and 2.
        Assert.Equal(2f, axes.Controllers[0].Input.Gain);
        Assert.Equal(-4f, axes.Controllers[1].Input.Gain);
        pad.Set("rightStick", Vector2.zero);
        mouse.Set("delta", new Vector2(3, 1));
        Run(1f / 60f);
        Assert.Equal(1f, axes.Controllers[0].Input.Gain);
        Assert.Equal(2f, axes.Controllers[1].Input.Gain);
    }

    [Fact]
    public void Camera_pulls_in_when_looking_up_over_ground_and_rides_without_damping()
    {
        Floor();
        Lift(10f);
        var cam = Camera3rd(out var orbit, out _);
        var p = Player(new Vector3(0, 0.6f, 0));
        Run(0.1f);
        Assert.Same(p.playerCamLookTransform, cam.GetComponent<CinemachineCamera>().Follow);
        cam.transform.position = new Vector3(0, 1, -10);
        orbit.VerticalAxis.Value = -10f;                        // looking up: 1 / sin(30 deg) = 2
        Run(1.2f);
        Assert.Equal(2f, orbit.Radius, 2);
        orbit.VerticalAxis.Value = 30f;
        Run(2f);
        Assert.Equal(10f, orbit.Radius, 2);

        // While the player rides a mover, the orbit's position damping is expected to be zero.
        // Once the player has been moved off, it is expected to be one.
        Assert.True(p.IsRidingMover);
        Run(0.2f);
        Assert.Equal(Vector3.zero, orbit.TrackerSettings.PositionDamping);
        // The CharacterController is disabled around the move, the usual Unity way to teleport a
        // character so the controller does not override the new position.
        p.GetComponent<CharacterController>().enabled = false;
        p.transform.position = new Vector3(20, 0, 0);
        p.GetComponent<CharacterController>().enabled = true;
        Run(0.5f);
        Assert.Equal(Vector3.one, orbit.TrackerSettings.PositionDamping);
    }

    [Fact]
    public void Camera_binder_follows_the_local_player()
    {
        Floor();
        var binder = Add<LocalPlayerCameraBinder>("Vcam");
        var cine = binder.GetComponent<CinemachineCamera>();
        var p = Player(Vector3.zero);
        Run(0.1f);
        Assert.Same(p.playerCamLookTransform, cine.Follow);
        Assert.Same(p.playerCamLookTransform, cine.LookAt);
        // Clearing Follow checks that the binder sets it again within one frame, not only once at
        // start.
        cine.Follow = null;
        Run(1f / 60f);
        Assert.Same(p.playerCamLookTransform, cine.Follow);
        Object.Destroy(p.gameObject);
        Run(2f / 60f);
        // The test uses == rather than Assert.Null because Unity's Object overloads ==. A
        // destroyed object compares equal to null even though the C# reference is still set.
        Assert.True(cine.Follow == null);                      // let go of the destroyed player
    }

    [Fact]
    public void Toolkit_hud_counts_down_shows_counters_fits_the_safe_area_and_routes_touches()
    {
        var doc = WorldTests.UiHud(out var hud);
        var touch = Add<MobileInputHandler>("Touch");
        var stamina = new GameObject("Stamina").AddComponent<StaminaSystem>();
        hud.staminaSystem = stamina;
        Screen.safeArea = new Rect(100, 50, 1720, 1000);
        Run(1.05f);
        var root = doc.rootVisualElement;
        Assert.Equal("04:58", root.Q<Label>("TimerLabel").text);
        hud.AddCoin(2); hud.AddGem(); hud.AddCurrency(-1500); hud.AddRankPoints(600);
        Assert.Equal("2/50", root.Q<Label>("CoinsCollect").text);
        Assert.Equal("1/3", root.Q<Label>("GemsCollect").text);
        // The currency label is expected to read 0 after adding −1500, not a negative amount.
        Assert.Equal("0", root.Q<Label>("CoinsLabel").text);
        Assert.Equal("RANK: RUNNER", root.Q<Label>("RankLabel").text);
        Assert.Equal("600/1,500 XP", root.Q<Label>("XPLabel").text);
        Assert.Equal(100f, root.Q("StaminaFill").style.width.value.value);
        var safe = root.Q("SafeArea");
        // The safe rectangle starts 100 px from the left, so the expected left of 118 adds 18 px
        // to that inset.
        Assert.Equal(118f, safe.style.left.value.value);
        Assert.Equal(80f - 50f + 14f + 0f, safe.style.top.value.value);

        // Sets the position and pointer id, then lets the root route the event. It goes to the
        // capturing element, or else to the deepest pickable element under the point.
        void Pointer(PointerEventBase e, float x, float y, int id) { e.position = new Vector3(x, y); e.pointerId = id; root.SendPointer(e); }
        Rect Bound(string n) => root.Q(n).worldBound;
        var jump = Bound("BtnJump").center;
        Pointer(new PointerDownEvent(), jump.x, jump.y, 1);
        Pointer(new PointerUpEvent(), jump.x, jump.y, 1);
        Assert.True(touch.jumpPressed);

        var sprint = Bound("BtnSprint").center;
        Pointer(new PointerDownEvent(), sprint.x - 30, sprint.y, 2);   // pressed on the HUD root, over the button
        Assert.True(touch.sprintHeld);

        Pointer(new PointerDownEvent(), 400, 600, 3);             // left half: a floating stick
        Pointer(new PointerMoveEvent(), 400, 490, 3);
        // A 110 px upward drag gives the full (0, 1). Panel y grows downward, so a smaller y means
        // forward, and this distance saturates the stick and also sets runHeld.
        Assert.Equal(new Vector2(0, 1), touch.moveAxis);
        Assert.True(touch.runHeld);
        Pointer(new PointerUpEvent(), 400, 490, 3);
        Assert.Equal(Vector2.zero, touch.moveAxis);

        Pointer(new PointerDownEvent(), 1200, 500, 4);            // right half: look
        Assert.True(touch.lookTouchActive);
        Pointer(new PointerMoveEvent(), 1210, 495, 4);
        // A move of (+10, −5) in panel pixels is expected to give (10, 5), so the look delta flips
        // the panel's downward y.
        Assert.Equal(new Vector2(10, 5), touch.lookDelta);
        Pointer(new PointerCancelEvent(), 1210, 495, 4);
        Assert.False(touch.lookTouchActive);

        // Pointer 2 was pressed before the stick and look pointers and is only released now, so
        // sprint stays held across those other pointers.
        Pointer(new PointerUpEvent(), sprint.x, sprint.y, 2);
        Assert.False(touch.sprintHeld);

        var pause = Bound("PauseBtn").center;
        Pointer(new PointerDownEvent(), pause.x, pause.y, 5);
        Pointer(new PointerUpEvent(), pause.x, pause.y, 5);
        Assert.Equal(0f, Time.timeScale);
    }

    /// <summary>
    /// Walks the path one segment at a time with Transform.Find and creates a RectTransform child
    /// for each missing segment. This is why Profile/RankText and Profile/XPText share one Profile.
    /// Children are attached with worldPositionStays false, and the text component goes on the last
    /// segment.
    /// </summary>
    static TextMeshProUGUI Text(Transform parent, string path)
    {
        Transform t = parent;
        foreach (var part in path.Split('/'))
        {
            var child = t.Find(part);
            if (child == null) { child = new GameObject(part, typeof(RectTransform)).transform; child.SetParent(t, false); }
            t = child;
        }
        return t.gameObject.AddComponent<TextMeshProUGUI>();
    }

    [Fact]
    public void Canvas_hud_finds_its_texts_counts_down_pops_draws_bars_and_restores()
    {
        var canvas = new GameObject("GameHUDCanvas", typeof(RectTransform));
        var timer = Text(canvas.transform, "Timer/TimerText");
        var coins = Text(canvas.transform, "Collectibles/CoinsCollectText");
        var rank = Text(canvas.transform, "Profile/RankText");
        var xp = Text(canvas.transform, "Profile/XPText");
        var health = new GameObject("XPBarFill", typeof(RectTransform)).AddComponent<Image>();
        // The image is first parented to Profile and then moved under XPBarBackground, so it ends
        // up at Profile/XPBarBackground/XPBarFill.
        health.transform.SetParent(canvas.transform.Find("Profile"), false);
        var bg = new GameObject("XPBarBackground", typeof(RectTransform));
        bg.transform.SetParent(canvas.transform.Find("Profile"), false);
        health.transform.SetParent(bg.transform, false);
        var staminaBar = new GameObject("StaminaBar").AddComponent<Image>();
        var touch = Add<MobileInputHandler>("Touch");
        var hud = Add<CanvasGameHUDController>("Hud", h => { h.levelDuration = 125.9f; h.staminaFill = staminaBar; h.totalCoins = 15; });
        var stamina = new GameObject("Stamina").AddComponent<StaminaSystem>();
        var lives = new GameObject("Lives").AddComponent<PlayerHealth>();
        Run(1f / 60f);
        // 125.9 s less one 1/60 s frame leaves about 125.88 s, which shows as 02:05. Partial
        // seconds are dropped; rounding would give 02:06.
        Assert.Equal("02:05", timer.text);
        Assert.Same(touch, hud.mobileInput);

        hud.AddCoin(2);
        Run(0.1f);
        Assert.Equal("2/15", coins.text);
        // A tenth of a second after the coin, the text is still scaled above 1.05. After 0.3 s
        // more it is back to exactly one.
        Assert.True(coins.transform.localScale.x > 1.05f);
        Run(0.3f);
        Assert.Equal(Vector3.one, coins.transform.localScale);
        hud.AddRankPoints(2000);
        Assert.Equal("RANK: CLIMBER", rank.text);
        // 2,000 points reach CLIMBER with 3,000 as the next mark, just as 1,600 points fill the
        // simple HUD's bar to 1600/3000.
        Assert.Equal("2,000/3,000 XP", xp.text);

        lives.LoseLife();
        Run(1f / 60f);
        // One LoseLife leaves the XPBarFill image at two thirds, while the stamina bar stays full
        // at 1.
        Assert.Equal(2f / 3f, health.fillAmount, 3);
        Assert.Equal(1f, staminaBar.fillAmount);

        hud.OnJumpDown(); hud.OnSprintDown(); hud.OnCrouchDown();
        Assert.True(touch.jumpPressed && touch.sprintHeld && touch.crouchHeld);
        hud.OnSprintUp(); hud.OnCrouchUp();
        Assert.False(touch.sprintHeld || touch.crouchHeld);

        // After the restore, the coin text reads 5/15 and the rank falls back from CLIMBER to
        // RUNNER.
        hud.RestoreFromCheckpoint(5, 70, 1, 600);
        Assert.Equal("5/15", coins.text);
        Assert.Equal("RANK: RUNNER", rank.text);
        hud.ResetToZero();
        Assert.Equal("0/15", coins.text);
        Assert.Equal(0, hud.TotalRankPoints);

        // Running 126 s overshoots the 125.9 s duration, and both the timer text and
        // GetRemainingTime are expected to stop at zero.
        Run(126f);
        Assert.Equal("00:00", timer.text);
        Assert.Equal(0f, hud.GetRemainingTime());
    }

    [Fact]
    public void Simple_hud_starts_its_timer_with_the_player_and_binds_stamina()
    {
        Floor();
        var timer = new GameObject("Timer").AddComponent<TextMeshProUGUI>();
        var xpFill = new GameObject("XP").AddComponent<Image>();
        var rank = new GameObject("Rank").AddComponent<TextMeshProUGUI>();
        var staminaImage = new GameObject("StaminaImg").AddComponent<Image>();
        var hud = Add<CanvasHUDController>("Hud", h => { h.timerText = timer; h.xpFill = xpFill; h.rankText = rank; h.staminaImage = staminaImage; });
        Run(1f);
        // The timer text stays empty until a player exists, and the countdown starts with that
        // player.
        Assert.Equal("", timer.text);                           // no player yet
        var p = Player(Vector3.zero, go => go.AddComponent<StaminaSystem>());
        Run(1.05f);
        Assert.Equal("04:58", timer.text);
        // The HUD is expected to hand its staminaImage to the player's StaminaSystem.
        Assert.Same(staminaImage, p.GetComponent<StaminaSystem>().staminaImage);
        hud.AddRankPoints(1600);
        Assert.Equal("RANK: CLIMBER", rank.text);
        Assert.Equal(1600f / 3000f, xpFill.fillAmount, 3);
        hud.StopTimer();
        Run(1f);
        Assert.Equal("04:58", timer.text);
    }

    [Fact]
    public void Safe_area_fitter_anchors_panels_inside_the_safe_area()
    {
        Screen.safeArea = new Rect(132, 0, 2136, 1080);
        Screen.width = 2400;
        var panel = new GameObject("Panel", typeof(RectTransform));
        // The panel stays inactive until extraPadding is set, so the first fit already includes
        // the padding.
        panel.SetActive(false);
        var fitter = panel.AddComponent<SafeAreaFitter>();
        fitter.extraPadding = new Vector4(0, 40, 0, 0);
        panel.SetActive(true);
        var rt = (RectTransform)panel.transform;
        // The left anchor is 132 / 2400 = 0.055. The top anchor is the safe top of 1080 less
        // extraPadding's y of 40, giving 1040 / 1080.
        Assert.Equal(0.055f, rt.anchorMin.x, 3);
        Assert.Equal(1040f / 1080f, rt.anchorMax.y, 3);
        Assert.Equal(Vector2.zero, rt.offsetMin);
        Screen.safeArea = new Rect(0, 0, 2400, 1080);
        // One frame after the safe area changes, the anchors are expected to follow it.
        Run(1f / 60f);
        Assert.Equal(0f, rt.anchorMin.x);
    }
}
