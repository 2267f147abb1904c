/*
 * Receives hand-tracking packets as UTF-8 JSON over UDP on a background thread, or through
 * InjectPacket, and applies the newest one on the main thread each frame. The thread only parses
 * the packet and stores it under a lock. Update smooths 21 landmarks per hand toward it and raises
 * gesture events only when a gesture's state flips. Gestures come from the packet's own flags when
 * present, or else from landmark distances scaled by hand size. After lostTimeout seconds without
 * a new packet, both hands are marked lost and held gestures are released.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

/// <summary>
/// JsonUtility maps JSON keys to these field names. Landmark arrays are flat x,y,z triples, so 21
/// points take 63 floats.
/// </summary>
[Serializable]
public class HandPacket
{
    public long timestamp;
    public bool leftDetected;
    public bool rightDetected;
    public float[] leftLandmarks;
    public float[] rightLandmarks;
    public float[] leftPalmNormal;
    public float[] rightPalmNormal;
    public bool hasGestureData;
    public bool pinchLeft;
    public bool pinchRight;
    public bool grabLeft;
    public bool grabRight;
    public bool openLeft;
    public bool openRight;
    public bool pointLeft;
    public bool pointRight;
    public float swipeX;
    public float swipeY;
}

public class HandGestureReceiverUDP : MonoBehaviour
{
    [Header("UDP")]
    public int port = 5053;
    public bool useExternalInput;

    [Header("Smoothing")]
    [Range(0f, 30f)] public float positionSmooth = 12f;
    public bool clearOnLost = true;
    public float lostTimeout = 1f; // seconds without a new packet before the hands count as lost
    [Header("Debug")]
    public bool logStatus = false;

    [Header("Gesture Detection")]
    public bool useIncomingGestures = true;
    public bool computeGestures = true;
    public float pinchThreshold = 0.22f; // tip-to-tip distance
    public float grabThreshold = 0.45f;  // fingertip-to-wrist avg
    public float openThreshold = 0.60f;  // fingertip-to-wrist avg

    [Header("State")]
    public bool leftDetected;
    public bool rightDetected;
    public Vector3[] leftLandmarks = new Vector3[21];
    public Vector3[] rightLandmarks = new Vector3[21];

    public event Action<bool> OnPinchLeft;
    public event Action<bool> OnPinchRight;
    public event Action<bool> OnGrabLeft;
    public event Action<bool> OnGrabRight;
    public event Action<bool> OnOpenLeft;
    public event Action<bool> OnOpenRight;
    public event Action<Vector2> OnSwipe;

    private UdpClient client;
    private Thread thread;
    private volatile bool running;
    private readonly object locker = new object();
    /// <summary>
    /// Shared with the receive thread under locker. Update detects new packets by reference, so
    /// each parse yields a fresh object.
    /// </summary>
    private volatile HandPacket latest;
    private HandPacket lastApplied;
    private float lastPacketTime;
    private float lastNoDataLogTime;
    private float lastGoodLogTime;
    private readonly Vector3[] targetLeft = new Vector3[21];
    private readonly Vector3[] targetRight = new Vector3[21];
    private bool pinchLeft;
    private bool pinchRight;
    private bool grabLeft;
    private bool grabRight;
    private bool openLeft;
    private bool openRight;
    /// <summary>
    /// Previous right-wrist x,y for the computed swipe. It is cleared with the right hand, so the
    /// next sighting re-seeds it instead of measuring a jump.
    /// </summary>
    private Vector2 lastRightWrist;
    private bool hasLastRightWrist;
    private float lastSwipeTime;

    private void Start()
    {
        if (useExternalInput)
        {
            return;
        }

        // Binding happens here on the main thread. If the port is taken, the constructor throws
        // and no thread starts.
        client = new UdpClient(port);
        running = true;
        thread = new Thread(ReceiveLoop);
        thread.IsBackground = true;
        thread.Start();
        lastNoDataLogTime = -999f;
        lastGoodLogTime = -999f;
        if (logStatus)
        {
            Debug.Log($"[HandGestureReceiverUDP] Listening on UDP {port}", this);
        }
    }

    private void ReceiveLoop()
    {
        var remote = new IPEndPoint(IPAddress.Any, port);
        while (running)
        {
            try
            {
                // Blocks until a datagram arrives. Closing the client in OnDestroy makes this
                // throw, and the catch lets the loop re-check running.
                byte[] data = client.Receive(ref remote);
                string json = Encoding.UTF8.GetString(data);
                // Malformed JSON throws and the datagram is dropped, so the previous packet stays
                // in place.
                var packet = JsonUtility.FromJson<HandPacket>(json);
                lock (locker)
                {
                    latest = packet;
                }
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// The last packet is reapplied every frame until a new one replaces it; once none has
    /// arrived for lostTimeout seconds, or before the first, ApplyLost runs instead.
    /// </summary>
    private void Update()
    {
        HandPacket packet;
        lock (locker)
        {
            packet = latest;
        }

        // Reference comparison: a packet counts as new only if a different object was stored, even
        // when its contents are identical.
        bool isNewPacket = packet != lastApplied;
        if (isNewPacket)
        {
            lastApplied = packet;
            lastPacketTime = Time.unscaledTime;
        }

        // Example: with lostTimeout 1 and a packet at 10.0 s, it is reapplied until 11.0 s, after
        // which ApplyLost runs every frame.
        if (packet == null || Time.unscaledTime - lastPacketTime > lostTimeout)
        {
            ApplyLost();
            if (logStatus && Time.unscaledTime - lastNoDataLogTime > 2f)
            {
                lastNoDataLogTime = Time.unscaledTime;
                Debug.LogWarning("[HandGestureReceiverUDP] Sin paquetes UDP recientes. Verifica emisor/puerto 5053/firewall.", this);
            }
            return;
        }

        leftDetected = packet.leftDetected;
        rightDetected = packet.rightDetected;

        // Targets change only for detected hands with at least 63 floats; otherwise the previous
        // targets remain.
        if (leftDetected)
        {
            CopyLandmarks(packet.leftLandmarks, targetLeft);
        }
        if (rightDetected)
        {
            CopyLandmarks(packet.rightLandmarks, targetRight);
        }

        // Frame-rate independent easing: at positionSmooth 12 and 60 fps, 1 - e^-0.2 ≈ 0.18 of the
        // remaining gap is covered per frame. A value of 0 snaps to the target.
        float posT = positionSmooth > 0f
            ? 1f - Mathf.Exp(-positionSmooth * Time.deltaTime)
            : 1f;

        SmoothLandmarks(leftDetected, targetLeft, leftLandmarks, posT);
        SmoothLandmarks(rightDetected, targetRight, rightLandmarks, posT);

        // Each incoming flag is ANDed with its hand's detected flag, so an undetected hand reads
        // as released.
        if (useIncomingGestures && packet.hasGestureData)
        {
            SetPinch(leftDetected, packet.pinchLeft, true);
            SetPinch(rightDetected, packet.pinchRight, false);
            SetGrab(leftDetected, packet.grabLeft, true);
            SetGrab(rightDetected, packet.grabRight, false);
            SetOpen(leftDetected, packet.openLeft, true);
            SetOpen(rightDetected, packet.openRight, false);

            // An incoming swipe fires once, on the frame its packet arrives, although the same
            // packet is reapplied each frame until a new one replaces it.
            if (isNewPacket && (packet.swipeX != 0f || packet.swipeY != 0f))
            {
                OnSwipe?.Invoke(new Vector2(packet.swipeX, packet.swipeY));
            }
        }
        else if (computeGestures)
        {
            ComputeGesturesFromLandmarks();
        }

        if (logStatus && Time.unscaledTime - lastGoodLogTime > 3f)
        {
            lastGoodLogTime = Time.unscaledTime;
            Debug.Log($"[HandGestureReceiverUDP] Datos OK. left={leftDetected} right={rightDetected}", this);
        }
    }

    /// <summary>
    /// Uses the smoothed landmarks. For an undetected hand it reports each gesture as released,
    /// which ApplyLost relies on.
    /// </summary>
    private void ComputeGesturesFromLandmarks()
    {
        if (leftDetected)
        {
            SetPinch(true, IsPinch(leftLandmarks), true);
            SetGrab(true, IsGrab(leftLandmarks), true);
            SetOpen(true, IsOpen(leftLandmarks), true);
        }
        else
        {
            SetPinch(false, false, true);
            SetGrab(false, false, true);
            SetOpen(false, false, true);
        }

        if (rightDetected)
        {
            SetPinch(true, IsPinch(rightLandmarks), false);
            SetGrab(true, IsGrab(rightLandmarks), false);
            SetOpen(true, IsOpen(rightLandmarks), false);
            DetectSwipe(rightLandmarks);
        }
        else
        {
            SetPinch(false, false, false);
            SetGrab(false, false, false);
            SetOpen(false, false, false);
            hasLastRightWrist = false;
        }
    }

    /// <summary>
    /// Fires OnSwipe with the unit direction when the wrist (landmark 0) moves more than 0.08 in
    /// x,y since the last frame, then waits 0.25 s. Example: (0.50,0.40) to (0.56,0.46) is about
    /// 0.085, firing (0.71,0.71).
    /// </summary>
    private void DetectSwipe(Vector3[] hand)
    {
        Vector2 wrist = new Vector2(hand[0].x, hand[0].y);
        if (!hasLastRightWrist)
        {
            lastRightWrist = wrist;
            hasLastRightWrist = true;
            return;
        }

        Vector2 delta = wrist - lastRightWrist;
        // The stored wrist updates even during the cooldown, so motion inside it is not carried
        // into the next check.
        lastRightWrist = wrist;

        if (Time.time - lastSwipeTime < 0.25f)
        {
            return;
        }

        if (delta.magnitude > 0.08f)
        {
            lastSwipeTime = Time.time;
            OnSwipe?.Invoke(delta.normalized);
        }
    }

    /// <summary>
    /// Pinch holds when landmarks 4 and 8 are closer than pinchThreshold times scale, e.g. 0.22 ×
    /// 0.2 = 0.044.
    /// </summary>
    private bool IsPinch(Vector3[] hand)
    {
        float scale = HandScale(hand);
        return Vector3.Distance(hand[4], hand[8]) < pinchThreshold * scale;
    }

    /// <summary>
    /// Grab holds when the mean distance from landmark 0 to landmarks 8, 12, 16 and 20 is under
    /// grabThreshold times scale.
    /// </summary>
    private bool IsGrab(Vector3[] hand)
    {
        float scale = HandScale(hand);
        float avgTip = (Vector3.Distance(hand[8], hand[0])
                     + Vector3.Distance(hand[12], hand[0])
                     + Vector3.Distance(hand[16], hand[0])
                     + Vector3.Distance(hand[20], hand[0])) / 4f;
        return avgTip < grabThreshold * scale;
    }

    /// <summary>
    /// Uses the same mean as IsGrab but tests it above openThreshold. With the defaults, means
    /// between 0.45 and 0.60 of scale are neither grab nor open.
    /// </summary>
    private bool IsOpen(Vector3[] hand)
    {
        float scale = HandScale(hand);
        float avgTip = (Vector3.Distance(hand[8], hand[0])
                     + Vector3.Distance(hand[12], hand[0])
                     + Vector3.Distance(hand[16], hand[0])
                     + Vector3.Distance(hand[20], hand[0])) / 4f;
        return avgTip > openThreshold * scale;
    }

    /// <summary>
    /// Distance between landmarks 5 and 17, floored at 0.001 so coincident points still give a
    /// positive scale.
    /// </summary>
    private float HandScale(Vector3[] hand)
    {
        float dist = Vector3.Distance(hand[5], hand[17]);
        return Mathf.Max(0.001f, dist);
    }

    /// <summary>
    /// Forces the gesture false on an undetected hand and fires its event only when the stored
    /// state flips, as SetGrab and SetOpen also do.
    /// </summary>
    private void SetPinch(bool detected, bool value, bool isLeft)
    {
        bool v = detected && value;
        if (isLeft)
        {
            if (pinchLeft == v)
            {
                return;
            }
            pinchLeft = v;
            OnPinchLeft?.Invoke(pinchLeft);
        }
        else
        {
            if (pinchRight == v)
            {
                return;
            }
            pinchRight = v;
            OnPinchRight?.Invoke(pinchRight);
        }
    }

    private void SetGrab(bool detected, bool value, bool isLeft)
    {
        bool v = detected && value;
        if (isLeft)
        {
            if (grabLeft == v)
            {
                return;
            }
            grabLeft = v;
            OnGrabLeft?.Invoke(grabLeft);
        }
        else
        {
            if (grabRight == v)
            {
                return;
            }
            grabRight = v;
            OnGrabRight?.Invoke(grabRight);
        }
    }

    private void SetOpen(bool detected, bool value, bool isLeft)
    {
        bool v = detected && value;
        if (isLeft)
        {
            if (openLeft == v)
            {
                return;
            }
            openLeft = v;
            OnOpenLeft?.Invoke(openLeft);
        }
        else
        {
            if (openRight == v)
            {
                return;
            }
            openRight = v;
            OnOpenRight?.Invoke(openRight);
        }
    }

    /// <summary>
    /// Point i takes floats 3i to 3i+2. Null or short arrays leave dst untouched, and floats past
    /// 63 are ignored.
    /// </summary>
    private void CopyLandmarks(float[] src, Vector3[] dst)
    {
        if (src == null || src.Length < 63)
        {
            return;
        }

        for (int i = 0; i < 21; i++)
        {
            int idx = i * 3;
            dst[i] = new Vector3(src[idx], src[idx + 1], src[idx + 2]);
        }
    }

    /// <summary>
    /// Lerps each point toward its target by t. An undetected hand is zeroed when clearOnLost is
    /// set and otherwise stays frozen.
    /// </summary>
    private void SmoothLandmarks(bool detected, Vector3[] src, Vector3[] dst, float t)
    {
        if (!detected)
        {
            if (clearOnLost)
            {
                for (int i = 0; i < dst.Length; i++)
                {
                    dst[i] = Vector3.zero;
                }
            }
            return;
        }

        for (int i = 0; i < dst.Length; i++)
        {
            dst[i] = Vector3.Lerp(dst[i], src[i], t);
        }
    }

    private void ApplyLost()
    {
        // Cleared first so the gesture pass takes its undetected branch.
        leftDetected = false;
        rightDetected = false;
        // Releases any gesture still held, firing each release once.
        ComputeGesturesFromLandmarks();

        if (clearOnLost)
        {
            for (int i = 0; i < leftLandmarks.Length; i++)
            {
                leftLandmarks[i] = Vector3.zero;
            }
            for (int i = 0; i < rightLandmarks.Length; i++)
            {
                rightLandmarks[i] = Vector3.zero;
            }
        }
    }

    /// <summary>
    /// Clears running and closes the socket to unblock Receive, then waits up to 100 ms for the
    /// thread. Errors from either step are ignored.
    /// </summary>
    private void OnDestroy()
    {
        running = false;
        try
        {
            client?.Close();
        }
        catch
        {
        }
        try
        {
            thread?.Join(100);
        }
        catch
        {
        }
    }

    /// <summary>
    /// With useExternalInput set, no socket opens, so this is the only source. Reinjecting the same
    /// object is not seen as new and does not reset the lost timeout.
    /// </summary>
    public void InjectPacket(HandPacket packet)
    {
        if (packet == null)
        {
            return;
        }

        lock (locker)
        {
            latest = packet;
        }
    }
}
