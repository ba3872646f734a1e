using System.Collections.Generic;
using UnityEngine;

namespace WinterSled
{
    /// Runs on every sled prefab. It supplies the physics its inputs: where the runners are in
    /// contact and what each contact is made of, and applies the forces only on the owner.
    internal class SledController : MonoBehaviour
    {
        // The collider name prefix linking runners to their cosmetic meshes.
        public const string RunnerPrefix = "runner_";

        /// <summary>
        /// Every enabled sled, added in OnEnable and removed in OnDisable. The static lookups below
        /// scan this set, so each lookup costs one pass over the live sleds.
        /// </summary>
        private static readonly HashSet<SledController> s_instances = new HashSet<SledController>();

        public static IEnumerable<SledController> Instances => s_instances;

        /// <summary>
        /// True when any sled recorded this character as its harnessed non-player puller.
        /// Non-owners clear that field every fixed step, so only the client that owns the sled can
        /// get true here.
        /// </summary>
        public static bool IsHauledBy(Character animal)
        {
            foreach (SledController sled in s_instances)
            {
                if (sled.m_animalPuller == animal) return true;
            }

            return false;
        }
        /// <summary>
        /// Cancels 80% of a contact's share of the runner velocity per step. With 100 kg, 4
        /// contacts and 2 m/s along, each contact gives -2 * 25 * 0.8 = -40 N·s, which totals 160
        /// of the 200 N·s of momentum.
        /// </summary>
        private const float FrictionSolverScale = 0.8f;
        /// <summary>
        /// Seconds between probes on non-owners. ApplyStability also uses it as the per-step easing
        /// fraction for the ground normal.
        /// </summary>
        private const float ProbeInterval = 0.2f;
        private const float SprayInterval = 0.12f;
        /// <summary>
        /// Metres the owner's sled must travel before it drops another trail mark.
        /// </summary>
        private const float TrailStep = 1.0f;
        /// <summary>
        /// Scaled by the Stability setting in ApplyStability. The spring pulls the sled towards the
        /// ground normal and the damping resists roll and pitch spin.
        /// </summary>
        private const float StabilitySpring = 40f;
        private const float StabilityDamping = 9f;

        /// <summary>The sled the local player is hauling, or null.</summary>
        public static SledController LocalPulled { get; private set; }

        /// <summary>What this sled is touching: voted from the runner contacts on the owner,
        /// probed from below on everyone else.</summary>
        public Surface Surface { get; private set; }

        /// <summary>What the runners are touching right now, held for a short while. A runner
        /// crossing a small step for an instant counts as ice and the modifier lets go and comes
        /// back; this is what everything that presents the surface reads, the owner's own
        /// <see cref="Surface"/> vote stays as it is. See SurfaceHold.</summary>
        public Surface ShownSurface => m_shownSurface.Shown;
        private readonly SurfaceHold m_shownSurface = new SurfaceHold();

        /// <summary>Whether anything was actually beneath the sled this instant — not merely
        /// nearby.</summary>
        public bool Touching =>
            m_nview != null && m_nview.IsValid() && m_nview.IsOwner() ? OnSolidGround : m_probeHit;

        /// <summary>
        /// Set only by ProbeSurface, which runs only on non-owners. Touching reports it there.
        /// </summary>
        private bool m_probeHit;

        /// <summary>Whether the runners had a contact within the last tenth of a second.</summary>
        public bool OnSolidGround => Time.fixedTime - m_lastContactTime < 0.1f;
        /// <summary>
        /// Starts at -1 so OnSolidGround reads false until the first contact, because 0 - (-1) = 1
        /// s, far past the 0.1 s window.
        /// </summary>
        private float m_lastContactTime = -1f;

        /// <summary>Speed of the sled's body, for player-facing prediction.</summary>
        public float Speed { get; private set; }

        /// <summary>Whether something is pulling the sled: a player on the vagon's rope, a
        /// hitched draft animal, or (on the owner) a jointed character.</summary>
        public bool IsPulled() =>
            m_vagon != null && (m_vagon.IsAttached() || DraftAnimalsCompat.IsHitched(m_draftHitch)
                || (m_nview != null && m_nview.IsValid() && m_nview.IsOwner() && Puller() != null));

