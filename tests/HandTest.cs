/*
 * Drives the hand receiver with synthetic 21-point hands, injected as packets with
 * useExternalInput on or sent as JSON on port 5053, and checks gesture events, swipes, the
 * stale-hand timeout and the components that read the receiver. Right injects one right-hand
 * packet and runs frames; a null points array marks the hand absent. Hand sets pinch, grab or open
 * by just two distances.
 */
using System.Collections.Generic;
using System.Linq;
using FaceTracking;
using UnityEngine;
using Xunit;

public class HandTest : SceneTest
{
    /// <summary>
    /// A hand with a knuckle span (5 to 17) of 0.1: tips 8, 12, 16, 20 at reach from the wrist, thumb tip 4 at tipGap
    /// from the index tip, all shifted by wristX.
    /// </summary>
    internal static float[] Hand(float tipGap, float reach, float wristX = 0f)
    {
        // Unset points stay at the origin with the wrist (0). Against the 0.1 knuckle span,
        // Hand(0.01, 0.05) reads as a pinch, Hand(0.05, 0.03) as a grab and Hand(0.05, 0.08) as
        // open, as the gesture test below shows.
        var points = new Vector3[21];
        points[5] = new Vector3(0.1f, 0f, 0f);
        points[8] = points[12] = points[16] = points[20] = new Vector3(0f, reach, 0f);
        points[4] = new Vector3(tipGap, reach, 0f);
        // Flattened as x, y, z per point, 63 floats, so point i's x sits at index 3i.
        return points.SelectMany(p => new[] { p.x + wristX, p.y, p.z }).ToArray();
    }

    static HandGestureReceiverUDP Receiver() =>
        Add<HandGestureReceiverUDP>("Hands", ("useExternalInput", true), ("positionSmooth", 0f));

    static void Right(HandGestureReceiverUDP receiver, float[] points, int frames = 1)
    {
        receiver.InjectPacket(new HandPacket { rightDetected = points != null, rightLandmarks = points });
        Frames(frames);
    }

    static Vector3[] Points(float[] flat) => Enumerable.Range(0, 21).Select(i => new Vector3(flat[i * 3], flat[i * 3 + 1], flat[i * 3 + 2])).ToArray();

    [Fact]
    public void ReceiverTakesAHandOverUdp()
    {
        var receiver = Add<HandGestureReceiverUDP>("Hands", ("positionSmooth", 0f));
        Frames(1);
        var hand = Hand(0.05f, 0.05f);
        Deliver(receiver, 5053, "{\"rightDetected\":true,\"rightLandmarks\":[" +
            string.Join(",", hand.Select(f => f.ToString(System.Globalization.CultureInfo.InvariantCulture))) + "]}");

        Assert.True(receiver.rightDetected);
        Assert.Equal(Points(hand), receiver.rightLandmarks);
        Assert.False(receiver.leftDetected);
        // Only the right hand was sent, so the left stays undetected with all points zero.
        Assert.All(receiver.leftLandmarks, p => Assert.Equal(Vector3.zero, p));
    }

    [Fact]
    public void GesturesFireOnChangeAndReleaseOnLoss()
    {
        var receiver = Receiver();
        var events = new List<string>();
        receiver.OnPinchRight += on => events.Add("pinch " + on);
        receiver.OnGrabRight += on => events.Add("grab " + on);
        receiver.OnOpenRight += on => events.Add("open " + on);

        // Three frames of the same pinch give a single event: events fire on change, not per
        // frame.
        Right(receiver, Hand(0.01f, 0.05f), 3);
        Assert.Equal(new[] { "pinch True" }, events);
        Right(receiver, Hand(0.05f, 0.03f));
        Assert.Equal(new[] { "pinch True", "pinch False", "grab True" }, events);
        Right(receiver, Hand(0.05f, 0.08f));
        Assert.Equal(new[] { "grab False", "open True" }, events.Skip(3));
        Right(receiver, null, 2);
        Assert.Equal(new[] { "open False" }, events.Skip(5));

        // The packet's own flags win over what the points show.
        receiver.InjectPacket(new HandPacket { rightDetected = true, rightLandmarks = Hand(0.05f, 0.05f), hasGestureData = true, grabRight = true });
        Frames(1);
        // The points here show no gesture, yet grabRight in a packet with hasGestureData raises
        // grab.
        Assert.Equal(new[] { "grab True" }, events.Skip(6));
    }

    [Fact]
    public void AStalePacketSwipesOnceAndIsLostAfterTheTimeout()
    {
        var receiver = Receiver();
        var swipes = new List<Vector2>();
        var grabs = new List<bool>();
        receiver.OnSwipe += swipes.Add;
        receiver.OnGrabRight += grabs.Add;
        receiver.InjectPacket(new HandPacket { rightDetected = true, rightLandmarks = Hand(0.05f, 0.05f), hasGestureData = true, grabRight = true, swipeX = 1f });
        // The one packet is never refreshed; its swipe fires once over 20 frames and the hand
        // still counts as present.
        Frames(20);
        Assert.Single(swipes);
        Assert.True(receiver.rightDetected);

        Frames(50);
        // After 50 more frames the stale hand has timed out: its points are cleared to zero and
        // its held grab is released.
        Assert.False(receiver.rightDetected);
        Assert.All(receiver.rightLandmarks, p => Assert.Equal(Vector3.zero, p));
        Assert.Equal(new[] { true, false }, grabs);
    }

