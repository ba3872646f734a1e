// Stand-in for the game's characters: Character walks at its speed after its status effects and
// loses grip on slippery ground without ice shoes; Player adds stamina, attaching to a seat,
// doodad control and messages; SEMan and StatusEffect hold and apply status effects.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public static int s_slipperyStuffMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
    public ZNetView m_nview;
    public Rigidbody m_body;
    public ZSyncAnimation m_zanim;
    public SEMan m_seman;
    public Collider m_lastGroundCollider;
    public Vector3 m_currentVel;
    public bool m_iceShoes;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public float m_runStaminaDrain = 10f;
    /// <summary>What the controls ask for: direction and running.</summary>
    public Vector3 m_moveDir;
    public bool m_run;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_seman = new SEMan(this);
    }

    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_seman.Update(Time.fixedDeltaTime);
        if (!IsAttached()) UpdateWalking(Time.fixedDeltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        float speed = m_run ? m_runSpeed : m_walkSpeed;
        m_seman.ModifySpeed(speed, ref speed, this, m_moveDir);
        bool slips = !m_iceShoes && m_lastGroundCollider != null && (m_lastGroundCollider.name == "IceSurface"
            || m_lastGroundCollider.sharedMaterial != null && m_lastGroundCollider.sharedMaterial.dynamicFriction <= 0f
            && (s_slipperyStuffMask & 1 << m_lastGroundCollider.gameObject.layer) != 0);
        m_currentVel = Vector3.Lerp(m_currentVel, m_moveDir * speed, slips ? 0.1f : 1f);
        if (m_body != null) m_body.linearVelocity = m_currentVel;
        if (!m_run || m_moveDir == Vector3.zero) return;
        float drain = m_runStaminaDrain;
        m_seman.ModifyRunStaminaDrain(drain, ref drain, m_moveDir);
        UseStamina(drain * dt);
    }

    public virtual bool IsPlayer() => false;
    public virtual bool IsAttached() => false;
    public virtual bool IsEncumbered() => false;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;
    public SEMan GetSEMan() => m_seman;
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_nextId;
    public GameObject m_deepSnowWalkObj;
    public float m_stamina = 100f;
    public float m_maxCarryWeight = 300f;
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    private long m_playerID;
    private bool m_attached;
    private Transform m_attachPoint;
    private string m_attachAnimation = "";
    private Vector3 m_detachOffset;
    private IDoodadController m_doodadController;

    /// <summary>Stand-in only: the last message shown to this player, localized.</summary>
    public string LastMessage { get; private set; }

    protected override void Awake()
    {
        base.Awake();
        m_playerID = ++s_nextId;
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_attached && m_attachPoint != null)
        {
            transform.position = m_attachPoint.position;
            if (m_body != null) m_body.linearVelocity = Vector3.zero;
        }
    }

    public static List<Player> GetAllPlayers() => s_players;
    public long GetPlayerID() => m_playerID;
    public override bool IsPlayer() => true;
    public override bool IsAttached() => m_attached;
    /// <summary>
    /// The game compares against the carry limit after status effects, such as a belt that raises
    /// it; here only m_maxCarryWeight counts.
    /// </summary>
    public override bool IsEncumbered() => m_inventory.GetTotalWeight() > m_maxCarryWeight;
    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount;
    /// <summary>
    /// Stamina only goes down in this stub; the game's player regenerates it over time.
    /// </summary>
    public override void UseStamina(float stamina) => m_stamina = Mathf.Max(0f, m_stamina - stamina);
    /// <summary>
    /// Nothing is shown on screen in this stub; the localized text is only kept in LastMessage, for
    /// any player rather than just the local one.
    /// </summary>
    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        LastMessage = Localization.instance.Localize(msg);

    /// <summary>Uses what is under the crosshair.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        var interactable = go.GetComponentInParent<Interactable>();
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    /// <summary>The player's keys: movement, run and jump. A doodad being controlled gets them
    /// instead; jump lets go of it.</summary>
    public void SetControls(Vector3 movedir, bool run = false, bool jump = false)
    {
        if (m_doodadController != null && m_doodadController.IsValid())
        {
            if (jump)
            {
                var controller = m_doodadController;
                m_doodadController = null;
                controller.OnUseStop(this);
            }
            else m_doodadController.ApplyControlls(movedir, transform.forward, run, false, false);
            return;
        }
        m_moveDir = movedir;
        m_run = run;
    }

    public void StartDoodadControl(IDoodadController shipControl) => m_doodadController = shipControl;
    public IDoodadController GetDoodadController() => m_doodadController;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation;
        if (m_zanim != null) m_zanim.SetBool(attachAnimation, true);
        transform.position = attachPoint.position;
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        if (m_zanim != null) m_zanim.SetBool(m_attachAnimation, false);
        m_attached = false;
        m_attachPoint = null;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    public float m_time;
    public Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
    public virtual void Setup(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public virtual string GetIconText() => m_ttl > 0f ? Mathf.Max(0f, m_ttl - m_time).ToString("0") : "";
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character) => m_character = character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public bool HaveStatusEffect(int nameHash) => m_statusEffects.Any(s => s.NameHash() == nameHash);

    /// <summary>The effect registered under the hash, once.</summary>
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var existing = m_statusEffects.FirstOrDefault(s => s.NameHash() == nameHash);
        if (existing != null)
        {
            if (resetTime) existing.m_time = 0f;
            return existing;
        }
        var registered = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (registered == null) return null;
        var effect = registered.Clone();
        effect.Setup(m_character);
        m_statusEffects.Add(effect);
        return effect;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(s => s.NameHash() == nameHash) > 0;

    public void Update(float dt)
    {
        foreach (var effect in m_statusEffects.ToArray())
        {
            effect.UpdateStatusEffect(dt);
            if (effect.IsDone()) m_statusEffects.Remove(effect);
        }
    }

    public void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
    {
        foreach (var effect in m_statusEffects) effect.ModifySpeed(baseSpeed, ref speed, character, dir);
    }

    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
    {
        foreach (var effect in m_statusEffects) effect.ModifyRunStaminaDrain(baseDrain, ref drain, dir);
    }
}