        /// <summary>
        /// GatherContacts ignores every contact not made by one of these colliders. SetResting
        /// swaps the material on exactly this set.
        /// </summary>
        private readonly HashSet<Collider> m_runners = new();
        /// <summary>
        /// Spray and trail spawn points. Each tail gets one effect per emission.
        /// </summary>
        private readonly List<Transform> m_runnerTails = new();
        // What the runners are touching this fixed step.
        private readonly List<Contact> m_contacts = new();
        /// <summary>
        /// Reused by Puller. GetComponents refills it on every call, so nothing else may hold onto
        /// its contents.
        /// </summary>
        private readonly List<ConfigurableJoint> m_joints = new(2);
        /// <summary>
        /// Reused by GatherContacts so collision callbacks do not allocate each time.
        /// </summary>
        private readonly List<ContactPoint> m_contactBuffer = new(32);

        // Scratch tallies for UpdateOwnerSurface, sized like its enum so a new entry cannot
        // come out of the counting undone.
        private readonly int[] m_surfaceVotes = new int[System.Enum.GetValues(typeof(Surface)).Length];

        private ZNetView m_nview;
        private Vagon m_vagon;              // already on the prefab, used for containers and for hand icons
        private Rigidbody m_body;
        private Floating m_floating;        // swims when it enters the water, so the sled should too
        private SledSeat m_seat;
        private Component m_draftHitch;     // draft animals' Hitch: reflection, no assembly dependency

        private PhysicsMaterial m_slideMaterial;
        private PhysicsMaterial m_restMaterial;
        /// <summary>
        /// The smoothed ground normal. Both the animal hold-back direction and the stability torque
        /// read it.
        /// </summary>
        private Vector3 m_groundUp = Vector3.up;
        private bool m_resting;

        /// <summary>The character jointed to this sled, if there is one.</summary>
        public Character Puller()
        {
            GetComponents(m_joints);
            foreach (ConfigurableJoint j in m_joints)
            {
                if (j != null && j.connectedBody != null
                    && j.connectedBody.TryGetComponent(out Character c)) return c;
            }

            return null;
        }

        public bool HasRider() => m_seat != null && m_seat.HaveValidRider();

        public float CargoWeight()        // from Vagon's container
        {
            return m_vagon.m_container != null ? m_vagon.m_container.GetInventory().GetTotalWeight() : 0f;
        }

        private Character m_animalPuller;   // the harness's Character, for the hold-back
        private Vector3 m_controls;         // x: turn, z: +1 pushing, -1 braking
        /// <summary>
        /// The owner last seen by UpdateRiderOwnership. A change postpones ownership requests.
        /// </summary>
        private long m_lastOwner;
        /// <summary>
        /// CurrentControls drops controls 0.6 s after this time, so a rider whose sends stop also
        /// stops steering.
        /// </summary>
        private float m_controlsTime;
        private Vector3 m_sentControls;
        /// <summary>
        /// Push and back push fire on the key-down edge only. Holding a key gives one push, not one
        /// per interval.
        /// </summary>
        private bool m_pushHeld;
        private bool m_backHeld;
        private bool m_brakeOff;            // braking stopped once; stays off until the key is let go
        /// <summary>
        /// Forward and back pushes share this cooldown.
        /// </summary>
        private float m_nextPush;
        private const float PushInterval = 0.35f;
        private const float BackPushSpeed = 1f;   // m/s, well below walking pace

        private float m_sentTime;

        /// <summary>
        /// Counts down from 0, so the first non-owner Update probes at once.
        /// </summary>
        private float m_probeTimer;

        private float m_sprayTimer;
        private Vector3 m_lastTrailPos;

        /// <summary>
        /// Impulses summed since m_debugTime. They are turned into an acceleration and reset once a
        /// second.
        /// </summary>
        private float m_debugTimer;
        private float m_debugAlong;
        private float m_debugAcross;
        private float m_debugTime;

        private static GameObject s_sprayPrefab;
        private static GameObject s_trailPrefab;

        /// <summary>
        /// In m/s. HoldUp treats a sled moving forward slower than this as standing.
        /// </summary>
        private const float StandingSpeed = 0.05f;

        private float m_nextOwnRequest;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_vagon = GetComponent<Vagon>();
            m_body = GetComponent<Rigidbody>();
            m_floating = GetComponent<Floating>();
            m_seat = GetComponentInChildren<SledSeat>(true);
            m_draftHitch = DraftAnimalsCompat.HitchOf(gameObject);

