/*
 * Checks the face-packet consumers by delivering JSON datagrams on port 5052 and reading the
 * transforms they move. Each test builds a target, adds one component with smoothing at 0 so a
 * single packet takes full effect, runs a frame, then delivers packets and compares positions or
 * yaw angles. Rotation packets carry the 4x4 matrix built by Yaw.
 */
using FaceTracking;
using UnityEngine;
using Xunit;

public class FaceTrackingTest : SceneTest
{
    const string First = "{\"hasFace\":true,\"pos\":[0.5,0.5,1.0]}";
    const string Second = "{\"hasFace\":true,\"pos\":[0.6,0.4,1.1]}";

    /// <summary>A face packet whose m44 is the row-major matrix of Quaternion.Euler(0, degrees, 0).</summary>
    static string Yaw(float degrees, string pos = "")
    {
        // Row-major rotation about y: row one is (c, 0, s), row three (-s, 0, c). Invariant
        // formatting keeps a dot as the decimal point; pos, when given, must end with a comma
        // because it is pasted in before m44.
        float c = System.MathF.Cos(degrees * Mathf.Deg2Rad), s = System.MathF.Sin(degrees * Mathf.Deg2Rad);
        return System.FormattableString.Invariant($"{{\"hasFace\":true,{pos}\"m44\":[{c},0,{s},0, 0,1,0,0, {-s},0,{c},0, 0,0,0,1]}}");
    }

    static Transform Target(Vector3 position, float yaw = 0f)
    {
        var t = new GameObject("Target").transform;
        t.position = position;
        t.rotation = Quaternion.Euler(0f, yaw, 0f);
        return t;
    }

    [Fact]
    public void HeadFollowsTheFaceFromItsFirstPacket()
    {
        var head = Target(new Vector3(0f, 1f, 0f));
        var tracker = Add<HeadFaceTracker>(head.gameObject, ("positionSmooth", 0f));
        Frames(1);
        Deliver(tracker, 5052, First);
        Deliver(tracker, 5052, Second);

        // Between the packets pos changes by (0.1, -0.1, 0.1); the head is expected to move from
        // (0, 1, 0) by (-0.04, +0.04, +0.06).
        Near(new Vector3(-0.04f, 1.04f, 0.06f), head.position);
        Assert.True(tracker.TryGetLatestPacket(out var packet));
        Assert.Equal(new[] { 0.6f, 0.4f, 1.1f }, packet.pos);
    }

    [Fact]
    public void HeadTrackerRules()
    {
        var head = Target(new Vector3(0f, 1f, 0f));
        var tracker = Add<HeadFaceTracker>(head.gameObject, ("positionSmooth", 0f));
        Frames(1);
        tracker.SetBasePosition(new Vector3(5f, 0f, 0f), true);
        Assert.Equal(new Vector3(5f, 0f, 0f), head.position);

        // A malformed datagram is dropped; a packet without a face leaves the head where it is.
        Deliver(tracker, 5052, First);
        // The head is moved by hand after a good packet, so any later change could only come from
        // the bad or faceless packets.
        var before = head.position = new Vector3(1f, 2f, 3f);
        Send(5052, "{not json");
        Deliver(tracker, 5052, "{\"hasFace\":false,\"pos\":[0.9,0.9,0.9]}");
        Frames(2);
        Assert.Equal(before, head.position);

        tracker.provideLatestPacket = false;
        Assert.False(tracker.TryGetLatestPacket(out _));
    }

    [Fact]
    public void FollowerTurnsByTheFaceRotation()
    {
        var target = Target(Vector3.zero, 10f);
        var follower = Add<FaceRotationFollower>(target.gameObject, ("rotationSmooth", 0f));
        Frames(1);
        Deliver(follower, 5052, Yaw(0f));
        Deliver(follower, 5052, Yaw(20f));
        // The target starts at yaw 10; a 20-degree face turn is expected to end at 34, 24 degrees
        // past the start.
        Assert.Equal(34f, target.rotation.eulerAngles.y, 3);

        // Without 16 matrix values the packet changes nothing.
        Deliver(follower, 5052, "{\"hasFace\":true,\"m44\":[1,0,0,0]}");
        Frames(1);
        Assert.Equal(34f, target.rotation.eulerAngles.y, 3);
    }

    [Fact]
    public void GazeCameraTurnsWithinItsLimits()
    {
        var target = Target(Vector3.zero);
        var gaze = Add<FaceGazeCameraController>(target.gameObject,
            ("positionSmooth", 0f), ("positionFastSmooth", 0f), ("rotationSmooth", 0f), ("rotationFastSmooth", 0f));
        Frames(1);
        Deliver(gaze, 5052, Yaw(0f));
        Deliver(gaze, 5052, Yaw(70f));
        // A 70-degree face turn is expected to stop at the 60-degree limit.
        Assert.Equal(60f, target.rotation.eulerAngles.y, 3);
    }

    [Fact]
    public void GazeCameraDeadZoneAndPosition()
    {
        var target = Target(new Vector3(0f, 1f, 0f));
        var gaze = Add<FaceGazeCameraController>(target.gameObject,
            ("positionSmooth", 0f), ("positionFastSmooth", 0f), ("rotationSmooth", 0f), ("rotationFastSmooth", 0f));
        Frames(1);
        Deliver(gaze, 5052, Yaw(0f, "\"pos\":[0.5,0.5,1.0],"));
        Deliver(gaze, 5052, Yaw(0.3f, "\"pos\":[0.6,0.4,1.1],"));

        // The 0.3-degree turn is inside the dead zone and leaves the rotation at identity, while
        // the pos step (0.1, -0.1, 0.1) still moves the target from (0, 1, 0) to (-0.2, 1.2, 2.2).
        Near(new Vector3(-0.2f, 1.2f, 2.2f), target.position);
        Assert.Equal(0f, Quaternion.Angle(Quaternion.identity, target.rotation));
    }
}
