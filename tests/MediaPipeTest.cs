/*
 * Runs the MediaPipe-based trackers against landmarker results written straight into
 * FaceLandmarker.cameraSees and HandLandmarker.cameraSees, and checks what reaches the head, the
 * latest face packet, the hand receiver and the pinch dial. Most tests place a Bootstrap first and
 * wait with Until for the first result; resetting cameraSees to default makes the trackers report
 * nothing within three frames.
 */
using System.Collections.Generic;
using System.Linq;
using FaceTracking;
using Mediapipe.Tasks.Components.Containers;
using Mediapipe.Tasks.Vision.Core;
using Mediapipe.Tasks.Vision.FaceLandmarker;
using Mediapipe.Tasks.Vision.HandLandmarker;
using Mediapipe.Unity;
using Mediapipe.Unity.Sample;
using UnityEngine;
using Xunit;

public class MediaPipeTest : SceneTest
{
    static NormalizedLandmarks Marks(params float[] xyz) => new NormalizedLandmarks(
        Enumerable.Range(0, xyz.Length / 3).Select(i => new NormalizedLandmark(xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2])).ToList());

    /// <summary>
    /// Three face points at x - 0.1, x, x + 0.1 with y 0.5, 0.4, 0.6: their centroid is (x, 0.5, 0)
    /// and point 1 is (x, 0.4, 0). The transformation matrix translates by (1, 2, 3).
    /// </summary>
    static void SeeFace(float x) => FaceLandmarker.cameraSees = new FaceLandmarkerResult
    {
        faceLandmarks = new List<NormalizedLandmarks> { Marks(x - 0.1f, 0.5f, 0f, x, 0.4f, 0f, x + 0.1f, 0.6f, 0f) },
        facialTransformationMatrixes = new List<Matrix4x4> { Matrix4x4.Translate(new Vector3(1f, 2f, 3f)) },
    };

    static void SeeHands(params (string label, float[] points, float[] world)[] hands) => HandLandmarker.cameraSees = new HandLandmarkerResult
    {
        handedness = hands.Select(h => new Classifications(h.label == null ? new List<Category>() : new List<Category> { new Category(h.label) })).ToList(),
        handLandmarks = hands.Select(h => Marks(h.points)).ToList(),
        handWorldLandmarks = hands.Select(h => new Landmarks(Enumerable.Range(0, 21).Select(i => new Landmark(h.world[i * 3], h.world[i * 3 + 1], h.world[i * 3 + 2])).ToList())).ToList(),
    };

    static FaceTracking.FacePacket Packet(MediaPipeHeadFaceTracker tracker)
    {
        Assert.True(tracker.TryGetLatestPacket(out var packet));
        return packet;
    }

    static bool HasFace(MediaPipeHeadFaceTracker tracker) => tracker.TryGetLatestPacket(out var packet) && packet.hasFace;

    static void Bootstrap() => new GameObject("Bootstrap").AddComponent<Bootstrap>();

    [Fact]
    public void FaceMovesTheHead()
    {
        Bootstrap();
        SeeFace(0.5f);
        var tracker = Add<MediaPipeHeadFaceTracker>("Head", ("positionSmooth", 0f));
        Until(() => HasFace(tracker));
        SeeFace(0.6f);
        Frames(3);

        // The centroid x goes from 0.5 to 0.6 with y fixed at 0.5, so only the head's x changes,
        // to 0.04.
        Near(new Vector3(0.04f, 0f, 0f), tracker.transform.position);
        var packet = Packet(tracker);
        Assert.Equal(new[] { 0.6f, 0.5f, 0f }, packet.pos.Select(f => (float)System.Math.Round(f, 5)));
        // The translation (1, 2, 3) lands in the fourth entry of each of the first three rows, so
        // m44 is row-major.
        Assert.Equal(new float[] { 1, 0, 0, 1, 0, 1, 0, 2, 0, 0, 1, 3, 0, 0, 0, 1 }, packet.m44);
        Assert.True(tracker.TryGetLatestFaceLandmarks(out var points));
        Assert.Equal(new Vector3(0.6f, 0.4f, 0f), points[1]);

        FaceLandmarker.cameraSees = default;
        Frames(3);
        Assert.False(HasFace(tracker));
    }

    [Fact]
    public void FaceInImageModeTakesTheChosenLandmark()
    {
        Bootstrap();
        SeeFace(0.5f);
        var tracker = Add<MediaPipeHeadFaceTracker>("Head", ("runningMode", RunningMode.IMAGE), ("imageReadMode", ImageReadMode.CPU),
            ("useLandmarkCentroidForPosition", false), ("landmarkIndexForPosition", 1));
        Until(() => HasFace(tracker));
        // Landmark 1 is used instead of the centroid, giving y 0.4 rather than 0.5.
        Assert.Equal(new[] { 0.5f, 0.4f, 0f }, Packet(tracker).pos);

        FaceLandmarker.cameraSees = default;
        Frames(3);
        Assert.False(HasFace(tracker));
    }

    [Fact]
    public void BootstrapComesFromResourcesOrIsMissing()
    {
        Add<MediaPipeHeadFaceTracker>("Head");
        Frames(2);
        // With no Bootstrap in the scene or in Resources, an error is logged.
        Assert.Contains(errors, e => e.Contains("Bootstrap not found"));

        var prefab = new GameObject("Bootstrap prefab");
        prefab.AddComponent<Bootstrap>();
        Resources.Add("Bootstrap", prefab);
        SeeFace(0.5f);
        var tracker = Add<MediaPipeHeadFaceTracker>("Head");
        Until(() => HasFace(tracker));
        // With a prefab registered under Resources the tracker runs, and the Bootstrap in the
        // scene is expected to be named Bootstrap, not after the prefab.
        Assert.Equal("Bootstrap", Object.FindFirstObjectByType<Bootstrap>().name);
    }

    [Fact]
    public void GpuReadModeFailsWithoutOpenGlEs3()
    {
        Bootstrap();
        Add<MediaPipeHandLandmarkTracker>("Hands", ("imageReadMode", ImageReadMode.GPU));
        Frames(3);
        // GPU image reading is expected to log this error unless the graphics device is OpenGL ES
        // 3.
        Assert.Contains(errors, e => e.Contains("ImageReadMode.GPU is not supported"));
    }

    [Fact]
    public void RightHandReachesTheReceiver()
    {
        Bootstrap();
        var hand = HandTest.Hand(0.05f, 0.05f);
        SeeHands(("Right", hand, hand));
        var receiver = Add<HandGestureReceiverUDP>("Receiver", ("positionSmooth", 0f));
        var tracker = Add<MediaPipeHandLandmarkTracker>("Hands");
        Until(() => receiver.rightDetected);
        Frames(1);

        // The receiver is not passed to the tracker; the tracker is expected to find it and turn
        // its useExternalInput on.
        Assert.True(receiver.useExternalInput);
        // Index 24 is x of point 8.
        Assert.Equal(hand[24], receiver.rightLandmarks[8].x);
        Assert.True(tracker.TryGetLatestHands(out _, out var right, out var leftDetected, out var rightDetected));
        Assert.Equal((false, true), (leftDetected, rightDetected));
        Assert.Equal(receiver.rightLandmarks, right);
    }

    [Fact]
    public void WorldLandmarksAndUnlabelledHands()
    {
        Bootstrap();
        var image = HandTest.Hand(0.05f, 0.05f);
        var world = HandTest.Hand(0.01f, 0.08f);
        SeeHands((null, image, world), ("Left", image, image));
        Add<HandGestureReceiverUDP>("Receiver", ("useExternalInput", true));
        var tracker = Add<MediaPipeHandLandmarkTracker>("Hands", ("useWorldLandmarks", true), ("runningMode", RunningMode.VIDEO));
        Until(() => tracker.TryGetLatestHands(out _, out _, out _, out _));

        // The unlabelled hand takes the free left side first; the labelled left hand then overwrites it.
        tracker.TryGetLatestHands(out var left, out _, out var leftDetected, out var rightDetected);
        Assert.Equal((true, false), (leftDetected, rightDetected));
        Assert.Equal(image[12], left[4].x);

        // In this order Left claims the left side, so the unlabelled hand falls to the right and
        // brings its world points, whose point 4 x is 0.01.
        SeeHands(("Left", image, image), (null, image, world));
        Frames(3);
        tracker.TryGetLatestHands(out _, out var right, out _, out rightDetected);
        Assert.True(rightDetected);
        Assert.Equal(world[12], right[4].x);

        HandLandmarker.cameraSees = default;
        Frames(3);
        Assert.False(tracker.TryGetLatestHands(out _, out _, out _, out _));
    }

    [Fact]
    public void PinchPrefersTheTrackerUntilTheHandLeaves()
    {
        Bootstrap();
        var seen = Add<HandGestureReceiverUDP>("Seen", ("useExternalInput", true));
        var udp = Add<HandGestureReceiverUDP>("Udp", ("useExternalInput", true), ("positionSmooth", 0f));
        // The UDP receiver holds a hand with a 0.08 gap while the camera sees 0.05; the tracker
        // writes to a separate receiver so the two sources stay apart.
        udp.InjectPacket(new HandPacket { rightDetected = true, rightLandmarks = HandTest.Hand(0.08f, 0.05f) });
        var hand = HandTest.Hand(0.05f, 0.05f);
        SeeHands(("Right", hand, hand));
        var tracker = Add<MediaPipeHandLandmarkTracker>("Hands", ("receiver", seen));
        var dial = Add<PinchDistanceToExtraObjectRotation>("Dial", ("mediaPipeHandTracker", tracker), ("handReceiver", udp), ("smooth", 0f));
        Until(() => tracker.TryGetLatestHands(out _, out _, out _, out _));
        Frames(1);
        // While the tracker has a hand its 0.05 gap wins, turning the dial to 45.
        Assert.Equal(45f, dial.transform.rotation.eulerAngles.y, 3);

        HandLandmarker.cameraSees = default;
        Frames(3);
        Assert.False(tracker.TryGetLatestHands(out _, out _, out _, out _));
        // Once the tracker loses the hand the dial falls back to the UDP hand's 0.08 gap, which
        // gives 90.
        Assert.Equal(90f, dial.transform.rotation.eulerAngles.y, 3);
    }
}