            // Runner colliders are named runner_*, already on the prefab.
            foreach (Collider c in GetComponentsInChildren<Collider>(true))
            {
                if (c.name.StartsWith(RunnerPrefix)) m_runners.Add(c);
            }

            foreach (Transform t in GetComponentsInChildren<Transform>(true))
            {
                // An exact name match, unlike the runner colliders' prefix match.
                if (t.name == "runner_tail") m_runnerTails.Add(t);
            }

            // Without a ZDO the sled is not networked. A disabled component gets no Update or
            // FixedUpdate.
            if (m_nview == null || m_nview.GetZDO() == null) { enabled = false; return; }

            m_body.centerOfMass = new Vector3(0f, 0.12f, -0.08f);

            // Natural slow-down comes from contact friction, split across the runners. This
            // drag is air resistance only, and light: too much of it and the sled crawls on
            // even ice, where friction is supposed to be nearly nothing at all.
            m_body.linearDamping = 0.02f;
            m_body.angularDamping = 0.6f;

            // This sled is driven by forces, and these are what decide how those forces are
            // balanced against the friction of the contact.
            m_slideMaterial = new PhysicsMaterial("sled_runner_slide")
            {
                dynamicFriction = 0f, staticFriction = 0f,
                frictionCombine = PhysicsMaterialCombine.Minimum,
                bounceCombine = PhysicsMaterialCombine.Minimum
            };
            // The Maximum combine lets this friction of 1 win over a slicker ground. The slide
            // material's Minimum with 0 does the reverse, leaving all running friction to
            // ApplyRunnerFriction.
            m_restMaterial = new PhysicsMaterial("sled_runner_resting")
            {
                dynamicFriction = 1f, staticFriction = 1f,
                frictionCombine = PhysicsMaterialCombine.Maximum,
                bounceCombine = PhysicsMaterialCombine.Minimum
            };
            // m_resting is still false here, so the guard in SetResting passes and the rest
            // material is applied.
            SetResting(true);

            m_lastTrailPos = transform.position;
        }

        private void Start()
        {
            if (m_nview != null && m_nview.IsValid())
            {
                // These names must match the InvokeRPC strings used by SetLocalControls and
                // TryPush.
                m_nview.Register<Vector3>("WinterSled_Controls", RPC_Controls);
                m_nview.Register("WinterSled_Push", RPC_Push);
                m_nview.Register("WinterSled_PushBack", RPC_PushBack);
            }
        }

        private void OnEnable() => s_instances.Add(this);
        private void OnDisable() => s_instances.Remove(this);

        private void OnDestroy()
        {
            // Clearing this lets SledHaulEffect.IsDone end the effect instead of reading a
            // destroyed sled.
            if (LocalPulled == this) LocalPulled = null;
        }

        public void SetLocalControls(Vector3 moveDir)
        {
            m_controls = moveDir;
            m_controlsTime = Time.time;

            // What the local player pressed is acted on at once rather than after a network
            // round-trip.
            bool pressed = moveDir.z > 0.5f;
            // Pushes are applied on this client at once and are stamina-checked here, whoever owns
            // the sled.
            if (pressed && !m_pushHeld && Time.time >= m_nextPush) TryPush(false);
            m_pushHeld = pressed;

            // Back only pushes once the sled has almost stopped.
            bool back = moveDir.z < -0.5f;
            if (back && !m_backHeld && Time.time >= m_nextPush && Speed < BackPushSpeed)
                TryPush(true);
            m_backHeld = back;
            // The owner reads m_controls directly in FixedUpdate, so no send is needed.
            if (m_nview.IsOwner()) return;

            // Re-send when the key-up matters, refresh occasionally while held; RPCs are far
            // more expensive than packed ZDO floats, and stale hold-back force would drag it.
            if ((moveDir - m_sentControls).sqrMagnitude > 0.01f || Time.time - m_sentTime > 0.25f)
            {
                // A squared change of 0.01 is a change of 0.1 in length. The 0.25 s refresh stays
                // inside the 0.6 s after which CurrentControls on the owner drops controls.
                m_sentControls = moveDir;
                m_sentTime = Time.time;
                m_nview.InvokeRPC("WinterSled_Controls", moveDir);
            }
        }

