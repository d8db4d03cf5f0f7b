/*
 * Moves one third-person character every frame with its CharacterController and drives its
 * Animator, covering ground movement, buffered and coyote jumps, crouch-slides, step-ups, vaults,
 * wall climbs, ledge hangs with shimmying, and rope swings. Update reads input and counts down
 * timers. It then either hands the frame to the handler for a special state (ledge, climb, rope,
 * slide) or runs the standard loop: movement, jump and gravity, the vault/step-up check, the grab
 * checks, and a final cc.Move with collision handling. FixedUpdate separately re-probes the
 * ground. All paths share the velocity vector, the currentState enum and a set of flags (hanging,
 * climbing, vaulting, sliding, on rope, crouching), so every transition sets both a flag and a
 * state. In multiplayer only the instance with input authority simulates; other copies get cleared
 * input and return early.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// Skill-based traversal CharacterController.
/// Features: Wall climb, Ledge grab, Vault, Step-up, Slide, Double-jump, Rope swing.
/// </summary>
[RequireComponent(typeof(CharacterController))]
[RequireComponent(typeof(Animator))]
public class PlayerTraversalController : MonoBehaviour
{
    /// <summary>
    /// Update dispatches on these states: the ledge states, Climbing, RopeSwinging and SlideUnder
    /// each have their own handler, Vaulting and StepUp make Update do nothing while a coroutine
    /// moves the player, and every other state runs the standard movement loop.
    /// </summary>
    public enum TraversalState {
        Idle, Walking, Running, Crouching, Sprinting, InAir, Landing,
        Vaulting, SlideUnder, LedgeHanging, LedgeShimmying, Climbing, RopeSwinging, StepUp
    }
    /// <summary>
    /// Animator ids are hashed once. H_ entries are floats or bools, T_ entries are triggers, and
    /// S_LedgeClimbUp hashes a full state path rather than a parameter.
    /// </summary>
    private static readonly int H_Speed           = Animator.StringToHash("Speed");
    private static readonly int H_Grounded        = Animator.StringToHash("IsGrounded");
    private static readonly int H_VertVel         = Animator.StringToHash("VerticalVelocity");
    private static readonly int H_Crouch          = Animator.StringToHash("IsCrouching");
    private static readonly int T_Jump            = Animator.StringToHash("Jump");
    private static readonly int T_Land            = Animator.StringToHash("Land");
    private static readonly int T_HardLand        = Animator.StringToHash("HardLand");
    private static readonly int T_Vault           = Animator.StringToHash("Vault");
    private static readonly int T_SlideEnter      = Animator.StringToHash("SlideEnter");
    private static readonly int T_SlideExit       = Animator.StringToHash("SlideExit");
    private static readonly int T_LedgeGrab       = Animator.StringToHash("LedgeGrab");
    private static readonly int T_LedgeClimb      = Animator.StringToHash("LedgeClimbUp");
    private static readonly int T_RopeGrab        = Animator.StringToHash("RopeGrab");
    private static readonly int T_RopeRelease     = Animator.StringToHash("RopeRelease");
    private static readonly int T_StepUp          = Animator.StringToHash("StepUp");
    private static readonly int T_WallReach       = Animator.StringToHash("WallReach");
    private static readonly int H_ClimbVertSpeed  = Animator.StringToHash("ClimbVerticalSpeed");
    private static readonly int H_HangDir         = Animator.StringToHash("HangDirection");
    private static readonly int H_RopeSwing       = Animator.StringToHash("RopeSwingAngle");
    /// <summary>
    /// Because this hashes a state path and not a parameter, it is passed to CrossFadeInFixedTime
    /// in ClimbUpFromLedge instead of SetTrigger.
    /// </summary>
    private static readonly int S_LedgeClimbUp    = Animator.StringToHash("Base Layer.LedgeClimbUp");

    [Header("Movement")]
    public float walkSpeed    = 3.4f; 
    public float runSpeed     = 6.2f; 
    public float sprintSpeed  = 7f; 
    public float crouchSpeed  = 2f; 
    /// <summary>
    /// Air steering aims for at least this speed; a faster horizontal speed the player already has
    /// is kept as the target magnitude.
    /// </summary>
    public float airSpeed     = 5.25f;
    public float acceleration    = 999f; 
    public float deceleration    = 999f; 
    /// <summary>
    /// The most the horizontal velocity can change per second from air input, through
    /// Vector3.MoveTowards. At 24 and 60 fps each frame moves the flat velocity up to 0.4 toward
    /// the target.
    /// </summary>
    public float airControl      = 24f;  
    /// <summary>
    /// Multiplies horizontal velocity on a jump made with sprint held while moving; the gear super
    /// jump applies it twice over (1.1 × 2 = 2.2).
    /// </summary>
    public float jumpSprintBoost = 1.1f;  
    /// <summary>
    /// Used as a Slerp factor times deltaTime, so turning eases toward the move direction instead
    /// of snapping; in the air it is scaled by 0.65.
    /// </summary>
    public float rotationSharpness = 8f; 

    [Header("Jump")]
    public float jumpForce        = 5.9f;  
    /// <summary>
    /// Applied only while ungrounded. It is scaled by riseGravityMultiplier while velocity.y is not
    /// negative and by fallMultiplier once it is: rising gives -15.5 × 0.62 ≈ -9.61, falling gives
    /// -15.5 × 1.28 = -19.84.
    /// </summary>
    public float gravity          = -15.5f; 
    public float fallMultiplier   = 1.28f; 
    public float riseGravityMultiplier = 0.62f; 
    /// <summary>
    /// Seconds after leaving the ground during which a jump still counts as a ground jump;
    /// CheckGrounded refills it each grounded check.
    /// </summary>
    public float coyoteTime       = 0.22f; 
    /// <summary>
    /// Seconds a jump press stays wanted, so a press shortly before landing or reaching coyote
    /// range still jumps.
    /// </summary>
    public float jumpBufferTime   = 0.2f; 

    [Header("Grounding / Platform Forgiveness")]
    public float groundProbeRadius = 0.27f; 
    /// <summary>
    /// The sphere starts 0.45 above the feet and sweeps this far down, so its centre reaches 0.5
    /// below the feet; TrySnapToGround adds 0.2 and the climb-up landing adds 0.35.
    /// </summary>
    public float groundProbeDistance = 0.95f; 
    /// <summary>
    /// Probe hits whose normal tilts more than this from straight up are not treated as ground,
    /// ledge tops or climb-up tops.
    /// </summary>
    public float maxGroundAngle = 85f; 
    /// <summary>
    /// Downward speed held while grounded, so each cc.Move keeps the controller pressed onto slopes
    /// and steps.
    /// </summary>
    public float groundStickForce = 2f; 
    /// <summary>
    /// Fraction of horizontal velocity kept on touchdown and on each ground snap; 0.85 turns 6.2
    /// into 5.27.
    /// </summary>
    public float landingHorizontalDamping = 0.85f; 

    [Header("Step-Up / Vault / Slide")]
    public float stepUpHeight      = 0.55f; 
    public float vaultMaxHeight    = 1.4f; 
    public float vaultMinHeight    = 0.55f; 
    /// <summary>
    /// A slide lasts slideDuration seconds at max(currentSpeed, runSpeed) × slideSpeedBoost, for
    /// example 6.2 × 1.5 = 9.3.
    /// </summary>
    public float slideDuration     = 0.65f; 
    public float slideSpeedBoost   = 1.5f;  

    [Header("Ledge Climb")]
    public float climbSpeed       = 2.5f; 
    public float ledgeReachHeight = 1.8f;  
    /// <summary>
    /// A linear speed along the orbit around the grabbed edge; OrbitAroundPipe divides it by the
    /// orbit radius to get an angular rate.
    /// </summary>
    public float hangMoveSpeed    = 2f;  
    /// <summary>
    /// Forward reach of ledge and wall probes; TryFindLedge never goes below controller radius +
    /// 0.35 and TryStartWallClimb never below radius + 0.4.
    /// </summary>
    public float ledgeGrabDistance = 0.9f;  
    /// <summary>
    /// A ledge top must lie within this band above the feet to be grabbed. The max also sets how
    /// high above the wall hit the downward top probe starts.
    /// </summary>
    public float ledgeGrabMinHeight = 0.85f;  
    public float ledgeGrabMaxHeight = 2.45f;  
    /// <summary>
    /// Sideways shift of the left and right ledge probes; hits from them score 0.5 × this lower
    /// than the centre probe.
    /// </summary>
    public float ledgeProbeSideOffset = 0.22f; 

    [Header("Detection Layers")]
    public LayerMask groundLayer;
    public LayerMask climbableLayer;
    public LayerMask vaultableLayer;
    public LayerMask ropeLayer;

    [Header("References")]
    public TraversalDetector detector;
    public RopeSwingHandler ropeSwing;
    /// <summary>
    /// BindMobileInput may replace this with the handler on this object when the assigned one is
    /// missing or inactive.
    /// </summary>
    public MobileInputHandler mobileInput;
    [Tooltip("The Transform the camera follows. Defaults to this object.")]
    public Transform playerCamLookTransform;

    /// <summary>The local player, set once its local systems are bound.</summary>
    public static PlayerTraversalController Local;
    public bool IsGrounded => isGrounded;
    /// <summary>True while the ground under the player is moved by a KCC PhysicsMover.</summary>
    public bool IsRidingMover { get; private set; }

    /// <summary>
    /// Written by many methods; in the standard loop HandleMovement reassigns it every frame from
    /// speed and grounding.
    /// </summary>
    [HideInInspector] public TraversalState currentState;

    // ---- References ----
    private Component grounder;
    private System.Reflection.PropertyInfo weightProp; 
    private CharacterController cc;
    private Animator anim;

    // ---- State Variables ----
    public Vector3 velocity;
    /// <summary>
    /// Taken from the probe hit by CheckGrounded and TrySnapToGround, or set to up when only the
    /// controller reports ground.
    /// </summary>
    private Vector3 groundNormal = Vector3.up;
    private Vector3 moveDir;
    private float currentSpeed;
    private bool _isGrounded, _wasGrounded;
    
    // Movement Bool Properties with Debug Loggers
    private bool isGrounded {
        get { return _isGrounded; }
        set {
            if (debugLogBools && _isGrounded != value) Debug.Log($"[PTC] _isGrounded -> {value} with setting value as {value}");
            _isGrounded = value;
        }
    }
    private bool wasGrounded {
        get { return _wasGrounded; }
        set {
            if (debugLogBools && _wasGrounded != value) Debug.Log($"[PTC] wasGrounded -> {value}");
            _wasGrounded = value;
        }
    }

    /// <summary>
    /// coyoteCounter counts down only while ungrounded; jumpBufferCounter counts down every frame.
    /// Only the sign of each is tested, so negative values are harmless.
    /// </summary>
    private float coyoteCounter, jumpBufferCounter;
    private bool _jumpPressed;
    /// <summary>
    /// Set each frame in GatherInput to jumpBufferCounter &gt; 0, so a buffered press counts as
    /// pressed for climb and ledge checks until a consumer clears both.
    /// </summary>
    private bool jumpPressed {
        get { return _jumpPressed; }
        set {
            if (debugLogBools && _jumpPressed != value) Debug.Log($"[PTC] jumpPressed -> {value}");
            _jumpPressed = value;
        }
    }
    
    /// <summary>
    /// While positive, CheckGrounded and TrySnapToGround treat the player as airborne. Every jump,
    /// upward impulse and upward launch sets it to 0.15 so the wide ground probe cannot regrip the
    /// floor being left.
    /// </summary>
    private float jumpCooldownTimer;

    /// <summary>
    /// x is strafe and y is forward, with magnitude clamped to 1.
    /// </summary>
    private Vector2 inputDir;
    private bool _runHeld, _sprintHeld, _crouchHeld;
    
    private bool runHeld {
        get { return _runHeld; }
        set {
            if (debugLogBools && _runHeld != value) Debug.Log($"[PTC] runHeld -> {value}");
            _runHeld = value;
        }
    }
    private bool sprintHeld {
        get { return _sprintHeld; }
        set {
            if (debugLogBools && _sprintHeld != value) Debug.Log($"[PTC] sprintHeld -> {value}");
            _sprintHeld = value;
        }
    }
    private bool crouchHeld {
        get { return _crouchHeld; }
        set {
            if (debugLogBools && _crouchHeld != value) Debug.Log($"[PTC] crouchHeld -> {value}");
            _crouchHeld = value;
        }
    }

    private bool _isSliding;
    /// <summary>
    /// Counts down from slideDuration in HandleSlide; the slide ends at zero or below.
    /// </summary>
    private float slideTimer;
    private bool isSliding {
        get { return _isSliding; }
        set {
            if (debugLogBools && _isSliding != value) Debug.Log($"[PTC] isSliding -> {value}");
            _isSliding = value;
        }
    }
    
    private bool _isHanging, _isClimbing, _isVaulting, _isCrouching, _isOnRope;
    private bool isHanging {
        get { return _isHanging; }
        set {
            if (debugLogBools && _isHanging != value) Debug.Log($"[PTC] isHanging -> {value}");
            _isHanging = value;
        }
    }
    private bool isClimbing {
        get { return _isClimbing; }
        set {
            if (debugLogBools && _isClimbing != value) Debug.Log($"[PTC] isClimbing -> {value}");
            _isClimbing = value;
        }
    }
    private bool isVaulting {
        get { return _isVaulting; }
        set {
            if (debugLogBools && _isVaulting != value) Debug.Log($"[PTC] isVaulting -> {value}");
            _isVaulting = value;
        }
    }
    private bool isCrouching {
        get { return _isCrouching; }
        set {
            if (debugLogBools && _isCrouching != value) Debug.Log($"[PTC] isCrouching -> {value}");
            _isCrouching = value;
        }
    }
    private bool isOnRope {
        get { return _isOnRope; }
        set {
            if (debugLogBools && _isOnRope != value) Debug.Log($"[PTC] isOnRope -> {value}");
            _isOnRope = value;
        }
    }
    [Header("Debug")]
    [SerializeField] private bool debugLogBools = false;

    // Traversal context
    private Vector3 hangSurface;
    private Vector3 hangWallNormal = Vector3.back;
    /// <summary>
    /// The grabbed edge is treated as a vertical cylinder. AttachToLedge sets its centre and
    /// radius, and OrbitAroundPipe moves the player around it while shimmying.
    /// </summary>
    private Vector3 _pipeCenter; 
    private float _pipeRadius = 0.35f;
    /// <summary>
    /// Fixed at slide start and used unchanged for the whole slide.
    /// </summary>
    private float slideMoveSpeed;

    /// <summary>
    /// Cooldowns in seconds, counted down in Update; while positive they block wall climb and ledge
    /// detection, ledge grabs, or rope grabs respectively.
    /// </summary>
    private float _climbCooldown;
    private float _ledgeGrabCooldown;
    private float _ropeGrabCooldown;
    /// <summary>
    /// Seconds spent ungrounded, accumulated in CheckGrounded. It selects soft or hard landing and
    /// triggers depenetration after 2.5 s.
    /// </summary>
    private float airTime;
    /// <summary>
    /// Seconds after a respawn during which Update forces isGrounded on.
    /// </summary>
    private float _respawnGroundLock;

    // Collider
    private float originalCCHeight;
    private Vector3 originalCCCenter;

    [Header("Multiplayer Check")]
    public bool isMultiplayer = false; 
    /// <summary>
    /// Looked up lazily by HasInputAuthority and then cached.
    /// </summary>
    private Mirror.NetworkIdentity _netIdentity;
    
    /// <summary>
    /// True in single player. In multiplayer it is true only when a NetworkIdentity exists and
    /// reports isLocalPlayer; with no identity it is false.
    /// </summary>
    public bool HasInputAuthority 
    {
        get 
        {
            if (!isMultiplayer) return true;
            if (_netIdentity == null) _netIdentity = GetComponent<Mirror.NetworkIdentity>();
            return _netIdentity != null && _netIdentity.isLocalPlayer;
        }
    }

    /// <summary>
    /// Captures the collider's standing size, binds mobile input, switches off a RigBuilder and any
    /// biped IK behaviours found by type name, and resolves the grounder through reflection.
    /// </summary>
    private void Awake()
    {
        cc   = GetComponent<CharacterController>();
        anim = GetComponent<Animator>();
        originalCCHeight = cc.height;
        originalCCCenter = cc.center;
        if (playerCamLookTransform == null) playerCamLookTransform = transform;

        BindMobileInput();

        // Disable external IK components (RigBuilder, biped IK)
        var rigBuilder = GetComponent("RigBuilder");
        if (rigBuilder != null) {
            ((Behaviour)rigBuilder).enabled = false;
        }
        
        var behaviours = GetComponents<Behaviour>();
        // Any behaviour whose full type name contains either substring is disabled; the second
        // substring already contains the first, so one match covers both.
        foreach (var b in behaviours) {
            string bName = b.GetType().FullName;
            if (bName.Contains("BipedIK") || bName.Contains("GrounderBipedIK")) {
                b.enabled = false;
                Debug.Log("[PTC] Disabled broken IK: " + bName);
            }
        }

        // Grounder component reflection init
        var grounderType = System.Type.GetType("RootMotion.FinalIK.GrounderBipedIK, Assembly-CSharp-firstpass")
                        ?? System.Type.GetType("RootMotion.FinalIK.GrounderBipedIK, Assembly-CSharp")
                        ?? System.Type.GetType("RootMotion.FinalIK.GrounderBipedIK");
        // Tries the firstpass assembly, then the main assembly, then an unqualified name. grounder
        // stays null if none resolves or no such component is attached, and Update then skips the
        // weight blend.
        if (grounderType != null) {
            grounder = GetComponent(grounderType);
            if (grounder != null) weightProp = grounderType.GetProperty("weight");
        }
    }

    /// <summary>
    /// Prefers the assigned handler when it is active, otherwise falls back to one on this object,
    /// then points the handler back at this player if it has no player yet. It runs again in Start,
    /// after every component's Awake has run.
    /// </summary>
    private void BindMobileInput()
    {
        var ownInput = GetComponent<MobileInputHandler>();
        if (ownInput != null && (mobileInput == null || !mobileInput.isActiveAndEnabled))
            mobileInput = ownInput;
        if (mobileInput != null && mobileInput.player == null)
            mobileInput.player = this;
    }

    /// <summary>
    /// Rebind followed by Update(0) resets the Animator and evaluates it at once. The ground check
    /// runs before OnRespawn, and OnRespawn then clears all traversal state and starts the 0.3 s
    /// ground lock before the other systems are bound.
    /// </summary>
    private void Start()
    {
        if (anim != null) {
            anim.Rebind();
            anim.Update(0f); 
        }
        CheckGrounded();
        BindMobileInput();
        OnRespawn();

        SetAllReferences();
    }

    /// <summary>
    /// Remote copies in multiplayer only disable their Final IK scripts and return, so Local, the
    /// per-player systems, the camera and the HUDs are bound by just one instance: the local
    /// player, or the single player.
    /// </summary>
    private void SetAllReferences()
    {
        if (isMultiplayer)
        {
            var networkId = GetComponent<Mirror.NetworkIdentity>();
            if (networkId != null && !networkId.isLocalPlayer)
            {
                // This is a remote player
                Debug.Log("It is a remote player");

                var allScripts = GetComponents<MonoBehaviour>();
                foreach (var script in allScripts)
                {
                    if (script == null) continue;
                    var typeName = script.GetType().FullName;
                    if (typeName != null && typeName.StartsWith("RootMotion.FinalIK")) {
                        script.enabled = false;
                    }
                }
                return;
            }
        }

        // Local player or Single-Player initialization
        Local = this;
        var staminaSys = GetComponent<StaminaSystem>();
        if (staminaSys != null) staminaSys.BindLocalInstance();
        
        var gearSys = GetComponent<ClimbingGearSystem>();
        if (gearSys != null) gearSys.BindLocalInstance();
        
        var healthSys = GetComponent<PlayerHealth>();
        if (healthSys != null) healthSys.BindLocalInstance();

        var invisSys = GetComponent<InvisibilitySystem>();
        if (invisSys != null) invisSys.BindLocalInstance();

        var wallClimbSys = GetComponent<WallClimbSystem>();
        if (wallClimbSys != null) wallClimbSys.BindLocalInstance();

        var cam = FindAnyObjectByType<ThirdPersonCameraController>();
        if (cam != null) cam.SetPlayer(this);

        var mInput = FindAnyObjectByType<MobileInputHandler>();
        if (mInput != null) mInput.SetPlayer(this);

        var respawnMgr = FindAnyObjectByType<RespawnManager>();
        if (respawnMgr != null) respawnMgr.SetPlayer(this.gameObject);

        var hudCtrl = FindAnyObjectByType<CanvasHUDController>();
        if (hudCtrl != null) hudCtrl.SetPlayer(this);

        var gameHud = FindAnyObjectByType<GameHUDController>();
        if (gameHud != null) gameHud.SetPlayer(this);

        var camCtrl = FindAnyObjectByType<ThirdPersonCameraController>();
        if (camCtrl != null) camCtrl.SetPlayer(this);

        var canvasHud = FindAnyObjectByType<CanvasGameHUDController>();
        if (canvasHud != null) canvasHud.SetMobileInput(mobileInput);
    }

    /// <summary>
    /// Update reads input, then either runs one special-state handler and returns, or runs the
    /// standard loop ending in cc.Move and the animator update.
    /// </summary>
    private void Update()
    {
        GatherInput();
        // Input is gathered before this return so that copies without authority have their input
        // cleared every frame.
        if (isMultiplayer && !HasInputAuthority) return;

        // Ground lock immediately after respawning
        if (_respawnGroundLock > 0f) {
            _respawnGroundLock -= Time.deltaTime;
            isGrounded = true;
        }

        UpdateTimers();
        if (_climbCooldown > 0f) _climbCooldown -= Time.deltaTime;
        if (_ledgeGrabCooldown > 0f) _ledgeGrabCooldown -= Time.deltaTime;
        if (_ropeGrabCooldown > 0f) _ropeGrabCooldown -= Time.deltaTime;

        // Blend IK grounder weight via cached reflection property
        if (grounder != null && weightProp != null) {
            float wValue = (float)weightProp.GetValue(grounder);
            float target = isGrounded ? 1f : 0f;
            float spd    = isGrounded ? 5f : 15f;
            weightProp.SetValue(grounder, Mathf.MoveTowards(wValue, target, spd * Time.deltaTime));
        }

        // Specialized Sub-states
        switch (currentState) {
            case TraversalState.LedgeHanging:
            case TraversalState.LedgeShimmying:
                HandleLedgeHang();
                return;
            case TraversalState.Climbing:
                HandleClimbing();
                return;
            case TraversalState.RopeSwinging:
                HandleRopeSwing();
                return;
            case TraversalState.Vaulting:
            case TraversalState.StepUp:
                return; // Managed by coroutines
            case TraversalState.SlideUnder:
                HandleSlide();
                return;
        }

        // Standard physical loop
        HandleMovement();
        HandleJumpAndGravity();
        TryVaultOrStepUp();
        HandleSurfaceDetection(); 
        
        // A climb or hang started this frame has already snapped the player; applying velocity now
        // would carry them off the wall, so the frame ends here.
        if (isHanging || isClimbing) return;

        TryRopeGrab();

        // The controller is off while on a rope or during a glove pull to a ledge, and velocity is
        // not applied then.
        if (cc.enabled) {
            CollisionFlags flags = cc.Move(velocity * Time.deltaTime);
            ResolveMoveCollisions(flags);
        }

        UpdateAnimatorLocomotion();
    }

    /// <summary>
    /// Grounding runs at the physics rate, so isGrounded can change between Update frames. Inside
    /// FixedUpdate, Time.deltaTime is the fixed step, so airTime grows in fixed steps.
    /// </summary>
    private void FixedUpdate()
    {
        CheckGrounded();
    }

    private void GatherInput()
    {
        // Copies without authority get all input cleared, including the jump buffer, so no
        // buffered jump survives on them.
        if (!HasInputAuthority)
        {
            inputDir     = Vector2.zero;
            runHeld      = false;
            sprintHeld   = false;
            crouchHeld   = false;
            jumpPressed  = false;
            jumpBufferCounter = 0f; // Clear buffer completely on remote players
            return;
        }

        Vector2 keyAxis   = new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical"));
        bool    keyRun    = Input.GetKey(KeyCode.LeftShift);
        bool    keyCrouch = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.C);
        bool    keyJump   = Input.GetButtonDown("Jump");

        // The mobile stick wins when deflected past 0.1 (squared magnitude 0.01). Run, crouch and
        // jump are combined from keyboard and mobile, while sprint comes only from mobile.
        Vector2 mobileAxis  = mobileInput != null ? mobileInput.moveAxis : Vector2.zero;
        bool    mobileRun   = mobileInput != null && mobileInput.runHeld;
        bool    mobileSprint= mobileInput != null && mobileInput.sprintHeld;
        bool    mobileCrouch= mobileInput != null && mobileInput.crouchHeld;
        bool    mobileJump  = mobileInput != null && mobileInput.jumpPressed;

        // The mobile jump is consumed immediately so one tap fills the buffer once.
        if (mobileJump) mobileInput.ConsumeJump();

        Vector2 rawAxis = mobileAxis.sqrMagnitude > 0.01f ? mobileAxis : keyAxis;
        // Keyboard diagonals like (1,1) have magnitude 1.414 and are clamped to 1, so diagonal
        // movement is not faster.
        rawAxis = Vector2.ClampMagnitude(rawAxis, 1f);

        inputDir     = rawAxis;
        runHeld      = mobileRun   || keyRun;
        sprintHeld   = mobileSprint;
        crouchHeld   = mobileCrouch || keyCrouch;
        // A press refills the buffer to jumpBufferTime. jumpPressed then stays true until the
        // buffer runs out (0.2 s) or a climb, hang or jump clears it.
        if (mobileJump || keyJump) jumpBufferCounter = jumpBufferTime;
        jumpPressed  = jumpBufferCounter > 0f;
    }

    /// <summary>
    /// Updates grounding, the landing transition, the coyote counter and airTime; the standard
    /// loop's jump and snap logic depends on these.
    /// </summary>
    private void CheckGrounded()
    {
        // The previous result is kept so the landing branch runs only on the first grounded check
        // after being airborne.
        wasGrounded = isGrounded;

        // While attached to a wall or ledge, or during a scripted move, ground state is forced off
        // and the counters cleared, so neither a ground jump nor a landing can fire.
        if (isHanging || isClimbing || isVaulting || 
            currentState == TraversalState.LedgeHanging ||
            currentState == TraversalState.LedgeShimmying ||
            currentState == TraversalState.Climbing ||
            currentState == TraversalState.Vaulting ||
            currentState == TraversalState.StepUp)
        {
            isGrounded = false;
            airTime = 0f;
            coyoteCounter = 0f;
            anim.SetBool(H_Grounded, false);
            anim.SetFloat(H_VertVel, 0f);
            return;
        }

        bool ccGrounded = cc.isGrounded;
        // For 0.15 s after a jump or an upward impulse, and while rising faster than 0.5, the wide
        // ground probe would still find the floor below. Forcing ungrounded here lets the jump
        // leave the ground.
        if (jumpCooldownTimer > 0f || velocity.y > 0.5f) {
            isGrounded = false;
        } else {
            RaycastHit safeGroundHit;
            IsRidingMover = false;
            // The probe is preferred because it is wider and reaches further. Without a hit, the
            // controller's own flag from its last Move decides, with a flat normal assumed.
            if (ProbeGround(out safeGroundHit)) {
                groundNormal = safeGroundHit.normal;
                isGrounded = true; 
                IsRidingMover = safeGroundHit.collider.GetComponentInParent<KinematicCharacterController.PhysicsMover>() != null;
            } else {
                isGrounded = ccGrounded;
                if (isGrounded) groundNormal = Vector3.up;
            }
        }

        // On the first grounded check after air: a landing trigger fires only after more than 0.05
        // s aloft, and it is the hard one after more than 1.2 s.
        if (isGrounded) {
            if (!wasGrounded) {
                if (airTime > 0.05f) {
                    bool isHard = airTime > 1.2f;
                    Debug.Log("Setting Trigger for Hard Landing not Soft Landing: " + isHard);
                    anim.SetTrigger(isHard ? T_HardLand : T_Land);
                }
                // Vertical speed is reset to -2 so the next Move presses into the ground instead
                // of keeping the fall speed.
                velocity.y = -2f;
                // A slide that ran off an edge ends on landing.
                if (isSliding) EndSlide();
                velocity.x *= landingHorizontalDamping;
                velocity.z *= landingHorizontalDamping;
                anim.SetBool(H_Grounded, true);
                anim.SetFloat(H_VertVel, -2f);
                // Landing blocks HandleMovement for 0.15 s. ExitLanding then returns to Idle only
                // if nothing else has replaced the Landing state in the meantime.
                currentState = TraversalState.Landing;
                StartCoroutine(ExitLanding());
            }
            airTime = 0f;
            coyoteCounter = coyoteTime;
        } else {
            airTime += Time.deltaTime;
            anim.SetBool(H_Grounded, false);
            anim.SetFloat(H_VertVel, velocity.y);
            // Once more than 2.5 s have passed in the air, every check pushes the capsule out of
            // any ground-layer colliders it overlaps.
            if (airTime > 2.5f) Depenetrate();
        }
    }

    /// <summary>
    /// Waits 0.15 s, then leaves Landing for Idle; if another state was set during the wait, it is
    /// left alone.
    /// </summary>
    private System.Collections.IEnumerator ExitLanding()
    {
        yield return new WaitForSeconds(0.15f);
        if (currentState == TraversalState.Landing) currentState = TraversalState.Idle;
    }

    /// <summary>
    /// The jump buffer and jump cooldown always tick down, while coyote time only ticks while
    /// ungrounded, so it stays full on the ground.
    /// </summary>
    private void UpdateTimers()
    {
        if (!isGrounded) coyoteCounter   -= Time.deltaTime;
        jumpBufferCounter -= Time.deltaTime;
        jumpCooldownTimer -= Time.deltaTime;
    }

    // ---- Physics Helper Queries ----
    private bool ProbeGround(out RaycastHit bestHit, float extraDistance = 0f)
    {
        bestHit = default(RaycastHit);

        int layerMask = 0;
        int selfLayer = gameObject.layer;
        // Layer i is included unless collisions between the player's layer and i are disabled in
        // the physics settings.
        for (int i = 0; i < 32; i++) {
            if (!Physics.GetIgnoreLayerCollision(selfLayer, i)) {
                layerMask |= (1 << i);
            }
        }

        Vector3 origin = transform.position + Vector3.up * 0.45f;
        float radius   = Mathf.Clamp(groundProbeRadius, 0.08f, Mathf.Max(0.08f, cc.radius * 0.95f));
        float distance = groundProbeDistance + extraDistance;

        RaycastHit[] hits = Physics.SphereCastAll(origin, radius, Vector3.down, distance, layerMask, QueryTriggerInteraction.Ignore);
        bool found      = false;
        float bestScore = float.NegativeInfinity;

        foreach (RaycastHit hit in hits) {
            if (hit.collider == null || hit.transform.IsChildOf(transform)) continue;
            float slopeAngle = Vector3.Angle(hit.normal, Vector3.up);
            if (slopeAngle > maxGroundAngle) continue;

            // Flatness dominates the score. A flat floor 0.5 below scores 10 − 0.5 = 9.5, while a
            // 30° slope 0.2 below scores 8.66 − 0.2 ≈ 8.46, so the flatter floor wins.
            float score = (hit.normal.y * 10f) - hit.distance;
            if (!found || score > bestScore) {
                found     = true;
                bestScore = score;
                bestHit   = hit;
            }
        }

        return found;
    }

    /// <summary>
    /// A ceiling hit stops upward speed. A floor hit grounds the player, damping horizontal speed
    /// if they came from the air. With no floor hit, a short snap down is tried.
    /// </summary>
    private void ResolveMoveCollisions(CollisionFlags flags)
    {
        if ((flags & CollisionFlags.Above) != 0 && velocity.y > 0f) {
            velocity.y = 0f;
        }

        if ((flags & CollisionFlags.Below) != 0) {
            // Horizontal damping applies only when this floor contact ends more than 0.05 s of air
            // time, so walking does not lose speed.
            if (!isGrounded && airTime > 0.05f) {
                velocity.x *= landingHorizontalDamping;
                velocity.z *= landingHorizontalDamping;
            }
            isGrounded = true;
            coyoteCounter = coyoteTime;
            airTime = 0f;
            velocity.y = -groundStickForce;
        } else {
            TrySnapToGround();
        }
    }

    /// <summary>
    /// Pulls the player onto ground just below them, such as down steps or slopes, instead of
    /// letting them fall off each small drop. Jumps and upward motion are left alone.
    /// </summary>
    private void TrySnapToGround()
    {
        if (jumpCooldownTimer > 0f || velocity.y > 0.5f) return;

        RaycastHit hit;
        if (!ProbeGround(out hit, 0.2f)) return;

        groundNormal = hit.normal;

        float targetY   = hit.point.y + 0.03f;
        float snappedDy = targetY - transform.position.y;
        // Only a gap between 0.05 up and 0.45 down is snapped. With the feet 0.3 above the hit,
        // the move is 0.03 − 0.3 = −0.27 and is applied; with the feet 0.6 above, it is −0.57 and
        // the player falls normally.
        if (snappedDy > 0.05f || snappedDy < -0.45f) return;

        cc.Move(Vector3.up * snappedDy);
        isGrounded    = true;
        coyoteCounter = coyoteTime;
        airTime       = 0f;
        velocity.y    = -groundStickForce;
        // This damping applies on every successful snap, not only on landing.
        velocity.x   *= landingHorizontalDamping;
        velocity.z   *= landingHorizontalDamping;
    }
    private void HandleMovement()
    {
        // During the 0.15 s landing, movement, state and collider updates are all skipped.
        if (currentState == TraversalState.Landing) return;

        bool wantsCrouch = crouchHeld && isGrounded;
        // Crouch continues after the key is released for as long as there is no headroom to stand.
        isCrouching      = wantsCrouch || (isCrouching && !CanStandUpright());

        // currentSpeed still holds last frame's target here. Crouching above walkSpeed + 0.5 (3.9)
        // starts a slide, so crouching from a 6.2 run slides while crouching from a 3.4 walk does
        // not.
        if (isCrouching && currentSpeed > walkSpeed + 0.5f && !isSliding)
        {
            StartSlide();
            return;
        }

        // Movement is relative to the main camera, flattened onto the ground plane; without a
        // camera, the player's own axes are used.
        Camera cam  = Camera.main;
        Vector3 fwd = cam != null ? cam.transform.forward : transform.forward;
        fwd.y = 0f; fwd.Normalize();

        Vector3 right = cam != null ? cam.transform.right : transform.right;
        right.y = 0f; right.Normalize();

        moveDir = (fwd * inputDir.y + right * inputDir.x).normalized;

        // Without a StaminaSystem instance, sprinting is always allowed.
        bool staminaAllowsSprint = StaminaSystem.Instance != null ? StaminaSystem.Instance.CanSprint : true;
        bool finalSprint = sprintHeld && staminaAllowsSprint;

        float targetSpeed = 0f;
        if (moveDir.sqrMagnitude > 0.01f)
        {
            if (isCrouching) targetSpeed = crouchSpeed;
            else if (finalSprint) targetSpeed = sprintSpeed;
            else if (runHeld)  targetSpeed = runSpeed;
            else               targetSpeed = walkSpeed;
        }

        // The target speed is taken immediately, with no ramp, so starting and stopping are
        // instant on the ground.
        currentSpeed = targetSpeed;

        if (isGrounded) {
            velocity.x = moveDir.x * currentSpeed;
            velocity.z = moveDir.z * currentSpeed;
            // On a narrow surface with no input, horizontal velocity is zeroed so the player does
            // not drift off.
            if (detector != null && detector.isOnNarrowSurface && moveDir.sqrMagnitude < 0.01f) {
                velocity.x = 0f; velocity.z = 0f;
            }
            if (moveDir.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(moveDir), rotationSharpness * Time.deltaTime);
        } else if (moveDir.sqrMagnitude > 0.01f) {
            // Air input steers the horizontal velocity toward the input at airControl per second,
            // at airSpeed or the speed it already has if that is more, so boosts, recoils and
            // launches carry on while steered. With no input it is kept until landing.
            Vector3 flatVel = new Vector3(velocity.x, 0f, velocity.z);
            Vector3 airVel = Vector3.MoveTowards(flatVel, moveDir * Mathf.Max(airSpeed, flatVel.magnitude), airControl * Time.deltaTime);
            velocity.x = airVel.x;
            velocity.z = airVel.z;
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(moveDir), rotationSharpness * 0.65f * Time.deltaTime);
        }

        // State follows the same priority as speed selection; any non-zero input while airborne
        // gives InAir.
        if (isGrounded) {
            bool staminaOK = StaminaSystem.Instance != null ? StaminaSystem.Instance.CanSprint : true;
            bool sprinting = sprintHeld && staminaOK;
            if (currentSpeed < 0.1f)  currentState = TraversalState.Idle;
            else if (isCrouching)     currentState = TraversalState.Crouching;
            else if (sprinting)       currentState = TraversalState.Sprinting;
            else if (runHeld)         currentState = TraversalState.Running;
            else                      currentState = TraversalState.Walking;
        } else {
            currentState = TraversalState.InAir;
        }

        // Runs every standard frame so the collider always matches isCrouching; standing up is
        // refused while blocked.
        SetCrouchCollider(isCrouching);
    }

    /// <summary>
    /// Crouched, height and centre y are both scaled by 0.55, which keeps the capsule bottom at the
    /// feet: a height of 2 with centre 1 becomes 1.1 with centre 0.55, and the bottom stays at 0.
    /// </summary>
    private void SetCrouchCollider(bool crouching)
    {
        if (!crouching && !CanStandUpright()) crouching = true;

        cc.height = crouching ? originalCCHeight * 0.55f : originalCCHeight;
        cc.center = crouching 
            ? new Vector3(originalCCCenter.x, originalCCCenter.y * 0.55f, originalCCCenter.z) 
            : originalCCCenter;
        
        isCrouching = crouching;
    }

    /// <summary>
    /// Checks the space the capsule would gain by standing, from the crouched top sphere up to the
    /// standing top sphere, against ground, climbable and vaultable colliders that do not belong to
    /// the player.
    /// </summary>
    private bool CanStandUpright()
    {
        if (cc == null) return true;

        float footprintRadius = Mathf.Max(0.01f, cc.radius - cc.skinWidth);
        float crouchingHeight = originalCCHeight * 0.55f;

        Vector3 crouchingCenter = transform.position +
            new Vector3(originalCCCenter.x, originalCCCenter.y * 0.55f, originalCCCenter.z);
        Vector3 standingCenter = transform.position + originalCCCenter;

        // With height 2, centre 1, radius 0.5 and skin 0.08: r = 0.42, p1.y = 0.55 + 0.13 = 0.68
        // and p2.y = 1 + 0.58 = 1.58, so heights from about 0.26 to 2.0 above the feet are tested.
        Vector3 p1 = crouchingCenter + Vector3.up * Mathf.Max(0f, (crouchingHeight * 0.5f) - footprintRadius);
        Vector3 p2 = standingCenter  + Vector3.up * Mathf.Max(0f, (originalCCHeight * 0.5f) - footprintRadius);

        // If the standing top is not above the crouched top, standing adds no space and is
        // allowed.
        if (p2.y <= p1.y) return true;

        LayerMask checkMask = groundLayer | climbableLayer | vaultableLayer;
        Collider[] overlaps = Physics.OverlapCapsule(p1, p2, footprintRadius, checkMask, QueryTriggerInteraction.Ignore);

        foreach (Collider c in overlaps) {
            if (c == null || c.transform.IsChildOf(transform)) continue;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Adds the impulse to the current velocity. An upward impulse also ungrounds the player and
    /// starts the 0.15 s cooldown so the next ground check does not cancel the lift.
    /// </summary>
    public void ApplyExternalImpulse(Vector3 impulse, bool unground = true)
    {
        velocity += impulse;
        if (unground && impulse.y > 0f) {
            isGrounded = false;
            jumpCooldownTimer = 0.15f;
            coyoteCounter = 0f;
        }
    }

    /// <summary>The launch velocity replaces the current one, ungrounding as ApplyExternalImpulse does.</summary>
    public void LaunchWithVelocity(Vector3 launchVelocity)
    {
        velocity = launchVelocity;
        if (launchVelocity.y > 0f) {
            isGrounded = false;
            jumpCooldownTimer = 0.15f;
            coyoteCounter = 0f;
        }
    }

    /// <summary>
    /// A ground jump needs both a wanted jump and coyote time left. Only after coyote time runs out
    /// can an air jump be used, and only if the DoubleJumpSystem's ConsumeAirJump returns true.
    /// </summary>
    private void HandleJumpAndGravity()
    {
        bool canCoyote       = coyoteCounter > 0f;
        bool wantsJump       = jumpBufferCounter > 0f;

        if (canCoyote && wantsJump) {
            // The gear system's super jump is tried first and, if granted, replaces the normal
            // jump for this press.
            if (ClimbingGearSystem.Instance != null && ClimbingGearSystem.Instance.ConsumeSuperJump()) {
                velocity.y = jumpForce * 2.5f;
                if (sprintHeld && moveDir.sqrMagnitude > 0.01f) {
                    velocity.x *= jumpSprintBoost * 2f;
                    velocity.z *= jumpSprintBoost * 2f;
                }
                if (AudioManager.Instance != null) AudioManager.Instance.PlaySFX("jump", 1.0f);
            } else {
                velocity.y = jumpForce;
                if (sprintHeld && moveDir.sqrMagnitude > 0.01f) {
                    velocity.x *= jumpSprintBoost;
                    velocity.z *= jumpSprintBoost;
                }
            }
            // Clearing the coyote counter and the buffer makes one press produce exactly one jump,
            // and the 0.15 s cooldown keeps the ground probe from cancelling it.
            coyoteCounter     = 0f;
            jumpBufferCounter = 0f;
            jumpCooldownTimer = 0.15f;
            isGrounded        = false;
            anim.SetTrigger(T_Jump);
        } else if (!canCoyote && wantsJump && DoubleJumpSystem.Instance != null && DoubleJumpSystem.Instance.ConsumeAirJump()) {
            velocity.y = jumpForce;
            if (sprintHeld && moveDir.sqrMagnitude > 0.01f) {
                velocity.x *= jumpSprintBoost;
                velocity.z *= jumpSprintBoost;
            }
            jumpBufferCounter = 0f;
            jumpCooldownTimer = 0.15f;
            if (AudioManager.Instance != null) {
                AudioManager.Instance.PlaySFX("jump", 1.0f);
            }
            anim.SetTrigger(T_Jump);
        }

        // While airborne, gravity is scaled by the rise or fall multiplier. On the ground,
        // vertical speed is held at -groundStickForce whatever it was.
        if (!isGrounded) {
            float multiplier = velocity.y < 0f ? fallMultiplier : riseGravityMultiplier;
            velocity.y += gravity * multiplier * Time.deltaTime;
        } else {
            if (velocity.y < -groundStickForce) {
                velocity.y = -groundStickForce;
            } else {
                velocity.y = -groundStickForce;
            }
        }
    }
    /// <summary>
    /// Casts forward from 0.3 above the feet for radius + 0.3, then down from 1.5 above the hit
    /// point to find the top. The top's height above the feet picks a step-up or a vault; other
    /// heights do nothing.
    /// </summary>
    private void TryVaultOrStepUp()
    {
        if (moveDir.sqrMagnitude < 0.1f || isVaulting || isCrouching || isHanging) return;

        Vector3 chestOrigin = transform.position + Vector3.up * 0.3f;

        RaycastHit frontHit;
        if (!Physics.Raycast(chestOrigin, transform.forward, out frontHit, cc.radius + 0.3f, vaultableLayer | groundLayer, QueryTriggerInteraction.Ignore)) return;

        RaycastHit topHit;
        Vector3 topProbeOrigin = frontHit.point + Vector3.up * 1.5f;
        if (!Physics.Raycast(topProbeOrigin, Vector3.down, out topHit, 1.5f, groundLayer | vaultableLayer, QueryTriggerInteraction.Ignore)) return;

        // For example, a top 0.4 above the feet steps up, 1.0 vaults, and 1.6 does neither.
        float surfaceHeight = topHit.point.y - transform.position.y;
        if (surfaceHeight <= stepUpHeight) {
            StartCoroutine(DoStepUp(topHit.point));
        } else if (surfaceHeight > vaultMinHeight && surfaceHeight <= vaultMaxHeight) {
            StartCoroutine(DoVault(topHit.point));
        }
    }

    /// <summary>
    /// Moves over 0.25 s to 0.4 ahead of the top point and 0.05 above it, with Update idle until
    /// the state returns to Idle.
    /// </summary>
    private IEnumerator DoStepUp(Vector3 targetSurface)
    {
        currentState = TraversalState.StepUp;
        anim.SetTrigger(T_StepUp);
        float elapsed = 0f;
        Vector3 endPos = new Vector3(targetSurface.x + transform.forward.x * 0.4f, targetSurface.y + 0.05f, targetSurface.z + transform.forward.z * 0.4f);
        while (elapsed < 0.25f) {
            elapsed += Time.deltaTime;
            // Each frame lerps from the current position rather than the start, covering a growing
            // share of the remaining gap, and reaches the target at elapsed/0.25 = 1 unless a
            // collision stops the Move.
            cc.Move(Vector3.Lerp(transform.position, endPos, elapsed / 0.25f) - transform.position);
            yield return null;
        }
        currentState = TraversalState.Idle;
    }

    /// <summary>
    /// Moves the player over the obstacle in 0.45 s along a curve from the start, through 0.4 above
    /// the top, to 0.75 ahead of it. isVaulting blocks grab detection for the whole move.
    /// </summary>
    private IEnumerator DoVault(Vector3 topSurface)
    {
        isVaulting   = true;
        currentState = TraversalState.Vaulting;
        anim.SetTrigger(T_Vault);

        Vector3 startPos = transform.position;
        Vector3 midPos   = new Vector3(topSurface.x, topSurface.y + 0.4f, topSurface.z);
        Vector3 endPos   = topSurface + (transform.forward * 0.75f);

        float vaultDuration = 0.45f;
        float elapsed       = 0f;
        while (elapsed < vaultDuration) {
            elapsed        += Time.deltaTime;
            float t         = elapsed / vaultDuration;
            // Nested lerps form a quadratic Bezier: at t = 0.5 the point is 0.25 start + 0.5 mid +
            // 0.25 end, so the curve rises toward the mid point without passing through it.
            cc.Move(Vector3.Lerp(Vector3.Lerp(startPos, midPos, t), Vector3.Lerp(midPos, endPos, t), t) - transform.position);
            yield return null;
        }
        
        isVaulting   = false;
        currentState = TraversalState.Idle;
    }

    // ---- Surface Detection & Climb / Hang Grab Checks ----
    private void HandleSurfaceDetection()
    {
        if (isHanging || isClimbing || isVaulting || _climbCooldown > 0f || _ledgeGrabCooldown > 0f) return;

        bool intentUp = inputDir.y > 0.2f || jumpPressed;

        // A: Grounded + Forward/Jump Input into a climbable wall -> Start WallClimb
        if (isGrounded && intentUp && TryStartWallClimb()) return;

        // B: Ledge grab detection
        Vector3 surface, wallPt, wallNorm;
        if (ShouldTryLedgeGrab() && TryFindLedge(out surface, out wallPt, out wallNorm)) {
            StartCoroutine(AttachToLedge(surface, wallPt, wallNorm));
            return;
        }

        // C: Otherwise try a wall climb against a climbable surface ahead
        TryStartWallClimb();
    }

    /// <summary>
    /// Airborne, grabs are allowed once rising speed is at most 1, near the apex or while falling.
    /// On the ground, a jump allows them, pushing forward leaves the wall to the climb check, and
    /// any other movement allows them.
    /// </summary>
    private bool ShouldTryLedgeGrab()
    {
        if (!isGrounded) return velocity.y <= 1f;
        if (jumpPressed) return true;
        if (inputDir.y > 0.2f) {
            // On ground running up to a climbable wall, do not hang, instead wall climb!
            return false;
        }
        return moveDir.sqrMagnitude > 0.1f;
    }

    /// <summary>
    /// Fires a grid of 4 heights by 3 side offsets, 12 probes in total. A probe counts if it finds
    /// a near-vertical climbable wall, a walkable top within the height band, and headroom above
    /// that top; the best-scoring probe wins.
    /// </summary>
    private bool TryFindLedge(out Vector3 surface, out Vector3 wallPoint, out Vector3 wallNormal)
    {
        surface = wallPoint = Vector3.zero;
        wallNormal = -transform.forward;

        // With glue gloves the forward reach becomes 5, which lets AttachToLedge pull the player
        // across a longer gap.
        float probeDist = (ClimbingGearSystem.Instance != null && ClimbingGearSystem.Instance.hasGlueGloves)
                            ? 5.0f : Mathf.Max(ledgeGrabDistance, cc.radius + 0.35f);
        LayerMask wallMask = climbableLayer;
        LayerMask topMask  = climbableLayer | groundLayer;
        float[] probeHeights = { 0.95f, 1.25f, 1.55f, 1.85f };
        float[] sideOffsets  = { 0f, -ledgeProbeSideOffset, ledgeProbeSideOffset };

        bool found = false;
        float bestScore = float.NegativeInfinity;
        Vector3 bestSurface = Vector3.zero;
        Vector3 bestWallPoint = Vector3.zero;
        Vector3 bestWallNormal = Vector3.zero;

        foreach (float probeHeight in probeHeights) {
            foreach (float sideOffset in sideOffsets) {
                RaycastHit wallHit;
                Vector3 wallOrigin = transform.position + Vector3.up * probeHeight + (transform.right * sideOffset);
                if (!Physics.SphereCast(wallOrigin, 0.12f, transform.forward, out wallHit, probeDist, wallMask, QueryTriggerInteraction.Ignore)) continue;
                if (wallHit.collider == null || wallHit.transform.IsChildOf(transform)) continue;
                // |dot(normal, up)| above 0.55 means the normal is within about 57° of vertical,
                // so only faces within about 33° of vertical count as walls.
                if (Mathf.Abs(Vector3.Dot(wallHit.normal, Vector3.up)) > 0.55f) continue;

                // The top probe starts 0.18 behind the wall face, above the top, and sweeps down
                // ledgeGrabMax + 0.75, ending 0.5 below the wall hit.
                Vector3 underHangOrigin = wallHit.point - wallHit.normal * 0.18f + Vector3.up * (ledgeGrabMaxHeight + 0.25f);
                float castDistance = ledgeGrabMaxHeight + 0.75f;
                RaycastHit topHit;
                if (!Physics.SphereCast(underHangOrigin, 0.12f, Vector3.down, out topHit, castDistance, topMask, QueryTriggerInteraction.Ignore)) continue;
                if (topHit.collider == null || topHit.transform.IsChildOf(transform)) continue;

                float slopeAngle = Vector3.Angle(topHit.normal, Vector3.up);
                if (slopeAngle > maxGroundAngle) continue;

                float heightAboveFeet = topHit.point.y - transform.position.y;
                if (heightAboveFeet < ledgeGrabMinHeight || heightAboveFeet > ledgeGrabMaxHeight) continue;
                // If climbable geometry fills a sphere 0.35 above the top and 0.3 out from the
                // wall, there is no room to pull up there and the ledge is skipped.
                if (Physics.CheckSphere(topHit.point + Vector3.up * 0.35f + (wallHit.normal * 0.3f), 0.18f, wallMask, QueryTriggerInteraction.Ignore)) continue;

                float targetHangHeight = topHit.point.y - 2.0f;
                // Best is a top 2.0 above the feet, a near wall and the centre probe. With the
                // feet at 0, a top at 2.0, a wall 0.4 away and a side offset of 0.22, the score is
                // 0 − 0.4 − 0.11 = −0.51.
                float score = -Mathf.Abs(transform.position.y - targetHangHeight) - wallHit.distance - Mathf.Abs(sideOffset) * 0.5f;
                if (!found || score > bestScore) {
                    found = true;
                    bestScore = score;
                    bestSurface = topHit.point;
                    bestWallPoint = wallHit.point;
                    bestWallNormal = wallHit.normal;
                }
            }
        }

        if (!found) return false;
        surface = bestSurface;
        wallPoint = bestWallPoint;
        wallNormal = bestWallNormal;
        return true;
    }

    /// <summary>
    /// Needs upward intent, a jump, or being airborne. The first of three forward probes to hit a
    /// near-vertical climbable face snaps the player to radius + 0.03 from it at the same height,
    /// turns them to face it, zeroes velocity and enters Climbing.
    /// </summary>
    private bool TryStartWallClimb()
    {
        bool intentForward = inputDir.y > 0.2f || jumpPressed || !isGrounded;
        if (!intentForward) return false;

        float reach = Mathf.Max(ledgeGrabDistance, cc.radius + 0.4f);
        Vector3[] probes = {
            transform.position + Vector3.up * 0.9f,
            transform.position + Vector3.up * 1.25f,
            transform.position + Vector3.up * 1.55f
        };

        foreach (Vector3 probe in probes) {
            RaycastHit hit;
            if (Physics.SphereCast(probe, 0.16f, transform.forward, out hit, reach, climbableLayer, QueryTriggerInteraction.Ignore)) {
                if (hit.collider == null || hit.transform.IsChildOf(transform)) continue;
                // |dot| above 0.45 means the normal is within about 63° of vertical, so only faces
                // within about 27° of vertical count.
                if (Mathf.Abs(Vector3.Dot(hit.normal, Vector3.up)) > 0.45f) continue; // Not a vertical wall

                Vector3 targetPos = hit.point + hit.normal * (cc.radius + 0.03f);
                targetPos.y = transform.position.y;

                cc.Move(targetPos - transform.position);
                transform.rotation = Quaternion.LookRotation(-hit.normal);

                hangWallNormal = hit.normal;

                isClimbing = true;
                isHanging = false;
                isGrounded = false;
                velocity = Vector3.zero;
                currentState = TraversalState.Climbing;
                // The buffered press that started the climb is cleared, so it does not also
                // trigger a wall jump next frame.
                jumpBufferCounter = 0f;
                jumpPressed = false;

                anim.SetBool(H_Grounded, false);
                anim.SetFloat(H_ClimbVertSpeed, 0.2f);
                anim.SetFloat(H_Speed, 0f);
                anim.ResetTrigger(T_LedgeGrab);
                anim.SetTrigger(T_WallReach);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each frame re-probes the wall at 1.1 above the feet. When pushing up or when the wall is
    /// lost, it tries to mantle first; with no wall the climb ends in the air; otherwise it moves
    /// along the wall, and reaching the ground while climbing down or pressing jump ends the climb.
    /// </summary>
    private void HandleClimbing()
    {
        float inputVert = inputDir.y;
        float inputHoriz = inputDir.x;

        bool hasWall = Physics.SphereCast(transform.position + Vector3.up * 1.1f, 0.2f, transform.forward, out RaycastHit climbHit, 0.65f, climbableLayer, QueryTriggerInteraction.Ignore);
        if (inputVert >= 0f || !hasWall)
        {
            RaycastHit startedWall = hasWall ? climbHit : new RaycastHit();
            if (TryStartClimbUpFromCurrentWall(startedWall)) return;
        }

        if (!hasWall) {
            isClimbing = false;
            cc.enabled = true;
            currentState = TraversalState.InAir;
            anim.SetFloat(H_ClimbVertSpeed, 0f);
            return;
        }

        velocity = Vector3.zero;
        // With normal n = (0,0,1): up × n = (1,0,0), and n × that = (0,1,0) is the up direction
        // along the wall, while n × up = (−1,0,0) runs sideways along it.
        Vector3 wallTangentVert = Vector3.Cross(climbHit.normal, Vector3.Cross(Vector3.up, climbHit.normal)).normalized;
        Vector3 wallTangentHoriz = Vector3.Cross(climbHit.normal, Vector3.up).normalized;
        
        Vector3 idealSurfacePos = climbHit.point + climbHit.normal * (cc.radius + 0.01f);
        idealSurfacePos.y = transform.position.y; // maintain vertical height during forward/sideways traversal

        Vector3 moveVector = (wallTangentVert * inputVert + wallTangentHoriz * inputHoriz) * 1.6f;
        Vector3 currentPos = transform.position;
        
        // The pull toward the ideal distance is 20 times the gap per second, so a 0.1 gap closes
        // at 2 m/s while the input moves the player along the wall at 1.6.
        Vector3 finalMove = moveVector + (idealSurfacePos - currentPos) * 20f;
        cc.Move(finalMove * Time.deltaTime);

        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(-climbHit.normal), 10f * Time.deltaTime);

        // Blend climb animation values
        float climbFactor = Mathf.Abs(inputVert) + Mathf.Abs(inputHoriz);
        anim.SetBool(H_Grounded, false);
        anim.SetFloat(H_ClimbVertSpeed, Mathf.Max(0.2f, climbFactor));
        anim.SetFloat(H_Speed, (Mathf.Abs(inputVert) + Mathf.Abs(inputHoriz)) > 0.1f ? 1f : 0f);

        // Reached the ground while climbing down
        bool hasReachedTop = cc.isGrounded || (inputVert < 0f && ProbeGround(out RaycastHit safeHit, 0.1f));
        if (inputVert < 0f && hasReachedTop) {
            isClimbing = false;
            cc.enabled = true;
            _climbCooldown = 0.5f;
            currentState = TraversalState.Idle;
            anim.SetFloat(H_ClimbVertSpeed, 0f);
            return;
        }

        // Wall jump off the climb surface
        if (jumpPressed) {
            jumpBufferCounter = 0f;
            jumpPressed = false;
            isClimbing = false;
            cc.enabled = true;
            _climbCooldown = 0.5f;
            
            // Mild backward recoil to detach from wall while jumping
            velocity = (-transform.forward * 4.0f) + (Vector3.up * 6f);
            currentState = TraversalState.InAir;
            anim.SetFloat(H_ClimbVertSpeed, 0f);
            return;
        }
    }

    /// <summary>
    /// The flags and state are set before the first yield, so Update sees the hang in the same
    /// frame. The hang spot is radius + 0.05 out from the wall. The pipe estimate used for
    /// shimmying is taken after the player arrives.
    /// </summary>
    private IEnumerator AttachToLedge(Vector3 surface, Vector3 wallPt, Vector3 wallNorm)
    {
        isHanging    = true;
        isClimbing   = false;
        isGrounded   = false;
        currentState = TraversalState.LedgeHanging;
        hangSurface    = surface;
        hangWallNormal = wallNorm;
        jumpBufferCounter = 0f;
        jumpPressed = false;

        anim.SetBool(H_Grounded, false);
        anim.SetFloat(H_ClimbVertSpeed, 0f);
        transform.rotation = Quaternion.LookRotation(-wallNorm);

        // The hang puts the feet 2.0 below the ledge top, the same height that TryFindLedge scores
        // best, but never below a floor under the hang spot, as at a ledge only a metre high.
        float hangHeight = surface.y - 2f;
        Vector3 snapPos = wallPt + (wallNorm * (cc.radius + 0.05f));
        if (Physics.Raycast(new Vector3(snapPos.x, surface.y, snapPos.z), Vector3.down, out RaycastHit floorHit, 2f, groundLayer | climbableLayer, QueryTriggerInteraction.Ignore))
            hangHeight = Mathf.Max(hangHeight, floorHit.point.y);
        snapPos.y = hangHeight;

        float dist = Vector3.Distance(transform.position, snapPos);
        // A hang spot more than 1.5 away with a gear system present counts as a glove pull: the
        // gloves are consumed and the player is flown there over 0.2 s with the controller off.
        if (dist > 1.5f && ClimbingGearSystem.Instance != null) {
            // Fast snap jump towards ledge!
            ClimbingGearSystem.Instance.ConsumeGlueGloves();
            ClimbingGearSystem.Instance.UpdateVisualsPublic();

            cc.enabled = false;
            float snapTimer = 0f;
            Vector3 startP = transform.position;
            while(snapTimer < 0.2f) {
                snapTimer += Time.deltaTime;
                transform.position = Vector3.Lerp(startP, snapPos, snapTimer / 0.2f);
                yield return null;
            }
            transform.position = snapPos;
        } else {
            // Normal grab (CC disabled, parking exactly at snap position to avoid external shove)
            cc.enabled = false;
            transform.position = snapPos;
        }
        
        cc.enabled = true;

        RaycastHit circleInfo;
        if (Physics.Raycast(wallPt + (wallNorm * 0.1f), -wallNorm, out circleInfo, 2f, climbableLayer, QueryTriggerInteraction.Ignore)) {
            // Half the hit distance becomes the radius, and the centre is placed that far behind
            // the wall point at ledge-top height; without a hit, a radius of 0.3 is assumed.
            _pipeRadius = circleInfo.distance * 0.5f;
            _pipeCenter = wallPt - (wallNorm * _pipeRadius);
        } else {
            _pipeRadius = 0.3f;
            _pipeCenter = wallPt - (wallNorm * 0.3f);
        }
        _pipeCenter.y = surface.y;

        velocity = Vector3.zero;
        anim.SetTrigger(T_LedgeGrab);
        yield return null;
    }

    /// <summary>
    /// Falls straight down with zero velocity; ledge grabs are then blocked for 0.35 s and wall
    /// climbs for 0.5 s.
    /// </summary>
    private void DropFromLedge()
    {
        isHanging    = false;
        cc.enabled   = true;
        // After a drop, ledge grabs are blocked for 0.35 s and wall climbs for 0.5 s so the same
        // wall is not grabbed again at once.
        _ledgeGrabCooldown = 0.35f;
        _climbCooldown = 0.5f;
        velocity     = Vector3.zero;
        currentState = TraversalState.InAir;
    }

    /// <summary>
    /// Up or jump climbs onto the ledge, a firm downward push below −0.5 drops, and sideways input
    /// above 0.1 shimmies. The raw sideways value also feeds the hang-direction animation.
    /// </summary>
    private void HandleLedgeHang()
    {
        isGrounded = false;
        anim.SetBool(H_Grounded, false);

        // A glue-glove pull still carrying the player to the ledge has the controller off; input
        // waits until it has arrived.
        if (!cc.enabled) return;

        if (inputDir.y > 0.1f || jumpPressed) {
            jumpBufferCounter = 0f;
            jumpPressed = false;
            StartClimbUpFromHangSurface();
            return;
        }

        if (inputDir.y < -0.5f)
        {
            DropFromLedge();
            return;
        }

        float shimmyDir = inputDir.x;
        anim.SetFloat(H_HangDir, shimmyDir);

        if (Mathf.Abs(shimmyDir) > 0.1f)
        {
            currentState = TraversalState.LedgeShimmying;
            OrbitAroundPipe(shimmyDir);
        }
        else
        {
            currentState = TraversalState.LedgeHanging;
        }
    }

    /// <summary>
    /// Mantles from a climb when the wall is present at chest height (1.35) but gone at 1.95,
    /// nothing blocks at 2.85, and a walkable top lies 1.0 to 2.6 above the feet.
    /// </summary>
    private bool TryStartClimbUpFromCurrentWall(RaycastHit currentWall)
    {
        Vector3 lowerOrigin = transform.position + Vector3.up * 1.35f;
        Vector3 upperOrigin = transform.position + Vector3.up * 1.95f;
        Vector3 topOrigin = transform.position + Vector3.up * 2.85f;

        bool onClimbableWall = currentWall.collider != null;
        RaycastHit wallHit = currentWall;
        if (!onClimbableWall) {
            onClimbableWall = Physics.Raycast(lowerOrigin, transform.forward, out wallHit, 0.85f, climbableLayer, QueryTriggerInteraction.Ignore);
        }
        if (!onClimbableWall) return false;

        // A hit at 1.95 means the wall still continues above, so there is no edge to pull over
        // yet.
        bool upperBodyBlocked = Physics.Raycast(upperOrigin, transform.forward, 0.75f, climbableLayer, QueryTriggerInteraction.Ignore);
        bool topClear = !Physics.Raycast(topOrigin, transform.forward, 1.25f, climbableLayer | groundLayer, QueryTriggerInteraction.Ignore);
        if (upperBodyBlocked || !topClear) return false;

        Vector3 topSurface;
        if (!TryFindClimbUpSurface(wallHit.point, wallHit.normal, out topSurface)) return false;

        float heightAboveFeet = topSurface.y - transform.position.y;
        if (heightAboveFeet < 1.0f || heightAboveFeet > 2.6f) return false;

        hangSurface = topSurface;
        hangWallNormal = wallHit.normal;
        StartClimbUpFromHangSurface();
        return true;
    }

    /// <summary>
    /// Sweeps down from 1.15 above the wall point, pushed in over the top by clamp(max(pipe radius,
    /// controller radius) × 1.5, 0.25, 0.75). A controller radius of 0.5 gives 0.75.
    /// </summary>
    private bool TryFindClimbUpSurface(Vector3 wallPoint, Vector3 wallNormal, out Vector3 topPoint)
    {
        topPoint = Vector3.zero;
        Vector3 wallForward = -wallNormal;
        float probeForward = Mathf.Clamp(Mathf.Max(_pipeRadius, cc.radius) * 1.5f, 0.25f, 0.75f);
        Vector3 probeOrigin = wallPoint + wallForward * probeForward + Vector3.up * 1.15f;

        RaycastHit topHit;
        if (!Physics.SphereCast(probeOrigin, 0.16f, Vector3.down, out topHit, 1.75f, climbableLayer | groundLayer, QueryTriggerInteraction.Ignore)) return false;
        if (topHit.collider == null || topHit.transform.IsChildOf(transform)) return false;
        if (Vector3.Angle(topHit.normal, Vector3.up) > maxGroundAngle) return false;

        topPoint = topHit.point;
        return true;
    }

    private void StartClimbUpFromHangSurface()
    {
        // No climb-up starts while a vault or another climb-up is running, since both use the
        // Vaulting state.
        if (isVaulting || currentState == TraversalState.Vaulting) return;
        StopCoroutine("ClimbUpFromLedge");
        StartCoroutine(ClimbUpFromLedge());
    }

    /// <summary>
    /// Moves the player along a horizontal circle of radius pipe radius + controller radius + 0.05
    /// around the edge centre, then turns them to face the centre and updates the wall normal and
    /// the climb-up target.
    /// </summary>
    private void OrbitAroundPipe(float dir)
    {
        // The centre is moved to the player's height so the offset and the orbit stay horizontal.
        _pipeCenter.y = transform.position.y; 
        Vector3 offset = transform.position - _pipeCenter;
        offset.y = 0f;
        
        float currentAngle = Mathf.Atan2(offset.z, offset.x);
        float orbitRadius = _pipeRadius + cc.radius + 0.05f;
        
        // The angular step is dir × hangMoveSpeed / radius × dt. With pipe radius 0.3 and
        // controller radius 0.5 the orbit is 0.85, giving 2/0.85 ≈ 2.35 rad/s, about 0.039 rad per
        // frame at 60 fps.
        currentAngle += dir * (hangMoveSpeed / Mathf.Max(orbitRadius, 0.1f)) * Time.deltaTime;
        Vector3 nextPos = _pipeCenter + new Vector3(Mathf.Cos(currentAngle), 0f, Mathf.Sin(currentAngle)) * orbitRadius;
        nextPos.y = transform.position.y;
        
        cc.Move(nextPos - transform.position);

        // Rotate character facing directly onto wall center 
        Vector3 dirToCenter = _pipeCenter - transform.position;
        dirToCenter.y = 0f;
        if (dirToCenter.sqrMagnitude > 0.001f) {
            transform.rotation = Quaternion.LookRotation(dirToCenter);
        }

        // Maintain hangWallNormal accurately during orbital shimmying
        Vector3 radialDir = transform.position - _pipeCenter;
        radialDir.y = 0f;
        if (radialDir.sqrMagnitude > 0.001f) {
            radialDir.Normalize();
            hangWallNormal = radialDir;
            // hangSurface follows the orbit so that a climb-up started after shimmying lands on
            // the side now faced. It keeps its height, the ledge top.
            float ledgeTop = hangSurface.y;
            hangSurface = _pipeCenter + radialDir * Mathf.Max(0.05f, _pipeRadius);
            hangSurface.y = ledgeTop;
        }
    }

    /// <summary>
    /// Pulls the player onto hangSurface over 0.82 s. The Vaulting state and the isVaulting flag
    /// lock out locomotion and grab checks, and the animator is put straight into the climb state
    /// with any queued triggers cleared so none can cut in afterwards.
    /// </summary>
    private IEnumerator ClimbUpFromLedge()
    {
        isVaulting = true; // Reuse as climb up state flag
        isClimbing = false;
        isHanging = false;
        isGrounded = false;
        velocity = Vector3.zero;
        currentState = TraversalState.Vaulting; // Lock standard locomotion during climb

        anim.SetBool(H_Grounded, false);
        anim.SetFloat(H_ClimbVertSpeed, 0f);
        anim.ResetTrigger(T_Jump);
        anim.ResetTrigger(T_Land);
        anim.ResetTrigger(T_HardLand);
        anim.ResetTrigger(T_WallReach);
        anim.ResetTrigger(T_LedgeGrab);
        anim.ResetTrigger(T_LedgeClimb);
        anim.CrossFadeInFixedTime(S_LedgeClimbUp, 0.05f, 0, 0f);
        anim.Update(0f);

        Vector3 startPos = transform.position;
        Vector3 outward = -hangWallNormal;
        // If the wall normal is zero, the facing direction is used to aim over the edge.
        if (outward.sqrMagnitude < 0.001f) outward = transform.forward;
        outward.y = 0f;
        outward.Normalize();

        // The end point is past the edge by max(0.45, radius + 0.25) and 0.05 above the top; the
        // mid point is 45% of the way there plus 0.55 up, lifting the path over the lip.
        Vector3 endPos = hangSurface + (outward * Mathf.Max(0.45f, cc.radius + 0.25f)) + Vector3.up * 0.05f;
        Vector3 midPos = Vector3.Lerp(startPos, endPos, 0.45f) + Vector3.up * 0.55f;
        float duration = 0.82f;
        float elapsed = 0f;

        if (!cc.enabled) cc.enabled = true;

        while (elapsed < duration) {
            elapsed += Time.deltaTime;
            // SmoothStep eases both ends, so the player moves slowly at the start and finish; at
            // 0.41 s t is 0.5.
            float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
            Vector3 currentPos = Vector3.Lerp(Vector3.Lerp(startPos, midPos, t), Vector3.Lerp(midPos, endPos, t), t);
            cc.Move(currentPos - transform.position);
            yield return null;
        }

        if (!cc.enabled) cc.enabled = true;
        // After the path, the player is moved to the end point and then onto any ground found
        // within 0.35 extra probe reach, landing 0.03 above it.
        cc.Move(endPos - transform.position);
        RaycastHit landingHit;
        if (ProbeGround(out landingHit, 0.35f)) {
            cc.Move(Vector3.up * ((landingHit.point.y + 0.03f) - transform.position.y));
        }
        isVaulting = false;
        isGrounded = true;
        anim.SetBool(H_Grounded, true);
        // For 0.5 s after a climb-up (and after a climb-down, wall jump or drop), wall and ledge
        // detection are skipped so the wall just left is not grabbed again.
        _climbCooldown = 0.5f;
        currentState = TraversalState.Idle;
    }

    /// <summary>
    /// Locks into SlideUnder at a speed fixed now, from a run at 6.2 to 9.3 with a 1.5 boost, and
    /// shrinks the collider to crouch height.
    /// </summary>
    private void StartSlide()
    {
        isSliding    = true;
        currentState = TraversalState.SlideUnder;
        anim.SetTrigger(T_SlideEnter);
        slideTimer   = slideDuration;
        slideMoveSpeed = Mathf.Max(currentSpeed, runSpeed) * slideSpeedBoost;
        SetCrouchCollider(true);
    }

    /// <summary>
    /// Moves only along the facing at the fixed slide speed; velocity and gravity are not applied
    /// while in SlideUnder. A landing detected in CheckGrounded also ends the slide.
    /// </summary>
    private void HandleSlide()
    {
        slideTimer -= Time.deltaTime;
        cc.Move(transform.forward * slideMoveSpeed * Time.deltaTime);

        if (slideTimer <= 0f) EndSlide();
    }

    /// <summary>
    /// Setting currentSpeed to crouchSpeed (2) keeps it below the 3.9 slide threshold, so holding
    /// crouch does not start a new slide on the next frame.
    /// </summary>
    private void EndSlide()
    {
        isSliding    = false;
        currentState = TraversalState.Idle;
        anim.SetTrigger(T_SlideExit);
        currentSpeed  = crouchSpeed;
    }

    /// <summary>
    /// Only while airborne, free and off cooldown: the first rope collider within 0.6 of a point 1
    /// above the feet is grabbed, and the controller is switched off so the rope handler moves the
    /// transform.
    /// </summary>
    private void TryRopeGrab()
    {
        if (isGrounded || isHanging || isOnRope || _ropeGrabCooldown > 0f) return;
        if (ropeSwing == null) return;

        Collider[] ropes = Physics.OverlapSphere(transform.position + Vector3.up * 1f, 0.6f, ropeLayer, QueryTriggerInteraction.Ignore);
        if (ropes.Length > 0) {
            ropeSwing.AttachToRope(ropes[0].transform);
            isOnRope     = true;
            currentState = TraversalState.RopeSwinging;
            anim.SetTrigger(T_RopeGrab);
            cc.enabled   = false;
        }
    }

    /// <summary>
    /// The value UpdateSwing returns drives the swing-angle animation; a wanted jump lets go.
    /// </summary>
    private void HandleRopeSwing()
    {
        if (isOnRope && ropeSwing != null) {
            anim.SetFloat(H_RopeSwing, ropeSwing.UpdateSwing(inputDir.x, transform));
            if (jumpPressed) ReleaseRope();
        }
    }

    /// <summary>
    /// Switches the controller back on and takes the rope handler's release velocity as the new
    /// velocity for the standard loop to carry.
    /// </summary>
    public void ReleaseRope()
    {
        if (ropeSwing == null) return;
        ropeSwing.Release();
        isOnRope     = false;
        cc.enabled   = true;
        currentState = TraversalState.InAir;
        velocity     = ropeSwing.GetReleaseVelocity();
        // For 0.5 s the rope just let go of cannot be grabbed again while still within reach.
        _ropeGrabCooldown = 0.5f;
        anim.SetTrigger(T_RopeRelease);
    }

    public void RequestSlide()
    {
        if (isGrounded && !isSliding) StartSlide();
    }

    /// <summary>
    /// Same effect as a jump press: fills the buffer, so the jump happens once coyote or air-jump
    /// rules allow within 0.2 s.
    /// </summary>
    public void RequestJump()
    {
        jumpBufferCounter = jumpBufferTime;
    }

    /// <summary>
    /// Clears every traversal flag and any motion, restores the standing collider, returns the
    /// animator to the start of Locomotion, lets go of any rope, and forces grounded for 0.3 s.
    /// </summary>
    public void OnRespawn()
    {
        isClimbing = false;
        isHanging  = false;
        isVaulting = false;
        isSliding  = false;
        isCrouching= false;
        isOnRope   = false;
        
        currentState  = TraversalState.Idle;
        velocity      = Vector3.zero;
        currentSpeed  = 0f;

        cc.height = originalCCHeight;
        cc.center = originalCCCenter;
        cc.enabled = true;

        if (anim != null) {
            anim.ResetTrigger(T_Jump);
            anim.ResetTrigger(T_Vault);
            anim.ResetTrigger(T_LedgeGrab);
            anim.ResetTrigger(T_WallReach);
            anim.ResetTrigger(T_SlideEnter);
            
            anim.SetBool(H_Grounded, true);
            anim.SetFloat(H_Speed, 0f);
            anim.Play("Locomotion", 0, 0f); // Restore to standing Idle default
            anim.Update(0f);
        }

        if (ropeSwing != null) ropeSwing.Release();
        _respawnGroundLock = 0.3f; // Keep grounded briefly after respawn
    }

    /// <summary>
    /// Fixed animation speeds stand in for the real speed in the basic ground states; other states
    /// pass currentSpeed. The value is damped over 0.05 s to avoid jumps between them.
    /// </summary>
    private void UpdateAnimatorLocomotion()
    {
        float animSpeed = 0f;
        switch (currentState)
        {
            case TraversalState.Walking:   animSpeed = 3.5f; break;
            case TraversalState.Running:   animSpeed = 6.5f; break;
            case TraversalState.Sprinting: animSpeed = 9.0f; break;
            case TraversalState.Crouching: animSpeed = 0.5f; break;
            default:                        animSpeed = currentSpeed; break;
        }

        anim.SetFloat(H_Speed, animSpeed, 0.05f, Time.deltaTime);
        anim.SetBool(H_Grounded, isGrounded);
        anim.SetFloat(H_VertVel, velocity.y);
        anim.SetBool(H_Crouch, isCrouching);
    }

    /// <summary>
    /// Tests a capsule 0.45 to 1.35 above the feet against ground-layer colliders, and moves the
    /// player out of each one along the separation direction and distance that ComputePenetration
    /// reports.
    /// </summary>
    private void Depenetrate()
    {
        Vector3 checkPos = transform.position + Vector3.up * 0.9f;
        Collider[] overlaps = Physics.OverlapCapsule(checkPos + Vector3.up * 0.45f, checkPos - Vector3.up * 0.45f, cc.radius, groundLayer, QueryTriggerInteraction.Ignore);
        
        foreach (Collider col in overlaps) {
            Vector3 dir; float dist;
            if (Physics.ComputePenetration(cc, transform.position, transform.rotation, col, col.transform.position, col.transform.rotation, out dir, out dist)) {
                transform.position += dir * dist;
            }
        }
    }
}
