/*
 * Drives a first-person physics character. Input callbacks store the player's intent to move,
 * look, slide and jump. Update turns the camera, starts slide coroutines, plays footsteps and
 * refreshes the HUD, while FixedUpdate turns movement intent into an acceleration that ApplyForce
 * caps by speed. The touching set, filled by collision callbacks, is the grounded state; those
 * callbacks also record the lowest contact's normal for slope projection and jumps. The player
 * starts kinematic with won set, so it stays frozen and ignores input until DoReset; Win freezes
 * input again and hands the time and top speed to the name prompt or scoreboard.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Random = UnityEngine.Random;

// ReSharper disable once CheckNamespace
public class PlayerController : MonoBehaviour
{
    [SerializeField]
    private float forwardAcceleration = 1.0f;

    [SerializeField]
    private float lateralAcceleration = 0.5f;

    [SerializeField]
    private float deceleration = 1.0f;
    
    [SerializeField]
    private float speedCap = 7;

    /// <summary>
    /// Blends full speed (0) with speed along the push direction (1) when measuring how close the
    /// player is to speedCap.
    /// </summary>
    [SerializeField]
    private float projectedMagnitudeWeight = 0.5f;

    /// <summary>
    /// Shapes the cap falloff: acceleration is scaled by 1 - (speed / speedCap) ^ exponent.
    /// </summary>
    [SerializeField]
    private float accelerationExponent = 1f;
    
    /// <summary>
    /// With no input, braking acceleration is horizontal speed divided by this; 0 turns braking
    /// off.
    /// </summary>
    [SerializeField]
    private float counterSteerQuotient = 1;

    /// <summary>
    /// Horizontal speed below which no-input braking stops.
    /// </summary>
    [SerializeField]
    private float counterSteerThreshold = 0.5f;

    /// <summary>
    /// Multiplies the landing impulse when touching down from the air while sliding.
    /// </summary>
    [SerializeField]
    private float slideLandBoost = 1.5f;
    
    /// <summary>
    /// Velocity multiplier applied once when a slide starts on the ground.
    /// </summary>
    [SerializeField]
    private float slideStartBoost = 1.2f;

    /// <summary>
    /// Slope in degrees above which the push is scaled by arialMult.
    /// </summary>
    [SerializeField]
    private float groundMaxSlope = 60;

    /// <summary>
    /// Scales acceleration on slopes steeper than groundMaxSlope, in the air and while sliding.
    /// </summary>
    [SerializeField]
    private float arialMult;

    [SerializeField]
    private float jumpCooldown = 0.1f;

    [SerializeField]
    private float jumpForce = 10;
    
    /// <summary>
    /// Weight of world up added to the ground normal to form the jump direction.
    /// </summary>
    [SerializeField]
    private float jumpVerticalBonus = 1;

    [SerializeField]
    private PhysicsMaterial runningMat;

    [SerializeField]
    private PhysicsMaterial slidingMat;

    /// <summary>
    /// Seconds after entering a slide before another slide change may start.
    /// </summary>
    [SerializeField]
    private float timeIntoSlide;

    /// <summary>
    /// Seconds the capsule takes to grow back from slidingHeight to height 1.
    /// </summary>
    [SerializeField]
    private float timeOutOfSlide;

    [SerializeField]
    private float slidingHeight;

    [SerializeField]
    private TextMeshProUGUI velocityText;

    [SerializeField]
    private TextMeshProUGUI groundedText;

    [SerializeField]
    private TextMeshProUGUI angleText;

    [SerializeField]
    private TextMeshProUGUI timerText;

    /// <summary>
    /// Ground distance covered between footstep sounds.
    /// </summary>
    [SerializeField]
    private float distanceBetweenSteps;

    [SerializeField]
    private AudioClip[] steps;

    [SerializeField]
    private AudioClip[] landing;

    [SerializeField]
    private AudioClip[] jump;

    [SerializeField]
    private AudioSource slideAudio;

    /// <summary>
    /// Speed at which the slide sound reaches full volume.
    /// </summary>
    [SerializeField]
    private float slideMaxVolumeAt;

    [SerializeField]
    private SetName setName;

    [SerializeField]
    private Scoreboard scoreboard;
    
    // the player collider
    private CapsuleCollider col;
    // the player rigidbody
    private Rigidbody rb;
    // the player camera
    private Camera cam;
    // the audio source for footsteps etc
    private AudioSource aud;
    // the player wants to move in this direction
    private Vector2 move;
    // the player wants to pitch and yaw by this amount
    private Vector2 look;
    // whether to slide (was holding crouch last frame)
    private bool wantSlide;

    // where the camera is vertically
    private float camClamp;
    // the height of the ground in the direction of our input (ish)
    private float groundHeight;
    // the normal of the ground in the direction of our input as a unit vector
    private Vector3 groundNormal;
    // jumping has a cooldown
    private float jumpAfter;
    // hashset of stuff we're touching (represents grounded state)
    private HashSet<Collider> touching = new HashSet<Collider>();
    // whether sliding
    private bool sliding;
    // whether in the process of (un)sliding
    private bool slideTransition;
    // distance until next footstep
    private float distanceTilStep;
    private float slidePos;
    // begin time
    private float startTime;
    /// <summary>
    /// Spawn position and camera rotation that DoReset restores.
    /// </summary>
    private Vector3 startPos;
    private Quaternion startRot;
    
    /// <summary>
    /// Highest speed in m/s since the last reset.
    /// </summary>
    [HideInInspector]
    public float topSpeed;
    /// <summary>
    /// Run time in whole milliseconds, set by Win.
    /// </summary>
    [HideInInspector]
    public long tookMs;

    /// <summary>
    /// True before the first reset and after finishing; input callbacks and top-speed tracking skip
    /// while it is set.
    /// </summary>
    private bool won;
    /// <summary>
    /// OnLook scales look input by (sensitivity + 0.5) cubed.
    /// </summary>
    [HideInInspector]
    public float sensitivity;

    private void Start()
    {
        // A random positive id is made once and then reused as the scoreboard uid.
        if (!PlayerPrefs.HasKey("uid"))
        {
            PlayerPrefs.SetInt("uid", Random.Range(1, int.MaxValue));
        }
        col = GetComponentInChildren<CapsuleCollider>();
        col.material = runningMat;
        rb = col.attachedRigidbody;
        cam = GetComponentInChildren<Camera>();
        // Pitch is tracked separately from the euler angles so it can be clamped to ±89 degrees
        // without wrapping; DeltaAngle turns an upward 355 into -5.
        camClamp = Mathf.DeltaAngle(0, cam.transform.rotation.eulerAngles.x);
        aud = GetComponentInChildren<AudioSource>();
        distanceTilStep = distanceBetweenSteps;
        startTime = Time.time;
        startPos = transform.position;
        startRot = cam.transform.rotation;
        // Starting as won and kinematic keeps the player frozen and deaf to input until DoReset
        // runs.
        won = true;
        rb.isKinematic = true;
    }

    private void FixedUpdate()
    {
        // Top speed only counts during a run.
        if (!won)
        {
            topSpeed = Mathf.Max(topSpeed, rb.linearVelocity.magnitude);
        }
        // Cleared each physics step so the collision callbacks that follow record the lowest
        // contact afresh.
        groundHeight = float.PositiveInfinity;
        
        var direction = new Vector3(move.x, 0, move.y);
        float acceleration;
        if (direction == Vector3.zero)
        {
            // A slide with no input keeps its momentum.
            if (sliding)
            {
                return; // just slide
            }
            // No input brakes against horizontal velocity: at 4 m/s with quotient 1, acceleration
            // is 4 toward a stop.
            direction = -rb.linearVelocity;
            direction.y = 0;
            if (direction.magnitude < counterSteerThreshold || counterSteerQuotient == 0)
            {
                return; // close enough to zero
            }
            acceleration = direction.magnitude / counterSteerQuotient;
            direction.Normalize();
        }
        else
        {
            direction.Normalize();
            float mult = 0;
            if (direction.z > 0)
            {
                mult = forwardAcceleration;
            } else if (direction.z < 0)
            {
                mult = deceleration;
            }
            // Pure forward or back uses forwardAcceleration or deceleration; sideways input blends
            // toward lateralAcceleration by the square root of |x|, so a diagonal (x about 0.707)
            // is about 84% lateral.
            acceleration = Mathf.Lerp(mult, lateralAcceleration, Mathf.Sqrt(Mathf.Abs(direction.x)));
            // Only the camera's yaw is applied, so pitching the view doesn't tilt the push.
            direction = Quaternion.Euler(0, cam.transform.rotation.eulerAngles.y, 0) * direction;
        }

        ApplyForce(direction, acceleration);
    }

    /// <summary>
    /// Flattens the push onto the ground, or onto the horizontal when airborne, then scales it by
    /// how far below speedCap the speed is and adds it as an acceleration.
    /// </summary>
    private void ApplyForce(Vector3 direction, float acceleration)
    {
        // Stays 90 in the air, above the default groundMaxSlope of 60, so air control takes
        // arialMult.
        var angle = 90f;
        if (Grounded())
        {
            direction = Vector3.ProjectOnPlane(direction, groundNormal);
            // Steepness of the projected push from horizontal; uphill and downhill of equal slope
            // give the same value.
            angle = Mathf.Abs(Vector3.Angle(direction, Vector3.up) - 90);
        }
        else
        {
            direction.y = 0;
        }
        angleText.text = $"Angle: {angle}";
        direction.Normalize();
        var projected = Vector3.Project(rb.linearVelocity, direction);
        var mag = Mathf.Lerp(rb.linearVelocity.magnitude, projected.magnitude, projectedMagnitudeWeight);
        // With speedCap 7 and exponent 1, mag 3.5 halves the acceleration; mag 7 or more makes it
        // zero or negative, which the check below drops.
        acceleration *= 1 - Mathf.Pow(mag / speedCap, accelerationExponent);
        if (acceleration > 0)
        {
            if (angle > groundMaxSlope || sliding)
            {
                acceleration *= arialMult;
            }
            rb.AddForce(direction * acceleration, ForceMode.Acceleration);
        }
    }

    private void Update()
    {
        MoveCamera();
        // A new slide change waits until the running transition coroutine ends.
        if (!slideTransition)
        {
            if (!sliding && wantSlide)
            {
                StartCoroutine(EnterSlide());
            } else if (sliding && !wantSlide)
            {
                StartCoroutine(ExitSlide());
            }
        }

        var grounded = Grounded();
        if (grounded)
        {
            if (!sliding)
            {
                // Steps are spaced by distance: at 5 m/s with 2 m between steps, one plays every
                // 0.4 s, and the leftover carries over.
                distanceTilStep -= rb.linearVelocity.magnitude * Time.deltaTime;
                if (distanceTilStep < 0)
                {
                    distanceTilStep += distanceBetweenSteps;
                    aud.PlayOneShot(steps[Random.Range(0, steps.Length)]);
                }
            }
            else
            {
                // Volume rises linearly with speed until slideMaxVolumeAt.
                slideAudio.volume = Mathf.Clamp01(rb.linearVelocity.magnitude / slideMaxVolumeAt);
            }
        }
        else
        {
            slideAudio.volume = 0;
        }
        
        velocityText.text = $"Velocity: {rb.linearVelocity.magnitude} m/s";
        groundedText.text = $"Grounded: {grounded}";
        
        var secs = Time.time - startTime;
        var mins = Mathf.FloorToInt(secs / 60);
        // For example, 75.456 s shows as 1:15.46.
        var round = (secs % 60).ToString("00.00");
        timerText.text = $"{mins}:{round}";
    }

    /// <summary>
    /// Pitch accumulates in camClamp and is clamped to plus or minus 89 degrees so the view can't
    /// flip over; yaw is added straight onto the euler y.
    /// </summary>
    private void MoveCamera()
    {
        // Subtracted so that upward input lowers euler x, which pitches the camera up.
        camClamp -= look.y;
        camClamp = camClamp switch
        {
            > 89f => 89f,
            < -89f => -89f,
            _ => camClamp
        };
        var euler = cam.transform.eulerAngles;
        euler.x = camClamp;
        euler.y += look.x;
        cam.transform.eulerAngles = euler;
    }

    private void OnCollisionEnter(Collision collision)
    {
        // Read before the update so a landing from the air can be told apart from contact while
        // already grounded.
        var oldGrounded = Grounded();
        OnCollisionStay(collision); // just to update grounded state immediately
        // Adds back the negated contact impulse with its part along groundNormal removed, boosted
        // by slideLandBoost on a sliding landing.
        var force = -collision.impulse;
        force = Vector3.ProjectOnPlane(force, groundNormal);
        if (!oldGrounded && sliding)
        {
            force *= slideLandBoost;
        }
        rb.AddForce(force, ForceMode.Impulse);
    }

    private void OnCollisionStay(Collision collision)
    {
        // While the jump cooldown runs, contacts are ignored so the surface just left can't
        // reground the player.
        if (Time.time < jumpAfter)
        {
            // last jump not over yet
            return;
        }
        if (touching.Count == 0)
        {
            // jumping onto ground, play landing audio
            aud.PlayOneShot(landing[Random.Range(0, landing.Length)]);
        }
        // The set holds each collider once, however often it reports.
        touching.Add(collision.collider);
        for (int i = 0; i < collision.contactCount; i++)
        {
            var c = collision.GetContact(i);
            // The lowest contact point this step supplies groundNormal.
            if (c.point.y < groundHeight)
            {
                groundHeight = c.point.y;
                groundNormal = c.normal;
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        touching.Remove(other);
    }

    /// <summary>
    /// Switches to the sliding material and short capsule at once, adds a one-off boost if
    /// grounded, then holds slideTransition for timeIntoSlide seconds.
    /// </summary>
    private IEnumerator EnterSlide()
    {
        slideTransition = true;
        col.material = slidingMat;
        sliding = true;
        col.height = slidingHeight;
        // Keeps the capsule's upper end at local y 0.5: height 0.4 gives center 0.3, spanning 0.1
        // to 0.5.
        col.center = new Vector3(0, 0.5f - slidingHeight / 2f, 0);
        if (Grounded())
        {
            // A change of v times (boost - 1) scales velocity by slideStartBoost, so 10 m/s
            // becomes 12 at 1.2.
            rb.AddForce(rb.linearVelocity * (slideStartBoost - 1), ForceMode.VelocityChange);
            slideAudio.volume = Mathf.Clamp01(rb.linearVelocity.magnitude / slideMaxVolumeAt);
        }
        yield return new WaitForSeconds(timeIntoSlide);
        slideTransition = false;
    }

    /// <summary>
    /// Restores the running material at once, then grows the capsule back to height 1 over
    /// timeOutOfSlide seconds, one step per physics update.
    /// </summary>
    private IEnumerator ExitSlide()
    {
        slideTransition = true;
        col.material = runningMat;
        var start = Time.fixedTime;
        float pos;
        do
        {
            yield return new WaitForFixedUpdate();
            pos = (Time.fixedTime - start) / timeOutOfSlide;
            pos = Mathf.Clamp01(pos);
            var h = Mathf.Lerp(slidingHeight, 1, pos);
            col.height = h;
            col.center = new Vector3(0, 0.5f - h / 2f, 0);
            // Sliding ends halfway through the regrow, so running acceleration and footsteps
            // return before full height.
            if (pos >= 0.5f)
            {
                sliding = false;
                slideAudio.volume = 0;
            }
        } while (pos < 1);
        slideTransition = false;
    }
    

    private bool Grounded()
    {
        // Any touched collider counts, with no check of its angle.
        return touching.Count != 0;
    }

    public void OnMove(InputAction.CallbackContext ctx)
    {
        if (won) return;
        move = ctx.ReadValue<Vector2>();
    }
    
    public void OnLook(InputAction.CallbackContext ctx)
    {
        if (won) return;
        // A sensitivity of 0.5 gives factor 1, 0 gives 0.125 and 1 gives 3.375.
        look = ctx.ReadValue<Vector2>() * Mathf.Pow(sensitivity + 0.5f, 3);
    }

    public void OnJump(InputAction.CallbackContext ctx)
    {
        // Acts only on press, while grounded, after the cooldown and during a run.
        if (!ctx.ReadValueAsButton() || !Grounded() || !(Time.time > jumpAfter) || won) return;
        // Clearing the set makes the player airborne at once; OnCollisionStay won't refill it
        // until jumpAfter.
        touching.Clear();
        aud.PlayOneShot(jump[Random.Range(0, jump.Length)]);
        // Surfaces steeper than 45 degrees also get a push along the camera's view.
        if (Vector3.Angle(groundNormal, Vector3.up) > 45f)
        {
            rb.AddForce(cam.transform.forward * jumpForce, ForceMode.VelocityChange);
        }
        // Flat ground with bonus 1 gives a jump straight up; a vertical wall gives one 45 degrees
        // out and up.
        rb.AddForce((groundNormal + Vector3.up * jumpVerticalBonus).normalized * jumpForce, ForceMode.VelocityChange);
        jumpAfter = Time.time + jumpCooldown;
    }

    public void OnSlide(InputAction.CallbackContext ctx)
    {
        if (won) return;
        wantSlide = ctx.ReadValueAsButton();
    }

    public void OnReset(InputAction.CallbackContext ctx)
    {
        // Ignored in the first second of a run and while the name prompt is open.
        if (!(ctx.ReadValueAsButton() && Time.time - startTime > 1f) || setName.PreventReset()) return;
        DoReset();
        scoreboard.DoReset();
    }

    public void DoReset()
    {
        startTime = Time.time;
        rb.position = startPos;
        // Adding the negated velocity as a VelocityChange brings it to zero.
        rb.AddForce(-rb.linearVelocity, ForceMode.VelocityChange);
        rb.PublishTransform();
        cam.transform.rotation = startRot;
        // Pitch is resynced from the restored rotation so MoveCamera doesn't snap back to the old
        // pitch.
        camClamp = Mathf.DeltaAngle(0, startRot.eulerAngles.x);
        won = false;
        topSpeed = 0;
        Cursor.lockState = CursorLockMode.Locked;
        timerText.gameObject.SetActive(true);
        rb.isKinematic = false;
    }

    public void Win()
    {
        // Only the first goal touch per run counts.
        if (won) return;
        won = true; //disable controls!
        // Rounded up: 12.3401 s gives 12341 ms.
        tookMs = Mathf.CeilToInt((Time.time - startTime) * 1000);
        wantSlide = false;
        // With stored input cleared, FixedUpdate brakes the player while the callbacks ignore new
        // input.
        move = Vector2.zero;
        look = Vector2.zero;
        timerText.gameObject.SetActive(false);
        // Without a saved name the prompt comes first, and SetName submits the score once a name
        // is entered.
        if (string.IsNullOrEmpty(PlayerPrefs.GetString("name")))
        {
            setName.LetsGo("Enter a name for the scoreboard");
            return;
        }
        scoreboard.LetsGo();
    }
}