        private void TryPush(bool back)
        {
            Player self = Player.m_localPlayer;
            // Checked before stamina is spent, so a refused push costs nothing.
            if (self == null || IsPulled() || !SurfaceProbe.IsSnowy(ShownSurface)) return;
            float cost = Plugin.Cfg.PushStamina.Value;
            // Running out of stamina starts no cooldown.
            if (!self.HaveStamina(cost)) { Hud.instance?.StaminaBarEmptyFlash(); return; }
            self.UseStamina(cost);
            // The cooldown starts even if the owner then skips the push for being over
            // PushMaxSpeed.
            m_nextPush = Time.time + PushInterval;
            if (m_nview.IsOwner()) Push(back);
            else m_nview.InvokeRPC(back ? "WinterSled_PushBack" : "WinterSled_Push");
        }

        /// <summary>
        /// Ownership can change while an RPC is in flight, so the receiver checks it again.
        /// </summary>
        private void RPC_Push(long sender) { if (m_nview.IsOwner()) Push(back: false); }
        private void RPC_PushBack(long sender) { if (m_nview.IsOwner()) Push(back: true); }

        private void Push(bool back)
        {
            // Flattened to the horizontal. If the sled points straight up, normalizing gives zero
            // and the push does nothing.
            Vector3 dir = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized
                          * (back ? -1f : 1f);
            // Only the speed in the push direction counts. At PushMaxSpeed or above, nothing is
            // added.
            if (Vector3.Dot(m_body.linearVelocity, dir) >= Plugin.Cfg.PushMaxSpeed.Value)
                return;
            // Never switched back on by pressing it again: that would make a brake stuck at
            // a standstill start backing up, which nobody asked for.
            m_brakeOff |= back;
            m_body.WakeUp();
            // VelocityChange ignores mass, so cargo does not weaken a push.
            m_body.AddForce(dir * Plugin.Cfg.PushImpulse.Value, ForceMode.VelocityChange);
        }

        private void RPC_Controls(long sender, Vector3 moveDir)
        {
            m_controls = moveDir;
            m_controlsTime = Time.time;
        }

        private Vector3 CurrentControls()
        {
            // Steering and braking need a rider and no puller, and the controls must be fresher
            // than 0.6 s.
            return Time.time - m_controlsTime < 0.6f && HasRider() && !IsPulled() ? m_controls : Vector3.zero;
        }

        /// <summary>Called only on the local client, on the frame they take the seat: asks for
        /// ownership unless the sled is being pulled.</summary>
        public void OnLocalRiderSeated()
        {
            if (!m_nview.IsOwner() && !IsPulled()) m_nview.InvokeRPC("RPC_RequestOwn");
        }

        // Unity sends the collision callbacks as messages, so they have to be declared as such.
        private void OnCollisionEnter(Collision collision) { GatherContacts(collision); }

        private void OnCollisionStay(Collision collision) { GatherContacts(collision); }

        private void GatherContacts(Collision collision)
        {
            // Only the owner gathers contacts. Other clients learn the surface through
            // ProbeSurface.
            if (!m_nview.IsValid() || !m_nview.IsOwner()) return;

            int count = collision.GetContacts(m_contactBuffer);
            for (int i = 0; i < count; i++)
            {
                ContactPoint contact = m_contactBuffer[i];
                if (!m_runners.Contains(contact.thisCollider)) continue;

                // Normal points out of the ground; flip it if it is pointing into the sled.
                Vector3 n = contact.normal;
                if (Vector3.Dot(n, transform.up) < 0f) n = -n;

                // One entry per runner contact point. FixedUpdate clears the list after it has
                // used it.
                m_contacts.Add(new Contact
                {
                    Point = contact.point,
                    Normal = n,
                    Surface = SurfaceProbe.Classify(contact.otherCollider, contact.point, n)
                });
            }
        }

