/*
 * Lets one player at a time ride a sled or cart seat by routing every claim through the owner of
 * the vehicle's network object. Interact sends a request RPC; only the owner acts on it, storing
 * the granted player's ID in the object's ZDO and answering the requester alone. The requester
 * attaches itself only when that answer arrives. Releasing clears the stored ID, detaches the
 * player and sets them down with the vehicle's motion. When no SledController is found above the
 * seat, it counts as a cart seat: it is gated by config and passes no steering.
 */
using UnityEngine;

namespace WinterSled;

internal class SledSeat : MonoBehaviour, Interactable, Hoverable, IDoodadController {
    /// <summary>
    /// ZDO key holding the player ID of the current rider; 0 means the seat is free.
    /// </summary>
    private static readonly int s_rider = "wintersled_rider".GetStableHashCode();
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new(0f, 0.05f, 0f);
    public float m_useDistance = 3f;
    private ZNetView m_nview;
    private SledController m_sled;
    private Vagon m_vagon;
    private Rigidbody m_body;

    /// <summary>
    /// A seat with no SledController among its parents belongs to a cart (Vagon).
    /// </summary>
    private bool InCart => m_sled == null;

    private void Start() {
        m_nview = GetComponentInParent<ZNetView>();
        m_sled = GetComponentInParent<SledController>();
        m_vagon = GetComponentInParent<Vagon>();
        m_body = GetComponentInParent<Rigidbody>();
        // Without a valid net view no RPCs are registered and the component stays disabled.
        if (m_nview == null || !m_nview.IsValid()) { enabled = false; return; }
        m_nview.Register<long>("WinterSled_RequestSeat", RPC_RequestSeat);
        m_nview.Register<long>("WinterSled_ReleaseSeat", RPC_ReleaseSeat);
        m_nview.Register<bool>("WinterSled_SeatResponse", RPC_SeatResponse);
        // The owner resets the rider to 0, so the seat starts out free.
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(s_rider, 0L);
    }

    public bool Interact(Humanoid user, bool hold, bool alt) {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (user is not Player p || p.IsEncumbered() || p.IsAttached()) return false;
        if (!InUseDistance(p)) return false;
        if (InCart && !Plugin.Cfg.CartSeat.Value) return false;
        // Always returns false: seating happens later, in RPC_SeatResponse, and only if the owner
        // grants it.
        m_nview.InvokeRPC("WinterSled_RequestSeat", p.GetPlayerID());
        return false;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() {
        if (InCart && !Plugin.Cfg.CartSeat.Value) return "";
        if (Player.m_localPlayer == null || !InUseDistance(Player.m_localPlayer))
            return Localization.instance.Localize("<color=#888888>$piece_toofar</color>");
        return Localization.instance.Localize(VehicleName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $wintersled_ride");
    }

    public string GetHoverName() => Localization.instance.Localize(VehicleName());

    private string VehicleName() => InCart && m_vagon != null ? m_vagon.m_name : "$piece_wintersled";

    /// <summary>
    /// Only the movement direction is used, and only on a sled; cart seats pass on no controls.
    /// </summary>
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block) {
        if (m_sled != null)
            m_sled.SetLocalControls(moveDir);
    }

    /// <summary>
    /// The stored ID is cleared first, then the player is detached, repositioned and the load
    /// display refreshed.
    /// </summary>
    public void OnUseStop(Player player) {
        if (m_nview != null && m_nview.IsValid())
            m_nview.InvokeRPC("WinterSled_ReleaseSeat", player.GetPlayerID());
        player.AttachStop();
        StepOff(player);
        RefreshLoad();
    }

    private void RefreshLoad() {
        if (m_vagon != null) m_vagon.UpdateLoadVisualization();
    }

    /// <summary>
    /// Places the player 0.05 above the attach point and gives them the vehicle body's velocity at
    /// that point, so they leave with the vehicle's motion instead of from rest.
    /// </summary>
    private void StepOff(Player player) {
        Vector3 position = m_attachPoint.position + Vector3.up * 0.05f;
        player.transform.position = position;
        if (player.m_body != null) {
            player.m_body.position = position;
            player.m_body.linearVelocity = m_body != null ? m_body.GetPointVelocity(position) : Vector3.zero;
        }
    }

    public Component GetControlledComponent() => InCart ? m_vagon : m_sled;

    public Vector3 GetPosition() => transform.position;

    public bool IsValid() => this != null && m_nview != null && m_nview.IsValid();

    public bool IsLocalRider() {
        Player p = Player.m_localPlayer;
        return p != null && p.IsAttached() && p.GetDoodadController() == (IDoodadController)this;
    }

    public long GetRider() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(s_rider) : 0L;

    /// <summary>
    /// A stored rider counts only if that player is loaded and within 2 units of the attach point;
    /// a rider 3 units away returns false, which lets someone else take the seat.
    /// </summary>
    public bool HaveValidRider() {
        long id = GetRider();
        if (id == 0L) return false;
        foreach (Player p in Player.GetAllPlayers())
            if (p.GetPlayerID() == id)
                return Vector3.Distance(p.transform.position, m_attachPoint.position) < 2f;
        return false;
    }

    private void RPC_RequestSeat(long sender, long playerID) {
        if (!m_nview.IsOwner()) return;
        // Granted when the requester already holds the seat or the stored rider is absent or too
        // far away.
        bool granted = GetRider() == playerID || !HaveValidRider();
        if (granted) m_nview.GetZDO().Set(s_rider, playerID);
        // The answer goes only to the requesting peer.
        m_nview.InvokeRPC(sender, "WinterSled_SeatResponse", granted);
    }

    private void RPC_ReleaseSeat(long sender, long playerID) {
        // Only the current rider's own release clears the seat; releases naming anyone else are
        // ignored.
        if (m_nview.IsOwner() && GetRider() == playerID) m_nview.GetZDO().Set(s_rider, 0L);
    }

    private void RPC_SeatResponse(long sender, bool granted) {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        if (!granted) { p.Message(MessageHud.MessageType.Center, "$msg_inuse"); return; }
        p.StartDoodadControl(this);
        p.AttachStart(m_attachPoint, m_body.gameObject, false, false, false, Plugin.Cfg.SeatAnimation.Value, m_detachOffset, null);
        RefreshLoad();
        // Cart seats stop here; sleds also show the controls hint and tell the controller a local
        // rider sat down.
        if (InCart) return;
        p.Message(MessageHud.MessageType.Center, Translations.ControlsHint);
        m_sled.OnLocalRiderSeated();
    }

    private bool InUseDistance(Humanoid human) => Vector3.Distance(human.transform.position, m_attachPoint.position) < m_useDistance;

    public float GetHoverOffset() => 0f;
}