    [Fact]
    public void SwipeFiresOnceForAWristJump()
    {
        var receiver = Receiver();
        var swipes = new List<Vector2>();
        receiver.OnSwipe += swipes.Add;
        // Twenty still frames, then two 0.1 steps of the wrist in x; one swipe is expected, with x
        // 1.
        Right(receiver, Hand(0.05f, 0.05f), 20);
        Right(receiver, Hand(0.05f, 0.05f, 0.1f));
        Right(receiver, Hand(0.05f, 0.05f, 0.2f));

        Assert.Single(swipes);
        Assert.Equal(1f, swipes[0].x, 4);
    }

    [Fact]
    public void AnimatorFollowsTheRightHand()
    {
        var receiver = Receiver();
        var avatar = new GameObject("Avatar");
        var animator = avatar.AddComponent<Animator>();
        // The animator component is not given the receiver; it is expected to find the one in the
        // scene.
        Add<HandGestureAnimator>(avatar, ("targetAnimator", animator));

        Right(receiver, Hand(0.01f, 0.05f));
        Assert.Equal("Pinch", animator.lastTrigger);
        Right(receiver, Hand(0.05f, 0.03f));
        Assert.True(animator.GetBool("Grabbing"));
        Right(receiver, Hand(0.05f, 0.08f));
        Assert.False(animator.GetBool("Grabbing"));
        Assert.Equal("Open", animator.lastTrigger);
    }

    [Fact]
    public void GizmosDrawEachDetectedHand()
    {
        var receiver = Receiver();
        var gizmos = Add<HandDebugGizmos>("Gizmos", ("gizmoSize", 0.02f));
        gizmos.transform.position = new Vector3(1f, 0f, 0f);
        gizmos.transform.localScale = new Vector3(2f, 2f, 2f);
        var hand = Hand(0.05f, 0.05f);
        Right(receiver, hand);

        // Only the right hand is detected, so 21 spheres; each goes through the gizmo transform,
        // so landmark p is drawn at p * 2 + (1, 0, 0).
        Assert.Equal(21, Gizmos.drawn.Count);
        Assert.All(Gizmos.drawn, s => Assert.Equal((s.kind, s.radius, s.color), ("sphere", 0.02f, Color.magenta)));
        Assert.Equal(Points(hand).Select(p => p * 2f + new Vector3(1f, 0f, 0f)), Gizmos.drawn.Select(s => s.from));
    }

    [Fact]
    public void PinchTurnsTheTarget()
    {
        var receiver = Receiver();
        var dial = new GameObject("Dial").transform;
        dial.rotation = Quaternion.Euler(0f, 10f, 0f);
        Add<PinchDistanceToExtraObjectRotation>(dial.gameObject, ("handReceiver", receiver), ("smooth", 0f));
        Right(receiver, Hand(0.05f, 0.05f), 2);
        // From a yaw of 10, a thumb-index gap of 0.05 is expected to add 45 degrees.
        Assert.Equal(55f, dial.rotation.eulerAngles.y, 3);

        // Disabling and enabling again keeps the base, so the angle does not stack.
        var pinch = dial.GetComponent<PinchDistanceToExtraObjectRotation>();
        pinch.enabled = false;
        pinch.enabled = true;
        Right(receiver, Hand(0.05f, 0.05f), 2);
        // The base of 10 survives the re-enable, so the result is again 55 and not 100.
        Assert.Equal(55f, dial.rotation.eulerAngles.y, 3);
    }

    [Fact]
    public void PinchTurnsAboutTheWorldAxisAndHoldsWithoutAHand()
    {
        var receiver = Receiver();
        var dial = new GameObject("Dial").transform;
        dial.rotation = Quaternion.Euler(0f, 90f, 0f);
        Add<PinchDistanceToExtraObjectRotation>(dial.gameObject, ("handReceiver", receiver), ("smooth", 0f),
            ("rotationSpace", Space.World), ("rotationAxis", new Vector3(1f, 0f, 0f)));
        Right(receiver, Hand(0.05f, 0.05f), 2);
        // 45 degrees about the world x axis goes on top of the starting 90-degree yaw, so
        // AngleAxis stands on the left of the product.
        var turned = Quaternion.AngleAxis(45f, new Vector3(1f, 0f, 0f)) * Quaternion.Euler(0f, 90f, 0f);
        Assert.Equal(0f, Quaternion.Angle(turned, dial.rotation), 2);

        // Losing the hand keeps the last rotation rather than returning to the base.
        Right(receiver, null, 2);
        Assert.Equal(0f, Quaternion.Angle(turned, dial.rotation), 2);
    }
}