        private void FixedUpdate()
        {
            // A destroyed instance can still get a FixedUpdate, since Destroy is deferred.
            if (!m_nview.IsValid()) return;

            // Updated on every instance, because pushes and snow effects read it on non-owners
            // too.
            Speed = m_body.linearVelocity.magnitude;

            if (!m_nview.IsOwner())
            {
                // Ownership may have just moved away, so anything gathered earlier is dropped.
                m_contacts.Clear();
                m_animalPuller = null;
                return;
            }

            if (m_contacts.Count > 0) m_lastContactTime = Time.fixedTime;

            // Nobody in this sled and nothing pulling it: read on the owner, which is the side
            // that applies every force.
            bool hauled = m_vagon.IsAttached() || Puller() != null || HasRider();

            // A slow, unhauled sled rests on high-friction runners, except on ice.
            bool resting = !hauled
                           && Speed < Plugin.Cfg.StaticFrictionSpeed.Value
                           && Surface != Surface.Ice;
            SetResting(resting);
            if (hauled && m_body.IsSleeping()) m_body.WakeUp();

            // Runs after the resting decision, so that decision sees the previous step's Surface.
            UpdateOwnerSurface();

            if (m_resting)
            {
                // No one can be being pulled at that speed, so this is already stale.
                m_animalPuller = null;
            }
            else
            {
                Vector3 controls = CurrentControls();
                bool braking = controls.z < -0.5f;
                // Clears m_brakeOff once the brake key is released. It stays set while the key is
                // held.
                m_brakeOff &= braking;

                ApplyRunnerFriction(braking && !m_brakeOff);

                ApplyAnimalHoldBack();

                ApplyAirDrag();
                ApplyStability();

                // Steering needs the runners on something.
                if (m_contacts.Count > 0) ApplyRiderControls(controls);
            }

            if (Plugin.Cfg.DebugLog.Value)
            {
                if ((m_debugTimer -= Time.fixedDeltaTime) < 0f)
                {
                    m_debugTimer = 1f;

                    // The force the runners actually applied, as acceleration, over the time it
                    // was being applied.
                    float span = Mathf.Max(Time.fixedTime - m_debugTime, 0.001f);
                    // Span is floored at 1 ms. Example: 50 N·s summed over 1 s on 100 kg gives 0.5
                    // m/s².
                    float along = m_debugAlong / m_body.mass / span;
                    float across = m_debugAcross / m_body.mass / span;
                    m_debugAlong = m_debugAcross = 0f;
                    m_debugTime = Time.fixedTime;

                    Plugin.Log.LogInfo($"sled {m_nview.GetZDO().m_uid}: friction along={along:0.000} across={across:0.000} m/s2, mu={SurfaceProbe.Friction(Surface):0.000}; surface={Surface} speed={Speed:0.00} contacts={m_contacts.Count} mass={m_body.mass:0} resting={m_resting} pulled={IsPulled()} rider={HasRider()}");
                }
            }

            // Collision callbacks after the physics step refill this list for the next
            // FixedUpdate.
            m_contacts.Clear();
        }

        /// <summary>Switches the runner friction between the high-friction resting material
        /// and the low one used while moving over anything.</summary>
        private void SetResting(bool resting)
        {
            // Also applies once at start, before any runner has a material set.
            if (resting == m_resting && m_runners.Count > 0) return;
            m_resting = resting;
            PhysicsMaterial material = resting ? m_restMaterial : m_slideMaterial;
            foreach (Collider c in m_runners) c.sharedMaterial = material;
            // Wakes the body so a sleeping sled reacts to the sliding forces.
            if (!resting) m_body.WakeUp();
        }

        private void UpdateOwnerSurface()
        {
            // Without contacts the last vote stands, except that floating switches it to water.
            if (m_contacts.Count == 0)
            {
                // With no contacts, floating is the only thing that can still change the surface.
                if (m_floating != null && m_floating.BeenFloating()) Surface = Surface.Water;
                return;
            }

            System.Array.Clear(m_surfaceVotes, 0, m_surfaceVotes.Length);
            // The enum values are used as indices, so they must run 0..N-1 without gaps.
            foreach (Contact c in m_contacts) m_surfaceVotes[(int)c.Surface]++;

            // Only a strictly higher count replaces the leader, so a tie goes to the lower enum
            // value.
            int best = 0;
            for (int i = 1; i < m_surfaceVotes.Length; i++)
                if (m_surfaceVotes[i] > m_surfaceVotes[best]) best = i;
            Surface = (Surface)best;
        }

