/*
 * Tests the seat that sleds and carts get. Taking it plays the configured sit animation and shows
 * a key hint, and leaving sets the rider down just above the attach point with the sled's
 * velocity. A taken or distant seat refuses others, and a remote owner grants the seat through an
 * RPC. A cart seat carries a passenger without steering, and none at all with CartSeat off.
 */
using UnityEngine;
using WinterSled;
using Xunit;

public class SeatTests : Host
{
    /// <summary>
    /// This is the ZDO key under which the seat stores the rider's id; the cart test reads it to
    /// confirm that nobody was recorded.
    /// </summary>
    private static readonly int s_rider = "wintersled_rider".GetStableHashCode();

    [Fact]
    public void Seat_IsTakenWithTheAnimationAndTheHintAndLeftWithTheSledsVelocity()
    {
        var sled = Place(SledBuilder.PrefabName, Vector3.zero);
        var seat = sled.GetComponentInChildren<SledSeat>();
        var rider = NewPlayer(Vector3.zero);
        Sit(rider, sled);

        Assert.True(rider.IsAttached());
        Assert.Same(seat, rider.GetDoodadController());
        Assert.True(rider.GetComponentInChildren<Animator>().GetBool(ZSyncAnimation.GetHash("emote_sit")));
        // The hint uses $KEY_ placeholders for keyboard keys, and the gamepad test expects stick
        // names instead.
        Assert.Equal("[$KEY_Left/$KEY_Right] steer   [$KEY_Backward] brake / back   [$KEY_Forward] push off   [$KEY_Jump] get off", rider.LastMessage);
        Assert.Equal(rider.GetPlayerID(), seat.GetRider());
        Assert.True(seat.IsLocalRider());
        Assert.Equal("Winter Sled", seat.GetHoverName());
        Assert.Equal("Winter Sled\n[<color=yellow><b>$KEY_Use</b></color>] Ride", seat.GetHoverText());

        Frames.Step();
        sled.GetComponent<Rigidbody>().linearVelocity = new Vector3(2f, 0f, 0f);
        // Jumping gets off the seat. The rider id returns to 0, the player is placed 0.05 above
        // the attach point with the sled's 2 m/s, and the sit bool is cleared.
        rider.SetControls(Vector3.zero, jump: true);
        Assert.False(rider.IsAttached());
        Assert.Equal(0L, seat.GetRider());
        Assert.Equal(seat.m_attachPoint.position + Vector3.up * 0.05f, rider.transform.position);
        Assert.Equal(new Vector3(2f, 0f, 0f), rider.m_body.linearVelocity);
        Assert.False(rider.GetComponentInChildren<Animator>().GetBool(ZSyncAnimation.GetHash("emote_sit")));
    }

    [Fact]
    public void Seat_TakenByAnother_AnswersInUse_AndTooFarDoesNothing()
    {
        // With attach_chair configured and a gamepad active, the first rider gets that animation
        // and a stick hint.
        Cfg.SeatAnimation.Value = "attach_chair";
        ZInput.GamepadActive = true;
        var sled = Place(SledBuilder.PrefabName, Vector3.zero);
        var seat = sled.GetComponentInChildren<SledSeat>();
        var first = NewPlayer(Vector3.zero);
        Sit(first, sled);
        Assert.StartsWith("[$KEY_JoyLStickLeft/$KEY_JoyLStickRight] steer", first.LastMessage);
        Assert.True(first.GetComponentInChildren<Animator>().GetBool(ZSyncAnimation.GetHash("attach_chair")));

        var second = NewPlayer(Vector3.zero);
        // A second player is refused with $msg_inuse, and the seat keeps the first rider.
        Sit(second, sled);
        Assert.False(second.IsAttached());
        Assert.Equal("$msg_inuse", second.LastMessage);
        Assert.Equal(first.GetPlayerID(), seat.GetRider());

        // Four units from the attach point is out of reach. Interact returns false and the hover
        // text turns grey with $piece_toofar.
        var far = NewPlayer(seat.m_attachPoint.position + new Vector3(4f, 0f, 0f));
        Frames.Step();
        Assert.False(far.Interact(seat.gameObject, false, false));
        Assert.Equal("<color=#888888>$piece_toofar</color>", seat.GetHoverText());
        Assert.Equal(first.GetPlayerID(), seat.GetRider());

        // A rider who went away without getting off no longer holds the seat.
        first.AttachStop();
        // AttachStop plus moving 10 units away is enough for the seat to let the second player
        // sit.
        first.transform.position += new Vector3(10f, 0f, 0f);
        Sit(second, sled);
        Assert.True(second.IsAttached());
    }

    [Fact]
    public void Seat_OnARemoteSled_AsksForOwnershipOnceSeated()
    {
        var sled = Place(SledBuilder.PrefabName, Vector3.zero);
        var view = sled.GetComponent<ZNetView>();
        var rider = NewPlayer(Vector3.zero);
        Frames.Step();
        // After peer 2 becomes owner, a granted SeatResponse seats the player at once and sends
        // exactly one ownership request.
        view.GetZDO().SetOwner(2);
        int asked = 0;
        view.Register("RPC_RequestOwn", (long sender) => asked++);

        // The remote owner grants the seat.
        rider.transform.position = sled.GetComponentInChildren<SledSeat>().m_attachPoint.position;
        view.InvokeRPC(LocalPeer.Id, "WinterSled_SeatResponse", true);
        Assert.True(rider.IsAttached());
        Assert.Equal(1, asked);
    }

    [Fact]
    public void CartSeat_SeatsAPassengerWithoutSteering_OrNothingWhenOff()
    {
        var cart = Place("Cart", Vector3.zero);
        var seat = cart.GetComponentInChildren<SledSeat>();
        var passenger = NewPlayer(Vector3.zero);
        // A cart passenger sits without any hint message, and the seat controls the cart's Vagon.
        Sit(passenger, cart);
        Assert.True(passenger.IsAttached());
        Assert.Null(passenger.LastMessage);
        Assert.Same(cart.GetComponent<Vagon>(), seat.GetControlledComponent());
        // Forward input leaves the cart at zero velocity, so the passenger neither steers nor
        // pushes.
        passenger.SetControls(Vector3.forward);
        Frames.Step();
        Assert.Equal(Vector3.zero, cart.GetComponent<Rigidbody>().linearVelocity);
        passenger.SetControls(Vector3.zero, jump: true);

        // With CartSeat off the hover text is empty, sitting fails, and the rider key in the ZDO
        // stays 0.
        Cfg.CartSeat.Value = false;
        Assert.Equal("", seat.GetHoverText());
        Sit(passenger, cart);
        Assert.False(passenger.IsAttached());
        Assert.Equal(0L, cart.GetComponent<ZNetView>().GetZDO().GetLong(s_rider));
    }
}
