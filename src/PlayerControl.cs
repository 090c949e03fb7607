/*
 * Drives a first-person character through a CharacterController from Input System callbacks. The
 * On* handlers record input into shared fields (direction, the moveState flags, crouch_step,
 * velocity.z, look) and start animator blends. FixedUpdate applies gravity, settles a queued
 * sprint release and moves the controller at a speed picked from the pose flags. Ground contact
 * comes from a short downward box cast that runs again every time grounded is read. SetPlayer,
 * SetCamera and SetAnimator must supply the player object, its Player_Obj data, controller,
 * cameras and animator before movement, look or blends take effect, and most input is ignored
 * while GameManager reports Locked.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerControl : MonoBehaviour
{
    /// <summary>
    /// Static handle assigned in Start; with several instances, the last one to start wins.
    /// </summary>
    public static PlayerControl instance;
    private Player_Obj PO;
    private CharacterController Controller;

    // -------------------------------------------------------------------------

    [Header("Crouch Settings")]
    [SerializeField] private int crouchLayerIndex = 1;
    [Header("Assigments ------"), Space(20f)]
    [SerializeField] private GameObject Player;

    [Header("Camera Settings")]
    [SerializeField] private GameObject Camera;
    [SerializeField] private GameObject Camera_X;
    [SerializeField] private GameObject Camera_Y;

    [Header("Placement Settings"), Space(20f)]
    [SerializeField] private GameObject PlacementOrigin;

    [Space]
    [Header("Player Animator")]
    [SerializeField] private Animator animator;
    [SerializeField] private AnimationCurve crouchSpeedCurve;

    [Header("Lean Settings")]
    [SerializeField] AnimationCurve leanSpeedCurve;

    [Space(20f)]
    [Header("Player Status ------"), Space(20f)]
    [SerializeField] private Vector3 direction;
    /// <summary>
    /// x and y copy the move input while grounded; z holds the vertical speed that Gravity and
    /// OnJump update and MovingHandle applies as move.y.
    /// </summary>
    public Vector3 velocity;
    /// <summary>
    /// Displacement per second passed to Controller.Move; its horizontal part is only recomputed on
    /// the ground, so in the air the last grounded heading and speed carry on.
    /// </summary>
    public Vector3 move;
    /// <summary>
    /// Input scaled by sensitivity with the axes swapped: mouse.y carries horizontal input (yaw)
    /// and mouse.x carries vertical input (pitch).
    /// </summary>
    [SerializeField] private Vector3 mouse;
    /// <summary>
    /// Accumulated camera angles in degrees: x is pitch clamped to ±90, and y is unclamped yaw.
    /// </summary>
    [SerializeField] private Vector3 look;

    [SerializeField] private Vector2 debugScreenPos = new Vector2(20, 20);
    [Header("Debug ------")]
    [SerializeField] private bool debugMovement;
    /// <summary>
    /// Copies of the last grounded speed calculation, written only while debugMovement is on and
    /// shown by OnGUI.
    /// </summary>
    private float debugBaseSpeed;
    private float debugSprintFactor;
    private float debugFinalSpeed;

    [SerializeField] private PlayerMoveState moveState;
    /// <summary>
    /// Set when sprint is released in the air or while locked, so FixedUpdate drops Sprint only
    /// once the player is grounded and unlocked; a new sprint press clears it.
    /// </summary>
    private bool sprintReleaseQueued;

    private bool jumping;
    /// <summary>
    /// Seconds since take-off, passed to PO.Jump_Gravity and reset to 0 on landing.
    /// </summary>
    [SerializeField] float jumpTime;

    [SerializeField] bool _grounded;
    /// <summary>
    /// Crouch depth from 0 to PO.crouch_steps; for example, step 5 of 10 gives the crouch layer a
    /// target weight of 0.5.
    /// </summary>
    [SerializeField] private int crouch_step;
    private bool locked { get { return GameManager.instance.Locked; } set { } }
    private bool grounded
    {
        get
        {
            // BoxCast receives boxSize / 2, so the cast box measures 0.2 x 0.01 x 0.2.
            // Starting 0.02 up and sweeping 0.04 down, it reaches 0.02 below the pivot.
            Vector3 boxSize = new Vector3(0.2f, 0.01f, 0.2f);
            Vector3 origin = Player.transform.position + Vector3.up * 0.02f;
            Vector3 direction = Vector3.down;
            float maxDistance = 0.04f;

            RaycastHit hit;

            // Every read of grounded runs a new cast, so one FixedUpdate step can cast several
            // times; the result is also stored in _grounded for the Inspector.
            _grounded = Physics.BoxCast(origin, boxSize / 2f, direction, out hit, Quaternion.identity, maxDistance);
            return _grounded;
        }
    }
    private bool moving
    {
        get
        {
            // Only the input vector counts here, so a character still drifting on its stored move
            // is not moving.
            if (direction.x != 0 || direction.y != 0) return true;
            else return false;
        }
    }
    [SerializeField] float currentLeanValue = 0f;
    [SerializeField] private float speed;
    [SerializeField] private bool alt;

    /// <summary>
    /// Sprint is left out because it is a multiplier that combines with any pose.
    /// </summary>
    private const PlayerMoveState PoseMask = PlayerMoveState.Walk | PlayerMoveState.Crouch | PlayerMoveState.Crawl;

    /// <summary>
    /// Bit flags so that Sprint can combine with a pose; with no pose flag set, the pose falls back
    /// to the run speed.
    /// </summary>
    [Flags]
    public enum PlayerMoveState
    {
        None =  0,
        Walk =  1 << 0,
        Sprint =  1 << 1,
        Crouch =  1 << 2,
        Crawl =  1 << 3,
    }

    private bool Has(PlayerMoveState flag) => (moveState & flag) != 0;
    private void Add(PlayerMoveState flag) => moveState |= flag;
    private void Remove(PlayerMoveState flag) => moveState &= ~flag;
    private bool AnyPose => (moveState & PoseMask) != 0;
    /// <summary>
    /// Uses the same priority as MovingHandle: Crawl over Crouch over Walk, and Run when none is
    /// set.
    /// </summary>
    private string GetPoseString()
    {
        if (Has(PlayerMoveState.Crawl)) return "Crawl";
        if (Has(PlayerMoveState.Crouch)) return "Crouch";
        if (Has(PlayerMoveState.Walk)) return "Walk";
        return "Run";
    }

    #region Unity Triggers
    private void Start()
    {
        instance = this;
    }

    /// <summary>
    /// Gravity runs before MovingHandle so the move uses this step's vertical speed; inside
    /// FixedUpdate, Time.deltaTime returns the fixed step.
    /// </summary>
    private void FixedUpdate()
    {
        if (Player == null) return;

        float deltaTime = Time.deltaTime;


        if (jumping) jumpTime += deltaTime;

        Gravity();

        // Completes a sprint release that OnSprint queued while airborne or locked.
        if (sprintReleaseQueued && grounded && !locked && Has(PlayerMoveState.Sprint))
        {
            Remove(PlayerMoveState.Sprint);
            sprintReleaseQueued = false;
        }

        MovingHandle();
    }

    private void OnDrawGizmos()
    {
        if (Player == null) return;
        // Draw ray forward from Camera
        Gizmos.DrawRay(Camera.transform.position, Camera.transform.forward);
    }
    /// <summary>
    /// Draws a 260 by 260 panel at debugScreenPos; reading grounded here runs an extra box cast on
    /// every GUI event.
    /// </summary>
    private void OnGUI()
    {
        if (!debugMovement) return;

        Rect box = new Rect(debugScreenPos.x, debugScreenPos.y, 260, 260);
        GUI.Box(box, GUIContent.none);

        GUILayout.BeginArea(box);
        GUILayout.Label("<b>Movement Debug</b>");

        GUILayout.Label($"Grounded: {grounded}    Jumping: {jumping}");
        GUILayout.Label($"Moving: {moving}    Dir: {direction.x:0.00}, {direction.y:0.00}");

        GUILayout.Label($"Pose: {GetPoseString()}");
        GUILayout.Label($"Sprint: {(Has(PlayerMoveState.Sprint) ? "ON" : "off")}");
        GUILayout.Label($"BaseSpeed: {debugBaseSpeed:0.00}");
        GUILayout.Label($"SprintFactor: {debugSprintFactor:0.00}");
        GUILayout.Label($"FinalSpeed: {debugFinalSpeed:0.00}");

        GUILayout.Label($"Flags: {moveState}");
        GUILayout.EndArea();
    }
    #endregion

    /// <summary>
    /// Speed comes from the pose first, then a sprint multiplier, then jump; for example, speed_run
    /// 4, speed_sprint 6 and speed_crouch 2 give a factor of 1.5 and a crouch-sprint speed of 3.
    /// </summary>
    private void MovingHandle()
    {
        float deltaTime = Time.deltaTime;
        Transform player = Player.transform;
        if (grounded)
        {
            float baseSpeed = PO.speed_run;

            // 1) Pose sets your base speed (NO sprint here)
            if (Has(PlayerMoveState.Crawl))
                baseSpeed = PO.speed_crawl;
            else if (Has(PlayerMoveState.Crouch))
                baseSpeed = PO.speed_crouch;
            else if (Has(PlayerMoveState.Walk))
                baseSpeed = PO.speed_walk;

            // 2) Sprint is only a multiplier
            float sprintFactor = 1f;
            // The 0.01 check avoids dividing by a zero run speed, in which case the factor stays
            // 1.
            if (Has(PlayerMoveState.Sprint) && PO.speed_run > 0.01f)
                sprintFactor = PO.speed_sprint / PO.speed_run;

            float finalSpeed = baseSpeed * sprintFactor;
            speed = finalSpeed;

            // Without input the jump speed has no horizontal effect, because move scales with
            // direction, which is zero.
            if (moving && jumping) speed += PO.speed_jump;
            else if (jumping) speed = PO.speed_jump;

            velocity.x = direction.x;
            velocity.y = direction.y;

            move = (player.right * velocity.x * speed)
                 + (player.forward * velocity.y * speed);

            if (debugMovement)
            {
                debugBaseSpeed = baseSpeed;
                debugSprintFactor = sprintFactor;
                debugFinalSpeed = finalSpeed;
            }
        }

        // Vertical speed is applied on the ground and in the air alike, outside the grounded
        // block.
        move.y = velocity.z;
        Controller.Move(move * deltaTime);
    }

    // Assign functions from player input handler
    public void OnMove(InputAction.CallbackContext context)
    {
        // On release, canceled reads a zero vector, which stops movement, locked or not.
        if (!context.performed && !context.canceled) return;
        if (locked && context.performed) return;

        Vector2 dir = context.ReadValue<Vector2>();
        direction.x = dir.x;
        direction.y = dir.y;
    }

    public void OnWalk(InputAction.CallbackContext ctx)
    {
        if (!ctx.performed && !ctx.canceled) return;
        // Only the press is ignored in the air or while locked; the release always goes through.
        if (ctx.performed && (!grounded || locked)) return;

        if (ctx.performed)
        {
            // Walk is not added over Crouch or Crawl; pressing either of those already removed
            // Walk.
            if (Has(PlayerMoveState.Crouch) || Has(PlayerMoveState.Crawl)) return;
            Add(PlayerMoveState.Walk);
        }
        else if (ctx.canceled)
        {
            Remove(PlayerMoveState.Walk);
        }
    }
    public void OnCrouch(InputAction.CallbackContext ctx)
    {
        // Only presses are gated by ground and lock, so a release always stands the player up;
        // phases other than performed and canceled fall through both branches.
        if (PO == null || (ctx.performed && (!grounded || locked))) return;

        if (ctx.performed)
        {
            Remove(PlayerMoveState.Walk);
            Add(PlayerMoveState.Crouch);

            if (crouch_step == 0) crouch_step = 5; // Only set default if starting fresh

            // For example, a fresh press with PO.crouch_steps of 10 targets a weight of 5/10 =
            // 0.5.
            float targetWeight = (float)crouch_step / PO.crouch_steps;
            currentCrouchTask = UpdateCrouchLayerWeightAsync(targetWeight);
        }
        else if (ctx.canceled)
        {
            Remove(PlayerMoveState.Crouch);
            crouch_step = 0; // Reset to 0 when stopping crouch

            float targetWeight = (float)crouch_step / PO.crouch_steps;
            currentCrouchTask = UpdateCrouchLayerWeightAsync(targetWeight);
        }
    }
    /// <summary>
    /// Scrolling down (negative y) deepens the crouch and scrolling up lifts it, within
    /// 0..PO.crouch_steps. It changes only the layer weight, not the Crouch flag, so speed is
    /// unaffected, and a zero scroll still restarts a blend toward the current step.
    /// </summary>
    public async void OnCrouchAdjust(InputAction.CallbackContext context)
    {
        if (locked || PO == null) return;

        Vector2 scrollInput = context.ReadValue<Vector2>();
        float scrollDelta = -scrollInput.y; // Y-axis for scroll input

        if (Mathf.Abs(scrollDelta) > 0.01f)
        {
            await Task.Yield();

            // Update crouch step based on scroll direction
            if (scrollDelta > 0)
            {
                crouch_step++;
            }
            else if (scrollDelta < 0)
            {
                crouch_step--;
            }

            crouch_step = Mathf.Clamp(crouch_step, 0, PO.crouch_steps);
        }

        float targetWeight = (float)crouch_step / PO.crouch_steps;

        if (currentCrouchTask != null && !currentCrouchTask.IsCompleted)
        {
            // Task will continue in background, new task will override
        }

        currentCrouchTask = UpdateCrouchLayerWeightAsync(targetWeight);
    }

    private void UpdateCrouchLayerWeight()
    {
        if (animator == null || PO == null) return;

        // Calculate normalized crouch value: (offset - min) / (max - min)
        // Since min is 0, this simplifies to: offset / max
        float crouchValue = (float)crouch_step / PO.crouch_steps;

        animator.SetLayerWeight(crouchLayerIndex, crouchValue);
    }

    /// <summary>
    /// Blends the crouch layer from its live weight to targetWeight over the time of the curve's
    /// last key, using the curve's value at each frame as the lerp factor. Starting from the
    /// animator's current weight lets a new blend pick up from wherever an earlier one got to.
    /// Mathf.Lerp clamps the factor, so curve values outside 0..1 are clipped.
    /// </summary>
    private async Task UpdateCrouchLayerWeightAsync(float targetWeight)
    {
        if (animator == null || crouchSpeedCurve == null || PO == null) return;

        float startWeight = animator.GetLayerWeight(crouchLayerIndex);
        // Requires at least one key in the curve; the last key's time is the blend length in
        // seconds.
        float duration = crouchSpeedCurve.keys[crouchSpeedCurve.length - 1].time;
        float time = 0f;

        while (time < duration)
        {
            time += Time.deltaTime;

            // Get the curve's output to use as interpolation factor
            float curveFactor = crouchSpeedCurve.Evaluate(time);

            float progress = Mathf.Clamp01(time / duration);

            // Use the curve value to drive the lerp factor
            float interpolatedWeight = Mathf.Lerp(startWeight, targetWeight, curveFactor);

            animator.SetLayerWeight(crouchLayerIndex, interpolatedWeight);
            await Task.Yield();
        }

        // Ensure final value is set
        animator.SetLayerWeight(crouchLayerIndex, targetWeight);
    }

    private Task currentCrouchTask;
    private Task currentLeanTask;

    /// <summary>
    /// On press, Crawl replaces Walk; on release, Crawl is removed. Crouch is left as set, and
    /// Crawl outranks it when speed is chosen.
    /// </summary>
    public void OnCrawl(InputAction.CallbackContext context)
    {
        if (context.performed && (!grounded || locked)) return;

        if (context.performed)
        {
            Remove(PlayerMoveState.Walk);
            Add(PlayerMoveState.Crawl);
        }
        else if (context.canceled)
        {
            Remove(PlayerMoveState.Crawl);
        }
    }
    /// <summary>
    /// Sprint is a flag on top of the pose: a release on the ground removes it at once, and
    /// otherwise it is queued for FixedUpdate.
    /// </summary>
    public void OnSprint(InputAction.CallbackContext context)
    {
        if (context.performed)
        {
            if (!grounded || locked) return;

            // Only the stored step changes here; no crouch blend starts, so the animator weight
            // stays as it is until the next crouch input.
            crouch_step = 1;
            Add(PlayerMoveState.Sprint);

            sprintReleaseQueued = false;
        }
        else if (context.canceled)
        {
            sprintReleaseQueued = true;

            if (grounded && !locked && Has(PlayerMoveState.Sprint))
            {
                Remove(PlayerMoveState.Sprint);
                sprintReleaseQueued = false;
            }
        }
    }
    /// <summary>
    /// The lean value is read on press and on release, where it reads 0, so letting go blends the
    /// lean back to zero.
    /// </summary>
    public void OnLean(InputAction.CallbackContext context)
    {
        if (locked || PO == null) return;

        if (context.performed || context.canceled)
        {
            float targetLean = context.ReadValue<float>();

            if (currentLeanTask != null && !currentLeanTask.IsCompleted)
            {
                // Task will continue in background, new task will override
            }

            currentLeanTask = UpdateLeanLayerAsync(targetLean);
        }
    }
    /// <summary>
    /// Starts from currentLeanValue rather than the animator and updates that field every frame, so
    /// a later lean starts from where this one got to.
    /// </summary>
    private async Task UpdateLeanLayerAsync(float targetLean)
    {
        if (animator == null || leanSpeedCurve == null) return;

        float startLean = currentLeanValue;
        float duration = leanSpeedCurve.keys[leanSpeedCurve.length - 1].time;
        float time = 0f;

        while (time < duration)
        {
            time += Time.deltaTime;
            float curveFactor = leanSpeedCurve.Evaluate(time);
            float interpolatedLean = Mathf.Lerp(startLean, targetLean, curveFactor);

            animator.SetFloat("Lean", interpolatedLean);
            currentLeanValue = interpolatedLean;

            await Task.Yield();
        }

        // Ensure final value is set
        animator.SetFloat("Lean", targetLean);
        currentLeanValue = targetLean;
    }

    public void OnLook(InputAction.CallbackContext context)
    {
        if (alt) return;
        if (Camera_X == null || Camera_Y == null) return;
        if (locked) return;

        // ControlManager.instance must exist; its sensitivities scale the raw delta on each axis.
        InputSettings set = ControlManager.instance.Settings;
        Vector2 Input = context.ReadValue<Vector2>();
        mouse.y = Input.x * set.CameraSensX;
        mouse.x = Input.y * set.CameraSensY;

        // Update vertical look rotation
        look.x -= mouse.x; // Vertical look
        look.x = Mathf.Clamp(look.x, -90f, 90f); // Clamp to prevent over-rotation
        look.y += mouse.y; // Horizontal look

        float currentXRotation = Camera_X.transform.localRotation.x;
        currentXRotation = Mathf.Clamp(currentXRotation, -90f, 90f);

        float currentYRotation = Camera_Y.transform.localRotation.y;
        // Pitch goes on Camera_X and yaw on Camera_Y, each as a full local rotation rebuilt from
        // the look totals.
        Camera_X.transform.localRotation = Quaternion.Euler(look.x, 0f, 0f);
        Camera_Y.transform.localRotation = Quaternion.Euler(0f, look.y, 0f);
    }

    /// <summary>
    /// Sets the upward speed to PO.jump_height; Gravity then bends it down with
    /// PO.Jump_Gravity(jumpTime) and ends the jump on landing.
    /// </summary>
    public void OnJump(InputAction.CallbackContext context)
    {
        if (!context.performed) return;
        if (!grounded || locked) return;

        velocity.z = PO.jump_height;
        crouch_step = 1;
        jumping = true;
    }
    /// <summary>
    /// Holding alt shows the cursor and blocks OnLook, and releasing it hides the cursor again;
    /// both are skipped while UIManager reports the UI in use.
    /// </summary>
    public void OnAlt(InputAction.CallbackContext context)
    {
        if (UIManager.instance.InUse()) return;
        if (context.performed)
        {
            MouseUtility.EnsureMouseVisible();
            alt = true;
        }
        else if (context.canceled)
        {
            MouseUtility.EnsureMouseHidden();
            alt = false;
        }
    }

    /// <summary>
    /// While jumping in the air, the jump-scaled gravity and the normal gravity are both added each
    /// step. On the ground without a jump, vertical speed is pinned to gravity to hold the
    /// controller down. The final clamp caps falling speed, so with gravity at -9.81 velocity.z
    /// never drops below -9.81.
    /// </summary>
    private void Gravity()
    {
        float gravity = GameManager.instance.gravity; // e.g. -9.81
        float deltaTime = Time.deltaTime;

        if (jumping)
        {
            // Apply jump modifier (your Jump_Gravity curve or function)
            velocity.z += gravity * PO.Jump_Gravity(jumpTime) * deltaTime;
        }

        // If grounded and not jumping, reset vertical velocity
        if (grounded && !jumping)
        {
            velocity.z = gravity; // downward force to keep grounded
        }
        // Apply normal gravity when not grounded
        else if (!grounded) velocity.z += gravity * deltaTime;

        // Exit jump once it comes down onto the ground (on the take-off step it is still grounded)
        if (jumping && grounded && velocity.z <= 0f)
        {
            jumping = false;
            jumpTime = 0f;
        }

        // Enforce terminal velocity
        if (velocity.z < gravity) velocity.z = gravity;
    }
    #region Editor Visuals
    /// <summary>
    /// Draws the box that the grounded cast sweeps, centred half the cast distance below its start.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (Player == null) return;

        Vector3 boxSize = new Vector3(0.2f, 0.01f, 0.2f);
        Vector3 origin = Player.transform.position + Vector3.up * 0.02f; // lift it a bit off the ground
        Vector3 direction = Vector3.down;
        float maxDistance = 0.04f;

        Gizmos.color = Color.cyan;

        // Draw box from bottom center
        Gizmos.matrix = Matrix4x4.TRS(origin, Quaternion.identity, Vector3.one);
        Gizmos.DrawWireCube(Vector3.down * maxDistance / 2f, boxSize); // half-down from origin
    }
    #endregion

    #region Public Settings
    /// <summary>
    /// Must run before FixedUpdate can move anything, because MovingHandle needs Player, PO and
    /// Controller together.
    /// </summary>
    internal void SetPlayer(GameObject player, Player_Obj po, GameObject viewPoint, CharacterController controller)
    {
        Player = player;
        PO = po;
        Controller = controller;
    }
    /// <summary>
    /// Camera is used for the forward gizmo ray, and Camera_X and Camera_Y receive pitch and yaw
    /// from OnLook.
    /// </summary>
    internal void SetCamera(GameObject camera, GameObject cameraX, GameObject cameraY)
    {
        Camera = camera;
        Camera_X = cameraX;
        Camera_Y = cameraY;
    }
    internal void SetPlacement(GameObject placement)
    {
        PlacementOrigin = placement;
    }
    internal void SetAnimator(Animator animator)
    {
        this.animator = animator;
    }
    #endregion

    #region Debug Module
    /// <summary>
    /// Turns the OnGUI panel and the debug speed copies on or off.
    /// </summary>
    public void Debug(bool enable)
    {
        debugMovement = enable;
    }
    #endregion
}