        private void ApplyRunnerFriction(bool braking)
        {
            int count = m_contacts.Count;
            if (count == 0) return;

            float dt = Time.fixedDeltaTime;
            // Each contact's share of the weight. For 100 kg on 4 contacts that is about 245 N
            // each.
            float gravity = m_body.mass * Physics.gravity.magnitude / count;
            float perContact = m_body.mass / count * FrictionSolverScale;
            float brake = braking ? Plugin.Cfg.BrakeFriction.Value : 0f;

            foreach (Contact c in m_contacts)
            {
                // Scaled by how flat the contact is. A wall contact with Normal.y of 0 or less is
                // skipped.
                float maxForce = gravity * Mathf.Max(0f, c.Normal.y);
                if (maxForce <= 0f) continue;

                Vector3 along = Vector3.ProjectOnPlane(transform.forward, c.Normal);
                // Skips a contact whose normal lies along the runner, which leaves no direction to
                // slide in.
                if (along.sqrMagnitude < 0.0001f) continue;
                along.Normalize();
                Vector3 across = Vector3.Cross(c.Normal, along);

                Vector3 v = m_body.GetPointVelocity(c.Point);
                float vAlong = Vector3.Dot(v, along);
                float vAcross = Vector3.Dot(v, across);

                // The friction cap as an impulse. With mu 0.05, a 245 N share and dt 0.02 it is
                // 0.245 N·s.
                float friction = (SurfaceProbe.Friction(c.Surface) + brake) * maxForce * dt;
                float sideGrip = SurfaceProbe.Grip(c.Surface) * maxForce * dt;
                // Cancels velocity only up to the cap, so friction never reverses the motion.
                float fAlong = Mathf.Clamp(-vAlong * perContact, -friction, friction);
                // Sideways grip has its own coefficient and keeps the sled tracking along its
                // runners.
                float fAcross = Mathf.Clamp(-vAcross * perContact, -sideGrip, sideGrip);

                m_body.AddForceAtPosition(along * fAlong + across * fAcross, c.Point, ForceMode.Impulse);
                m_debugAlong += fAlong;
                // The absolute value keeps left and right sideways impulses from cancelling in the
                // log.
                m_debugAcross += Mathf.Abs(fAcross);
            }
        }

        // Keeps a sled harnessed to an animal from running into it, and eases it along when it
        // has fallen behind.
        private void ApplyAnimalHoldBack()
        {
            float back = Plugin.Cfg.AnimalHoldBack.Value;
            Character puller = Puller();
            // Refreshed every owner step that is not resting. IsHauledBy reads it.
            m_animalPuller = puller != null && !puller.IsPlayer() ? puller : null;
            // Player pullers are never held back, and a setting of 0 or less turns this off.
            if (back <= 0f || puller == null || puller.IsPlayer()) return;

            Vector3 pv = puller.m_nview.IsValid() && puller.m_nview.IsOwner()
                ? puller.m_currentVel : puller.GetVelocity();
            Vector3 along = Vector3.ProjectOnPlane(transform.forward, m_groundUp).normalized;
            Vector3 sledV = m_body.linearVelocity;
            // Positive while the sled is closing on the puller along its heading.
            float catchingUp = Vector3.Dot(sledV - pv, along);
            float forward = Vector3.Dot(sledV, along);

            float catchUp = HoldBack(catchingUp, back, Time.fixedDeltaTime);

            // Gravity pulling the sled backwards along its direction of travel.
            float slopeBack = Mathf.Max(0f, -Vector3.Dot(Physics.gravity, along));
            float holdUp = HoldUp(catchingUp, forward, slopeBack, back, Time.fixedDeltaTime);

            // Catch-up wins over hold-up, so at most one of them is applied per step.
            if (catchUp > 0f)
            {
                m_body.AddForce(-along * catchUp, ForceMode.VelocityChange);
            }
            else if (holdUp > 0f)
            {
                m_body.AddForce(along * holdUp, ForceMode.VelocityChange);
            }
        }

        /// <summary>The decision inside <see cref="ApplyAnimalHoldBack"/>, on its own
        /// so it can be read and tested separately.</summary>
        public static float HoldUp(float catchingUp, float alongSled, float slopeBack, float maxDecel, float dt)
        {
            // Only for a sled that is falling behind and not already moving forward.
            if (catchingUp > 0f || alongSled > StandingSpeed) return 0f;
            // Example: catchingUp -0.5, alongSled -0.2, slopeBack 2, maxDecel 3, dt 0.02 gives
            // min(0.2 + 0.04, 0.06) = 0.06.
            return Mathf.Min(Mathf.Max(0f,
                       Mathf.Min(-catchingUp, -alongSled)) + slopeBack * dt,
                   maxDecel * dt);
        }

        public static float HoldBack(float catchingUp, float maxDecel, float dt)
        {
            // Never more than the closing speed. Example: 0.5 with maxDecel 3 and dt 0.02 gives
            // 0.06.
            return catchingUp > 0f ? Mathf.Min(catchingUp, maxDecel * dt) : 0f;
        }

