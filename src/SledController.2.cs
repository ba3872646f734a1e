/*
 * Runs the physics, networking and effects of a sled that can be pulled like a cart or ridden from
 * a seat. Awake collects the runner colliders and tail points and builds two runner materials.
 * Collision callbacks fill a list of runner contacts each physics step. On the owner, FixedUpdate
 * turns that list into a majority surface, runner friction, drag, a self-righting torque and
 * steering, then clears it. Non-owners send rider controls and pushes to the owner by RPC, get
 * their surface from a timed downward probe, and still read speed. Update handles ownership
 * requests, muting the wheel sounds, snow spray and trails, and the local player's hauling status.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace WinterSled.Older
{
    /// <summary>
    /// Awake disables the component when the network view or its ZDO is missing, so Update and
    /// FixedUpdate only run when m_nview is set.
    /// </summary>
    internal class SledController : MonoBehaviour
    {
        /// <summary>
        /// Fed the raw Surface every frame in Update. Its Shown value, not Surface, gates pushes
        /// and drives the hauling status effect.
        /// </summary>
        private readonly SurfaceHold m_shownSurface = new SurfaceHold();
        /// <summary>
        /// Child colliders whose name starts with this count as runners. Only their contacts are
        /// gathered, and only they get their material swapped.
        /// </summary>
        public const string RunnerPrefix = "runner_";

        // Scales the per-contact friction impulse below the full mass share.
        private const float FrictionSolverScale = 0.8f;

        /// <summary>
        /// Result of the last downward probe. Touching reports it on non-owners, which gather no
        /// collision contacts.
        /// </summary>
        private bool m_probeHit;

        private ZNetView m_nview;
        private Vagon m_vagon;
        private Rigidbody m_body;
        private Floating m_floating;
        private SledSeat m_seat;

        private PhysicsMaterial m_slideMaterial;
        private PhysicsMaterial m_restMaterial;
        private bool m_resting;
        private readonly HashSet<Collider> m_runners = new HashSet<Collider>();
        private readonly List<Transform> m_runnerTails = new List<Transform>();

        /// <summary>
        /// Runner contacts gathered since the last physics step. Collision callbacks append to it,
        /// and FixedUpdate reads it and clears it at the end, so nothing carries over to the next
        /// step.
        /// </summary>
        private readonly List<Contact> m_contacts = new List<Contact>();
        /// <summary>
        /// Reused by every collision callback, so no new list is made for each collision.
        /// </summary>
        private readonly List<ContactPoint> m_contactBuffer = new List<ContactPoint>(32);
        /// <summary>
        /// One counter per Surface value, indexed by the enum's integer value. UpdateOwnerSurface
        /// casts the winning index back, which relies on those values running from zero upward.
        /// </summary>
        private readonly int[] m_surfaceVotes = new int[System.Enum.GetValues(typeof(Surface)).Length];
        /// <summary>
        /// Target up direction for ApplyStability: the blended ground normal while touching,
        /// drifting back to world up in the air.
        /// </summary>
        private Vector3 m_groundUp = Vector3.up;
        /// <summary>
        /// Holds the enabled controllers, kept up to date by OnEnable and OnDisable.
        /// </summary>
        private static readonly HashSet<SledController> s_instances = new HashSet<SledController>();
        /// <summary>
        /// Starts at -1, so OnSolidGround is false until the first step with contacts: at fixedTime
        /// 0 the gap is 1 s, which is over 0.1 s.
        /// </summary>
        private float m_lastContactTime = -1f;

        /// <summary>
        /// Last move input, set locally or by RPC. m_controlsTime stamps it so CurrentControls can
        /// drop input older than 0.6 s.
        /// </summary>
        private Vector3 m_controls;
        /// <summary>
        /// Last seen ZDO owner, used to detect an ownership change and delay the next ownership
        /// request.
        /// </summary>
        private long m_lastOwner;
        private float m_controlsTime;
        /// <summary>
        /// Last controls sent to the owner and when. Used to send only on change, or at least every
        /// 0.25 s.
        /// </summary>
        private Vector3 m_sentControls;
        /// <summary>
        /// The held flags give edge detection: a push fires only on the step the input first
        /// crosses the threshold.
        /// </summary>
        private bool m_pushHeld;
        private bool m_backHeld;
        /// <summary>
        /// Set by a back push so the back input, which also means brake, does not cancel that push.
        /// Cleared once the back input is released.
        /// </summary>
        private bool m_brakeOff;
        /// <summary>
        /// Shared cooldown for forward and back pushes.
        /// </summary>
        private float m_nextPush;
        private const float PushInterval = 0.35f;
        private const float BackPushSpeed = 1f;          // a back push only starts from near standstill
        private float m_sentTime;

        private float m_probeTimer;
        private float m_sprayTimer;
        private Vector3 m_lastTrailPos;
        private float m_debugTimer;
        /// <summary>
        /// Friction impulse summed since the last debug log line. FixedUpdate turns it into an
        /// average deceleration.
        /// </summary>
        private float m_debugAlong;
        private float m_debugAcross;
        private float m_debugTime;

        /// <summary>
        /// Gains for the self-righting torque: the spring acts on tilt away from m_groundUp, the
        /// damping on roll and pitch rate.
        /// </summary>
        private const float StabilitySpring = 40f;
        private const float StabilityDamping = 9f;

        /// <summary>
        /// Prefabs cached across all sleds once they are found.
        /// </summary>
        private static GameObject s_sprayPrefab;
        private static GameObject s_trailPrefab;

        /// <summary>
        /// One runner contact. Normal is flipped to the sled's up side, and Surface is classified
        /// when the contact is gathered.
        /// </summary>
        private struct Contact
        {
            public Vector3 Point;
            public Vector3 Normal;
            public Surface Surface;
        }

        public static IEnumerable<SledController> Instances => s_instances;
        public static SledController LocalPulled { get; private set; }

        public Surface Surface { get; private set; }
        public Surface ShownSurface => m_shownSurface.Shown;
        /// <summary>
        /// The owner answers from recent collision contacts. Other clients, which gather no
        /// contacts, answer from the last probe.
        /// </summary>
        public bool Touching => m_nview != null && m_nview.IsValid() && m_nview.IsOwner() ? OnSolidGround : m_probeHit;

        /// <summary>
        /// True within 0.1 s of the last physics step that had contacts. Only the owner updates
        /// that time.
        /// </summary>
        public bool OnSolidGround => (Time.fixedTime - m_lastContactTime) < 0.1f;

        /// <summary>
        /// Linear speed in m/s, set every physics step on every client so remote effects can use
        /// it.
        /// </summary>
        public float Speed { get; private set; }

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_vagon = GetComponent<Vagon>();
            m_body = GetComponent<Rigidbody>();
            m_floating = GetComponent<Floating>();
            m_seat = GetComponentInChildren<SledSeat>(true);

            foreach (Collider collider in GetComponentsInChildren<Collider>(true))
            {
                if (collider.name.StartsWith(RunnerPrefix))
                {
                    m_runners.Add(collider);
                }
            }

            // Matches the exact name only. Such a transform also starts with RunnerPrefix, so a
            // collider on it would count as a runner too.
            foreach (Transform transform in GetComponentsInChildren<Transform>(true))
            {
                if (transform.name == "runner_tail")
                {
                    m_runnerTails.Add(transform);
                }
            }

            if (m_nview == null || m_nview.GetZDO() == null)
            {
                enabled = false;
                return;
            }

            // Centre of mass set low and slightly toward the back of the sled.
            m_body.centerOfMass = new Vector3(0f, 0.12f, -0.08f);
            m_body.linearDamping = 0.02f;
            m_body.angularDamping = 0.6f;

            // Zero friction with Minimum combine makes every runner contact frictionless whatever
            // the ground. While sliding, all runner friction comes from ApplyRunnerFriction
            // instead.
            m_slideMaterial = new PhysicsMaterial("sled_runner_slide")
            {
                dynamicFriction = 0f,
                staticFriction = 0f,
                frictionCombine = PhysicsMaterialCombine.Minimum,
                bounceCombine = PhysicsMaterialCombine.Minimum
            };

            // Friction of 1 with Maximum combine gives at least that much on any ground, so an
            // idle sled holds still on slopes.
            m_restMaterial = new PhysicsMaterial("sled_runner_resting")
            {
                dynamicFriction = 1f,
                staticFriction = 1f,
                frictionCombine = PhysicsMaterialCombine.Maximum,
                bounceCombine = PhysicsMaterialCombine.Minimum
            };

            // m_resting starts false, so this call applies the rest material to the runners right
            // away.
            SetResting(true);
            m_lastTrailPos = transform.position;
        }

        private void Start()
        {
            if (m_nview != null && m_nview.IsValid())
            {
                // Handlers for controls and pushes that non-owners send here.
                m_nview.Register<Vector3>("WinterSled_Controls", RPC_Controls);
                m_nview.Register("WinterSled_Push", RPC_Push);
                m_nview.Register("WinterSled_PushBack", RPC_PushBack);
            }
        }

        private void OnEnable() => s_instances.Add(this);

        private void OnDisable() => s_instances.Remove(this);

        /// <summary>
        /// Clears the static LocalPulled so it never points at a destroyed sled.
        /// </summary>
        private void OnDestroy()
        {
            if (LocalPulled == this)
            {
                LocalPulled = null;
            }
        }

        public bool IsPulled() => m_vagon != null && m_vagon.IsAttached();

        public bool HasRider() => m_seat != null && m_seat.HaveValidRider();

        /// <summary>
        /// Total inventory weight of the cart's container, or 0 when there is none.
        /// </summary>
        public float CargoWeight()
        {
            return m_vagon.m_container != null ? m_vagon.m_container.GetInventory().GetTotalWeight() : 0f;
        }

        /// <summary>
        /// Called with the local rider's input. Example: holding forward (z 0.8) pushes once, and
        /// further calls do nothing until z drops to 0.5 or below and rises again after the
        /// cooldown. A back push also needs Speed under 1 m/s.
        /// </summary>
        public void SetLocalControls(Vector3 moveDir)
        {
            m_controls = moveDir;
            m_controlsTime = Time.time;

            bool forward = moveDir.z > 0.5f;
            if (forward && !m_pushHeld && Time.time >= m_nextPush)
            {
                TryPush(false);
            }
            m_pushHeld = forward;

            bool back = moveDir.z < -0.5f;
            if (back && !m_backHeld && Time.time >= m_nextPush && Speed < BackPushSpeed)
            {
                TryPush(true);
            }
            m_backHeld = back;

            // The owner reads m_controls directly in FixedUpdate, so nothing is sent.
            if (m_nview.IsOwner())
            {
                return;
            }

            // Send to the owner on change, and refresh periodically.
            if ((moveDir - m_sentControls).sqrMagnitude > 0.01f || Time.time - m_sentTime > 0.25f)
            {
                m_sentControls = moveDir;
                m_sentTime = Time.time;
                m_nview.InvokeRPC("WinterSled_Controls", moveDir);
            }
        }

        /// <summary>
        /// Stamina is spent and the cooldown starts here, on the pushing client, before the owner
        /// checks the speed cap. A push the owner refuses still costs stamina.
        /// </summary>
        private void TryPush(bool back)
        {
            Player player = Player.m_localPlayer;
            if (player == null || IsPulled() || !SurfaceProbe.IsSnowy(ShownSurface))
            {
                return;
            }

            float stamina = Plugin.Cfg.PushStamina.Value;
            if (!player.HaveStamina(stamina))
            {
                Hud.instance?.StaminaBarEmptyFlash();
                return;
            }

            player.UseStamina(stamina);
            m_nextPush = Time.time + PushInterval;

            if (m_nview.IsOwner())
            {
                Push(back);
            }
            else
            {
                m_nview.InvokeRPC(back ? "WinterSled_PushBack" : "WinterSled_Push");
            }
        }

        /// <summary>
        /// Only the owner applies a push. A request that reaches a non-owner is dropped.
        /// </summary>
        private void RPC_Push(long sender)
        {
            if (m_nview.IsOwner())
            {
                Push(false);
            }
        }

        private void RPC_PushBack(long sender)
        {
            if (m_nview.IsOwner())
            {
                Push(true);
            }
        }

        /// <summary>
        /// Applies a mass-independent change in velocity along the sled's horizontal heading,
        /// reversed for a back push. Example: with a cap of 4, a sled already moving 4.2 m/s along
        /// dir gets nothing. At 3.9 m/s it gets the full impulse, so it can end up above the cap.
        /// </summary>
        private void Push(bool back)
        {
            Vector3 dir = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized * (back ? -1f : 1f);

            // no push once the sled already moves at the push cap in that direction
            float cap = Plugin.Cfg.PushMaxSpeed.Value;
            if (Vector3.Dot(m_body.linearVelocity, dir) >= cap)
            {
                return;
            }

            // A back push turns the brake off until back is released; otherwise the brake would
            // work against it.
            m_brakeOff |= back;
            m_body.WakeUp();
            m_body.AddForce(dir * Plugin.Cfg.PushImpulse.Value, ForceMode.VelocityChange);
        }

        private void RPC_Controls(long sender, Vector3 moveDir)
        {
            m_controls = moveDir;
            m_controlsTime = Time.time;
        }

        /// <summary>
        /// Returns zero when the input is 0.6 s old or older, when no one is seated, or while the
        /// sled is pulled, so a pulled sled ignores rider input.
        /// </summary>
        private Vector3 CurrentControls()
        {
            if (Time.time - m_controlsTime >= 0.6f || !HasRider() || IsPulled())
            {
                return Vector3.zero;
            }

            return m_controls;
        }

        public void OnLocalRiderSeated()
        {
            // Asks for ownership so the physics runs on the rider's client.
            if (!m_nview.IsOwner() && !IsPulled())
            {
                m_nview.InvokeRPC("RPC_RequestOwn");
            }
        }

        private void OnCollisionEnter(Collision collision) => GatherContacts(collision);
        private void OnCollisionStay(Collision collision) => GatherContacts(collision);

        // Only contacts on this sled's runners count.
        private void GatherContacts(Collision collision)
        {
            // Only the owner simulates, so only it gathers contacts.
            if (!m_nview.IsValid() || !m_nview.IsOwner())
            {
                return;
            }

            int count = collision.GetContacts(m_contactBuffer);
            for (int i = 0; i < count; i++)
            {
                ContactPoint contact = m_contactBuffer[i];
                if (!m_runners.Contains(contact.thisCollider))
                {
                    continue;
                }

                // The flip sets the normal's direction against the sled's own up, so on an upright
                // sled Normal.y is positive and gives a load in ApplyRunnerFriction.
                Vector3 normal = contact.normal;
                if (Vector3.Dot(normal, transform.up) < 0f)
                {
                    normal = -normal;
                }

                m_contacts.Add(new Contact
                {
                    Point = contact.point,
                    Normal = normal,
                    Surface = SurfaceProbe.Classify(contact.otherCollider, contact.point, normal)
                });
            }
        }

        /// <summary>
        /// Step order on the owner: record contact time, choose resting or sliding, vote on the
        /// surface, apply forces, log, then clear the contacts. The surface vote must come before
        /// friction, which reads Surface only through the contacts.
        /// </summary>
        private void FixedUpdate()
        {
            if (!m_nview.IsValid())
            {
                return;
            }

            // Observers must also read the velocity: speed-driven effects on remote clients draw from it.
            Speed = m_body.linearVelocity.magnitude;

            if (!m_nview.IsOwner())
            {
                // Non-owners still get collision callbacks but return early there. Clearing here
                // keeps the list empty for them.
                m_contacts.Clear();
                return;
            }

            if (m_contacts.Count > 0)
            {
                m_lastContactTime = Time.fixedTime;
            }

            bool riding = IsPulled() || HasRider();
            // Rests only when nobody rides or pulls, the sled is below the configured speed and
            // not on ice, so it keeps sliding on ice.
            SetResting(!riding && Speed < Plugin.Cfg.StaticFrictionSpeed.Value && Surface != Surface.Ice);

            if (riding && m_body.IsSleeping())
            {
                m_body.WakeUp();
            }

            UpdateOwnerSurface();

            // While resting, the high-friction material holds the sled, and no custom forces are
            // added.
            if (!m_resting)
            {
                Vector3 controls = CurrentControls();
                bool braking = controls.z < -0.5f;
                // Stays set only while back is held. It clears on the first step without braking
                // input.
                m_brakeOff &= braking;
                ApplyRunnerFriction(braking && !m_brakeOff);
                ApplyAirDrag();
                ApplyStability();

                // Steering needs runners on the ground.
                if (m_contacts.Count > 0)
                {
                    ApplyRiderControls(controls);
                }
            }

            if (Plugin.Cfg.DebugLog.Value)
            {
                // Logs once per second. The summed impulse divided by mass and elapsed time gives
                // the mean deceleration. Example: 30 N·s along the runners over 1 s on a 100 kg
                // sled logs 0.300 m/s².
                m_debugTimer -= Time.fixedDeltaTime;
                if (m_debugTimer < 0f)
                {
                    m_debugTimer = 1f;
                    float span = Mathf.Max(Time.fixedTime - m_debugTime, 0.001f);
                    float along = m_debugAlong / m_body.mass / span;
                    float across = m_debugAcross / m_body.mass / span;
                    m_debugAlong = 0f;
                    m_debugAcross = 0f;
                    m_debugTime = Time.fixedTime;
                    Plugin.Log.LogInfo($"sled {m_nview.GetZDO().m_uid}: friction along={along:0.000} across={across:0.000} m/s2, mu={SurfaceProbe.Friction(Surface):0.000}; surface={Surface} speed={Speed:0.00} contacts={m_contacts.Count} mass={m_body.mass:0} resting={m_resting} pulled={IsPulled()} rider={HasRider()}");
                }
            }

            m_contacts.Clear();
        }

        /// <summary>
        /// With no runners the early return never fires, so the state is set and the body is woken
        /// on every call.
        /// </summary>
        private void SetResting(bool resting)
        {
            if (resting == m_resting && m_runners.Count > 0)
            {
                return;
            }

            m_resting = resting;
            PhysicsMaterial material = resting ? m_restMaterial : m_slideMaterial;
            foreach (Collider runner in m_runners)
            {
                runner.sharedMaterial = material;
            }

            if (!resting)
            {
                m_body.WakeUp();
            }
        }

        /// <summary>
        /// Majority vote over this step's contacts. With no contacts it sets Water if the sled has
        /// been floating and otherwise keeps the last surface.
        /// </summary>
        private void UpdateOwnerSurface()
        {
            if (m_contacts.Count == 0)
            {
                if (m_floating != null && m_floating.BeenFloating())
                {
                    Surface = Surface.Water;
                }
                return;
            }

            System.Array.Clear(m_surfaceVotes, 0, m_surfaceVotes.Length);
            foreach (Contact contact in m_contacts)
            {
                m_surfaceVotes[(int)contact.Surface]++;
            }
            // Ties go to the lower enum value, because only a strictly larger count replaces best.
            int best = 0;
            for (int i = 1; i < m_surfaceVotes.Length; i++)
            {
                if (m_surfaceVotes[i] > m_surfaceVotes[best])
                {
                    best = i;
                }
            }

            Surface = (Surface)best;
        }

        // Per-contact friction impulses along and across the runner, each capped by the surface's friction and grip budget.
        private void ApplyRunnerFriction(bool braking)
        {
            int count = m_contacts.Count;
            if (count == 0)
            {
                return;
            }

            float dt = Time.fixedDeltaTime;
            float weight = m_body.mass * Physics.gravity.magnitude / count;
            float tangential = m_body.mass / count * FrictionSolverScale;
            float brake = braking ? Plugin.Cfg.BrakeFriction.Value : 0f;
            foreach (Contact contact in m_contacts)
            {
                // Contacts whose normal is level or points down carry no load and add no friction.
                float normalLoad = weight * Mathf.Max(0f, contact.Normal.y);
                if (normalLoad <= 0f)
                {
                    continue;
                }

                Vector3 forward = Vector3.ProjectOnPlane(transform.forward, contact.Normal);
                // Skips contacts where the heading is nearly parallel to the normal, which leave
                // no usable direction along the runner.
                if (forward.sqrMagnitude < 1e-4f)
                {
                    continue;
                }

                forward.Normalize();
                // Sideways direction across the runner, tangent to the contact surface.
                Vector3 across = Vector3.Cross(contact.Normal, forward);

                Vector3 pointVelocity = m_body.GetPointVelocity(contact.Point);
                float alongSpeed = Vector3.Dot(pointVelocity, forward);
                float acrossSpeed = Vector3.Dot(pointVelocity, across);

                // The brake only raises the budget along the runner. Sideways grip is the same
                // whether braking or not.
                float forwardBudget = (SurfaceProbe.Friction(contact.Surface) + brake) * normalLoad * dt;
                float sideBudget = SurfaceProbe.Grip(contact.Surface) * normalLoad * dt;
                float alongImpulse = Mathf.Clamp(-alongSpeed * tangential, -forwardBudget, forwardBudget);
                float acrossImpulse = Mathf.Clamp(-acrossSpeed * tangential, -sideBudget, sideBudget);

                m_body.AddForceAtPosition(forward * alongImpulse + across * acrossImpulse, contact.Point, ForceMode.Impulse);
                m_debugAlong += alongImpulse;
                m_debugAcross += Mathf.Abs(acrossImpulse);
            }
        }

        /// <summary>
        /// Below 0.5 m/s no drag is applied, so a slow sled is left to friction. Example: mass 100,
        /// cap 12, speed 14 adds 100 × 2 × 6 = 1200 N on top of the quadratic term.
        /// </summary>
        private void ApplyAirDrag()
        {
            Vector3 velocity = m_body.linearVelocity;
            float speed = velocity.magnitude;
            if (speed < 0.5f)
            {
                return;
            }

            // quadratic drag, plus a strong extra drag on anything over max speed
            float drag = Plugin.Cfg.AirDrag.Value * speed * speed;
            float cap = Plugin.Cfg.MaxSpeed.Value;
            if (speed > cap)
            {
                drag += m_body.mass * (speed - cap) * 6f;
            }

            m_body.AddForce(-velocity / speed * drag, ForceMode.Force);
        }

        /// <summary>
        /// Tilts the sled's up toward m_groundUp with a spring and damps roll and pitch rate,
        /// leaving yaw to steering. Everything is scaled by the configured stability, and 0 or
        /// below turns it off.
        /// </summary>
        private void ApplyStability()
        {
            float stability = Plugin.Cfg.Stability.Value;
            if (stability <= 0f)
            {
                return;
            }

            // Up follows the ground normal while touching down and relaxes back to world up while airborne.
            if (m_contacts.Count > 0)
            {
                Vector3 average = Vector3.zero;
                foreach (Contact contact in m_contacts)
                {
                    average += contact.Normal;
                }
                // Blends a fixed fraction of the way toward the average runner normal each step.
                m_groundUp = Vector3.Slerp(m_groundUp, average.normalized, ProbeInterval);
            }
            else
            {
                m_groundUp = Vector3.Slerp(m_groundUp, Vector3.up, Time.fixedDeltaTime);
            }

            Vector3 body = transform.up;
            Vector3 angular = m_body.angularVelocity;
            // Removes the spin about the sled's own up axis, so damping acts on roll and pitch
            // only.
            Vector3 rollPitch = angular - Vector3.Dot(angular, body) * body;
            m_body.AddTorque((Vector3.Cross(body, m_groundUp) * StabilitySpring - rollPitch * StabilityDamping) * stability, ForceMode.Acceleration);
        }

        /// <summary>
        /// Drives yaw rate toward a target on a proportional basis, with a 0.1 dead zone. Steering
        /// authority is forward speed over 3, clamped to between 0.35 and 1: 1.5 m/s gives 0.5, 6
        /// m/s gives 1. Moving backward flips the steering direction, and a standstill counts as
        /// forward because of the +0.01.
        /// </summary>
        private void ApplyRiderControls(Vector3 controls)
        {
            if (controls == Vector3.zero)
            {
                return;
            }

            Vector3 up = transform.up;
            float forwardSpeed = Vector3.Dot(m_body.linearVelocity, transform.forward);
            float steer = Mathf.Clamp(controls.x, -1f, 1f);
            if (Mathf.Abs(steer) > 0.1f)
            {
                float authority = Mathf.Clamp(Mathf.Abs(forwardSpeed) / 3f, 0.35f, 1f);
                float targetYawRate = steer * 1.4f * Plugin.Cfg.SteerStrength.Value * authority * Mathf.Sign(forwardSpeed + 0.01f);
                float yawError = Vector3.Dot(m_body.angularVelocity, up);
                m_body.AddTorque(up * (targetYawRate - yawError) * Plugin.Cfg.SteerResponse.Value, ForceMode.Acceleration);
            }

        }

        /// <summary>
        /// ProbeInterval also sets the per-step blend toward the ground normal in ApplyStability.
        /// </summary>
        private const float ProbeInterval = 0.2f;
        private const float SprayInterval = 0.12f;
        private const float TrailStep = 1f;

        private void Update()
        {
            m_shownSurface.Update(Surface, Time.time);

            // Local physics only runs on the owner. A sled under someone else's control still needs local surface
            // classification so that effects track the surface.
            if (m_nview.IsValid())
            {
                float dt = Time.deltaTime;

                // Non-owners re-probe the ground every 0.2 s in place of the contacts they don't
                // gather.
                if (!m_nview.IsOwner())
                {
                    m_probeTimer -= dt;
                    if (m_probeTimer < 0f)
                    {
                        m_probeTimer = ProbeInterval;
                        Surface = ProbeSurface();
                    }
                }

                UpdateRiderOwnership();
                UpdateAudio(dt);
                UpdateSnowEffects(dt);
                UpdateHauling();
            }
        }

        private float m_nextOwnRequest;

        /// <summary>
        /// After any change of owner, requests wait at least 2 s. After that, a seated local rider
        /// on a sled it doesn't own and that isn't pulled asks once per second.
        /// </summary>
        private void UpdateRiderOwnership()
        {
            long owner = m_nview.GetZDO().GetOwner();
            if (owner != m_lastOwner)
            {
                m_lastOwner = owner;
                m_nextOwnRequest = Mathf.Max(m_nextOwnRequest, Time.time + 2f);
            }

            if (m_seat == null || m_nview.IsOwner() || IsPulled() || Time.time < m_nextOwnRequest || !m_seat.IsLocalRider())
            {
                return;
            }

            m_nextOwnRequest = Time.time + 1f;
            m_nview.InvokeRPC("RPC_RequestOwn");
        }

        /// <summary>
        /// Probes from 0.6 above the sled with a distance of 0.75. On a miss it gives Water if the
        /// sled has been floating and otherwise keeps the current surface.
        /// </summary>
        private Surface ProbeSurface()
        {
            m_probeHit = SurfaceProbe.ProbeBelow(transform, transform.position + Vector3.up * 0.6f, 0.75f, out Surface surface);
            if (m_probeHit)
            {
                return surface;
            }

            return m_floating != null && m_floating.BeenFloating() ? Surface.Water : Surface;
        }

        /// <summary>
        /// Runs every frame, so it also mutes wheel loops that are brought back up after earlier
        /// frames.
        /// </summary>
        private void UpdateAudio(float dt)
        {
            ZSFX[] loops = m_vagon.m_wheelLoops;
            if (loops == null)
            {
                return;
            }

            // Mute the cart's wheel loops.
            for (int i = 0; i < loops.Length; i++)
            {
                ZSFX loop = loops[i];
                if (loop != null && loop.GetVolumeModifier() > 0f)
                {
                    loop.SetVolumeModifier(0f);
                }
            }
        }

        /// <summary>
        /// Spray fires on any client that has a local player. Trails are placed only by the owner,
        /// once per metre travelled on powder. Spray gap: braking gives 0.06 s; otherwise 0.12 ×
        /// Lerp(1.5, 0.6, Speed/12), so 6 m/s gives 0.126 s and 12 m/s or more gives 0.072 s.
        /// </summary>
        private void UpdateSnowEffects(float dt)
        {
            // Only snow; ice doesn't kick up.
            if (!SurfaceProbe.IsSnowy(Surface) || Surface == Surface.Ice)
            {
                return;
            }

            // The owner also counts its own raw back input while a rider is seated.
            bool braking = CurrentControls().z < -0.5f || (m_nview.IsOwner() && m_controls.z < -0.5f && HasRider());
            if (Plugin.Cfg.SnowSpray.Value && Player.m_localPlayer != null)
            {
                if (Speed > 4f || (braking && Speed > 1.5f))
                {
                    m_sprayTimer -= dt;
                    if (m_sprayTimer < 0f)
                    {
                        m_sprayTimer = SprayInterval * (braking ? 0.5f : Mathf.Lerp(1.5f, 0.6f, Speed / 12f));
                        GameObject sprayPrefab = SprayPrefab();
                        if (sprayPrefab != null)
                        {
                            foreach (Transform runnerTail in m_runnerTails)
                            {
                                Instantiate(sprayPrefab, runnerTail.position, Quaternion.LookRotation(-transform.forward));
                            }
                        }
                    }
                }
            }

            if (Surface == Surface.Powder && m_nview.IsOwner() && Vector3.Distance(m_lastTrailPos, transform.position) > TrailStep)
            {
                m_lastTrailPos = transform.position;
                GameObject trailPrefab = TrailPrefab();
                if (trailPrefab != null)
                {
                    foreach (Transform runnerTail in m_runnerTails)
                    {
                        Instantiate(trailPrefab, runnerTail.position, transform.rotation);
                    }
                }
            }
        }

        /// <summary>
        /// Points LocalPulled at the sled the local player is attached to. Only the sled that
        /// currently holds it clears it and removes the effect.
        /// </summary>
        private void UpdateHauling()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            if (m_vagon.IsAttached(player))
            {
                LocalPulled = this;
                SledHaulEffect.Ensure(player);
            }
            else if (LocalPulled == this)
            {
                LocalPulled = null;
                SledHaulEffect.Remove(player);
            }
        }

        /// <summary>
        /// Looked up lazily and tried again on each call until ZNetScene exists and the prefab is
        /// found.
        /// </summary>
        private static GameObject SprayPrefab()
        {
            if (s_sprayPrefab == null && ZNetScene.instance != null)
            {
                s_sprayPrefab = ZNetScene.instance.GetPrefab("fx_footstep_snow_run");
            }

            return s_sprayPrefab;
        }

        private static GameObject TrailPrefab()
        {
            // Falls back to the player's own deep-snow walk mark if the prefab is missing.
            if (s_trailPrefab == null && ZNetScene.instance != null)
            {
                s_trailPrefab = ZNetScene.instance.GetPrefab("snow_walk_medium");
                if (s_trailPrefab == null && Player.m_localPlayer != null)
                {
                    s_trailPrefab = Player.m_localPlayer.m_deepSnowWalkObj;
                }
            }

            return s_trailPrefab;
        }
    }
}