        // Quadratic air drag, plus a steep linear term above the configured maximum speed.
        private void ApplyAirDrag()
        {
            Vector3 v = m_body.linearVelocity;
            float speed = v.magnitude;
            // Below 0.5 m/s there is no drag, which also keeps the division below away from tiny
            // speeds.
            if (speed < 0.5f) return;
            float drag = Plugin.Cfg.AirDrag.Value * speed * speed;
            float max = Plugin.Cfg.MaxSpeed.Value;
            // Example: 100 kg at 2 m/s over the maximum adds 1200 N.
            if (speed > max) drag += m_body.mass * (speed - max) * 6f;
            m_body.AddForce(-v / speed * drag);
        }

        /// <summary>A torque with a spring towards "up along the ground" and damping
        /// against angular velocity, setting the roll and pitch axes only. Without
        /// it the prefab's 0.6 angular damping is what is left and a lurch that
        /// tips the sled onto its runner edge stays that way.</summary>
        private void ApplyStability()
        {
            float strength = Plugin.Cfg.Stability.Value;
            // Zero is a real setting and must mean no torque.
            if (strength <= 0f) return;

            // The ground's normal, not a constant up: an up torque is only level when the ground is.
            if (m_contacts.Count > 0)
            {
                Vector3 n = Vector3.zero;
                foreach (Contact c in m_contacts) n += c.Normal;

                // Eased in rather than set, so noisy contact normals do not make it shudder.
                m_groundUp = Vector3.Slerp(m_groundUp, n.normalized, ProbeInterval);
            }
            else
            {
                // With no contacts, the normal eases back to world up by a dt fraction each step.
                m_groundUp = Vector3.Slerp(m_groundUp, Vector3.up, Time.fixedDeltaTime);
            }

            Vector3 up = transform.up;
            Vector3 w = m_body.angularVelocity;
            // Removes the yaw part, so damping leaves steering spin alone.
            Vector3 roll = w - Vector3.Dot(w, up) * up;
            // The cross product turns up towards the ground normal, with strength equal to the
            // sine of the angle between them.
            m_body.AddTorque((Vector3.Cross(up, m_groundUp) * StabilitySpring
                              - roll * StabilityDamping) * strength, ForceMode.Acceleration);
        }

        private void ApplyRiderControls(Vector3 controls)
        {
            if (controls == Vector3.zero) return;

            Vector3 up = transform.up;
            float vAlong = Vector3.Dot(m_body.linearVelocity, transform.forward);

            float turn = Mathf.Clamp(controls.x, -1f, 1f);
            // Turn inputs of 0.1 or less are a dead zone.
            if (Mathf.Abs(turn) <= 0.1f) return;

            // The response is 0.35 at a standstill and reaches 1 at 3 m/s. At 1.5 m/s it is 0.5.
            float response = Mathf.Clamp(Mathf.Abs(vAlong) / 3f, 0.35f, 1f);
            float target = turn * 1.4f * Plugin.Cfg.SteerStrength.Value
                           * response * Mathf.Sign(vAlong + 0.01f);
            // Steering flips when reversing. Adding 0.01 makes a standstill count as forward.
            float wy = Vector3.Dot(m_body.angularVelocity, up);
            // Drives the yaw rate towards the target, scaled by SteerResponse.
            m_body.AddTorque(up * ((target - wy) * Plugin.Cfg.SteerResponse.Value),
                ForceMode.Acceleration);
        }

        private void Update()
        {
            // Runs before the validity check, so the shown surface keeps updating.
            m_shownSurface.Update(Surface, Time.time);

            if (!m_nview.IsValid()) return;

            float dt = Time.deltaTime;

            if (!m_nview.IsOwner())
            {
                if ((m_probeTimer -= dt) < 0f)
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

        /// <summary>Taking a seat takes the sled too: the local rider asks for ownership,
        /// re-sent every second until it lands, and held back for a while after the owner
        /// changes.</summary>
        private void UpdateRiderOwnership()
        {
            long owner = m_nview.GetZDO().GetOwner();
            if (owner != m_lastOwner)
            {
                m_lastOwner = owner;
                // Max keeps an already later request time from being pulled earlier.
                m_nextOwnRequest = Mathf.Max(m_nextOwnRequest, Time.time + 2f);
            }

            if (m_seat == null || m_nview.IsOwner() || IsPulled()) return;
            if (Time.time < m_nextOwnRequest || !m_seat.IsLocalRider()) return;

            // Re-sent every second until ownership arrives.
            m_nextOwnRequest = Time.time + 1f;
            m_nview.InvokeRPC("RPC_RequestOwn");
        }

        /// <summary>What is under the sled, for clients that do not own it and so have no
        /// runner contacts of their own.</summary>
        private Surface ProbeSurface()
        {
            m_probeHit = SurfaceProbe.ProbeBelow(transform, transform.position + Vector3.up * 0.6f,
                0.75f, out Surface hit);
            if (m_probeHit) return hit;

            // Floating counts as water; otherwise the last surface stays.
            return m_floating != null && m_floating.BeenFloating() ? Surface.Water : Surface;
        }

        /// <summary>Silences the vagon's wheel loops, which the prefab would otherwise play.
        /// The loops are already started, hence the per-frame silencing.</summary>
        private void UpdateAudio(float dt)
        {
            ZSFX[] loops = m_vagon.m_wheelLoops;
            if (loops == null) return;
            foreach (ZSFX loop in loops)
            {
                // Only writes when the volume is nonzero, so the call is skipped most frames.
                if (loop != null && loop.GetVolumeModifier() > 0f) loop.SetVolumeModifier(0f);
            }
        }

        // Snow presentation: spray from the runner tails and trails in powder.
        private void UpdateSnowEffects(float dt)
        {
            // Surface, not ShownSurface: the presentation follows what is underneath right now.
            if (!SurfaceProbe.IsSnowy(Surface) || Surface == Surface.Ice) return;
            // The second clause keeps an owner with a rider spraying on the raw brake key, even
            // when CurrentControls has dropped it.
            bool braking = CurrentControls().z < -0.5f
                || (m_nview.IsOwner() && m_controls.z < -0.5f && HasRider());

            if (Plugin.Cfg.SnowSpray.Value && Player.m_localPlayer != null)
            {
                // Spray starts above 4 m/s, or above 1.5 m/s while braking.
                if (Speed > 4f || (braking && Speed > 1.5f))
                {
                    if ((m_sprayTimer -= dt) < 0f)
                    {
                        // Braking gives 0.06 s. Otherwise 0.144 s at 4 m/s, falling to 0.072 s at
                        // 12 m/s and beyond.
                        m_sprayTimer = SprayInterval * (braking ? 0.5f
                            : Mathf.Lerp(1.5f, 0.6f, Speed / 12f));
                        GameObject spray = SprayPrefab();
                        if (spray != null)
                            foreach (Transform runnerTail in m_runnerTails)
                                Instantiate(spray, runnerTail.position,
                                    Quaternion.LookRotation(-transform.forward));
                    }
                }
            }

            // Trails only on the owner instance.
            if (Surface == Surface.Powder && m_nview.IsOwner()
                && Vector3.Distance(m_lastTrailPos, transform.position) > TrailStep)
            {
                // Reset even when no trail prefab is found, so a missing prefab is not looked up
                // every frame.
                m_lastTrailPos = transform.position;
                GameObject trail = TrailPrefab();
                if (trail != null)
                    foreach (Transform runnerTail in m_runnerTails)
                        Instantiate(trail, runnerTail.position, transform.rotation);
            }
        }

        /// <summary>Keeps the haul status effect on the local player while they are attached
        /// to this sled, and removes it when they detach.</summary>
        private void UpdateHauling()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // Each sled checks separately, so LocalPulled ends up as the last attached sled to
            // update.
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

        private static GameObject SprayPrefab()
        {
            // Cached for all sleds. A missing prefab is looked up again on each call until found.
            if (s_sprayPrefab == null && ZNetScene.instance != null)
                s_sprayPrefab = ZNetScene.instance.GetPrefab("fx_footstep_snow_run");
            return s_sprayPrefab;
        }

        private static GameObject TrailPrefab()
        {
            if (s_trailPrefab == null && ZNetScene.instance != null)
            {
                s_trailPrefab = ZNetScene.instance.GetPrefab("snow_walk_medium");
                // Fall back to the player's deep-snow footprint.
                if (s_trailPrefab == null && Player.m_localPlayer != null)
                    s_trailPrefab = Player.m_localPlayer.m_deepSnowWalkObj;
            }
            return s_trailPrefab;
        }

        private struct Contact
        {
            public Vector3 Point;
            public Vector3 Normal;
            public Surface Surface;
        }
    }
}
