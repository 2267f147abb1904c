/*
 * Receives head-tracking packets as JSON over UDP on a background thread and uses them to move and
 * rotate a target transform every frame. The receive loop only parses each datagram and stores it
 * under a lock as the newest packet. Update reads that packet on the main thread. Position and
 * rotation each calibrate on their own first usable packet, then map later head motion, relative
 * to that origin, onto the target's base pose. Both are eased with frame-rate-independent
 * exponential smoothing, which switches to a faster rate when the target lags far behind.
 * OnDestroy stops the loop and closes the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace FaceTracking
{
    /// <summary>
    /// JsonUtility fills this from each datagram. Update reads pos only when it holds at least
    /// three values and m44 only when it holds exactly sixteen. QuaternionFromM44 reads m44 row by
    /// row.
    /// </summary>
    [Serializable]
    public class FacePacket
    {
        public bool hasFace;
        public float[] pos; // 3
        public float[] m44; // 16
    }

    public class FaceGazeCameraController : MonoBehaviour
    {
        [Header("Target")]
        public Transform target;

        [Header("UDP")]
        public int port = 5052;
        /// <summary>
        /// When true, calibration re-reads the target's current pose as the base, replacing the
        /// pose captured in Start.
        /// </summary>
        public bool zeroOnStart = true;

        [Header("Position")]
        public bool applyPosition = true;
        public Vector3 positionScale = new Vector3(2f, 2f, 2f);
        public Vector3 positionOffset = new Vector3(0f, 0f, 2f);
        public float positionMultiplier = 1f;
        public float positionSmooth = 8f;
        public float positionFastSmooth = 20f;
        /// <summary>
        /// World-unit distance to the goal above which positionFastSmooth is used instead of
        /// positionSmooth.
        /// </summary>
        public float positionFastThreshold = 0.15f;

        [Header("Rotation")]
        public bool applyRotation = true;
        public Vector3 rotationEulerMultiplier = new Vector3(1f, 1f, 1f);
        public Vector3 rotationEulerOffset = Vector3.zero;
        /// <summary>
        /// Degrees per axis removed from the head's rotation offset before clamping; offsets inside
        /// this band map to zero.
        /// </summary>
        public Vector3 rotationDeadZone = new Vector3(0.5f, 0.5f, 0.5f);
        public Vector3 rotationMaxAngles = new Vector3(35f, 60f, 20f);
        public float rotationSmooth = 10f;
        public float rotationFastSmooth = 20f;
        /// <summary>
        /// Angle in degrees to the goal rotation above which rotationFastSmooth is used.
        /// </summary>
        public float rotationFastThreshold = 10f;

        private UdpClient client;
        private Thread thread;
        private volatile bool running;
        /// <summary>
        /// Written by the receive thread and read by Update; each packet overwrites the last, so
        /// only the newest is ever applied.
        /// </summary>
        private volatile FacePacket latest;
        private readonly object locker = new object();

        /// <summary>
        /// These flags are set on the first usable packet and never cleared, so the origin stays
        /// fixed for the component's lifetime.
        /// </summary>
        private bool calibratedPos;
        private bool calibratedRot;
        private Vector3 originPos;
        private Quaternion originRot;
        private Vector3 basePosition;
        private Quaternion baseRotation;

        void Start()
        {
            if (target == null) target = transform;

            basePosition = target.position;
            baseRotation = target.rotation;
            // The socket is bound before the thread starts because ReceiveLoop calls Receive on it
            // straight away.
            client = new UdpClient(port);
            running = true;
            thread = new Thread(ReceiveLoop);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Blocks in Receive until a datagram arrives. Any exception is swallowed, including a
        /// parse failure or the one raised when OnDestroy closes the socket, and the loop then
        /// re-checks running.
        /// </summary>
        void ReceiveLoop()
        {
            IPEndPoint ep = new IPEndPoint(IPAddress.Any, port);
            while (running)
            {
                try
                {
                    byte[] data = client.Receive(ref ep);
                    string json = Encoding.UTF8.GetString(data);
                    FacePacket packet = JsonUtility.FromJson<FacePacket>(json);
                    lock (locker) { latest = packet; }
                }
                catch { }
            }
        }

        void Update()
        {
            FacePacket packet;
            lock (locker) { packet = latest; }
            // With no face in the latest packet, the target stays where it last was.
            if (packet == null || !packet.hasFace) return;
            if (target == null) return;

            // Position
            if (applyPosition && packet.pos != null && packet.pos.Length >= 3)
            {
                if (!calibratedPos)
                {
                    originPos = new Vector3(packet.pos[0], packet.pos[1], packet.pos[2]);
                    if (zeroOnStart) basePosition = target.position;
                    calibratedPos = true;
                }

                // X and y are measured as origin minus current, while z is current minus origin.
                // For example, with origin x 0.1, packet x 0.2, scale 2 and multiplier 1, x is
                // -0.2.
                float x = (originPos.x - packet.pos[0]) * positionScale.x * positionMultiplier;
                float y = (originPos.y - packet.pos[1]) * positionScale.y * positionMultiplier;
                float z = (packet.pos[2] - originPos.z) * positionScale.z * positionMultiplier;
                // positionOffset is added on top of the base pose, so with the defaults the target
                // sits 2 units along +z from its base right at calibration.
                Vector3 targetPosition = basePosition + new Vector3(x, y, z) + positionOffset;
                float posSmooth = ExpSmooth(
                    Vector3.Distance(target.position, targetPosition) > positionFastThreshold
                        ? positionFastSmooth
                        : positionSmooth,
                    Time.deltaTime);
                target.position = Vector3.Lerp(target.position, targetPosition, posSmooth);
            }

            // Rotation
            if (applyRotation && packet.m44 != null && packet.m44.Length == 16)
            {
                Quaternion headQ = QuaternionFromM44(packet.m44);
                if (!calibratedRot)
                {
                    originRot = headQ;
                    if (zeroOnStart) baseRotation = target.rotation;
                    calibratedRot = true;
                }

                // Rotation from the calibrated origin to the current head orientation.
                Quaternion delta = headQ * Quaternion.Inverse(originRot);
                Vector3 euler = delta.eulerAngles;
                // eulerAngles yields 0 to 360 degrees. NormalizeAngle maps these to -180 to 180,
                // so the dead zone and clamp act symmetrically; for example, 350 becomes -10.
                euler = new Vector3(NormalizeAngle(euler.x), NormalizeAngle(euler.y), NormalizeAngle(euler.z));
                // The dead zone is applied before the clamp. A yaw of -10 with a 0.5 dead zone
                // gives -9.5, which the 60 degree limit leaves unchanged.
                euler = ApplyDeadZone(euler, rotationDeadZone);
                euler = ClampAngles(euler, rotationMaxAngles);
                euler = new Vector3(
                    euler.x * rotationEulerMultiplier.x,
                    euler.y * rotationEulerMultiplier.y,
                    euler.z * rotationEulerMultiplier.z) + rotationEulerOffset;

                // The mapped offset is applied in the base rotation's local frame.
                Quaternion mapped = baseRotation * Quaternion.Euler(euler);
                float rotSmooth = ExpSmooth(
                    Quaternion.Angle(target.rotation, mapped) > rotationFastThreshold
                        ? rotationFastSmooth
                        : rotationSmooth,
                    Time.deltaTime);
                target.rotation = Quaternion.Slerp(target.rotation, mapped, rotSmooth);
            }
        }

        void OnDestroy()
        {
            // running is cleared first, so that when Close makes the blocked Receive throw, the
            // loop exits. Join then waits at most 100 ms; the thread is a background thread either
            // way.
            running = false;
            try { client?.Close(); } catch { }
            try { thread?.Join(100); } catch { }
        }

        /// <summary>
        /// Returns the fraction of the remaining gap to close this frame. With smooth 8 and dt
        /// 1/60, 1 - exp(-0.133) is about 0.125. A non-positive smooth snaps straight to the goal.
        /// </summary>
        private static float ExpSmooth(float smooth, float dt)
        {
            if (smooth <= 0f) return 1f;
            return 1f - Mathf.Exp(-smooth * dt);
        }

        private static Vector3 ApplyDeadZone(Vector3 euler, Vector3 deadZone)
        {
            return new Vector3(
                ApplyDeadZoneAxis(euler.x, deadZone.x),
                ApplyDeadZoneAxis(euler.y, deadZone.y),
                ApplyDeadZoneAxis(euler.z, deadZone.z));
        }

        /// <summary>
        /// Shifts values past the band toward zero instead of only cutting them, so output stays
        /// continuous: 0.7 with a 0.5 dead zone gives 0.2.
        /// </summary>
        private static float ApplyDeadZoneAxis(float value, float deadZone)
        {
            float absValue = Mathf.Abs(value);
            if (absValue <= deadZone) return 0f;
            return Mathf.Sign(value) * (absValue - deadZone);
        }

        private static Vector3 ClampAngles(Vector3 euler, Vector3 maxAngles)
        {
            return new Vector3(
                Mathf.Clamp(euler.x, -maxAngles.x, maxAngles.x),
                Mathf.Clamp(euler.y, -maxAngles.y, maxAngles.y),
                Mathf.Clamp(euler.z, -maxAngles.z, maxAngles.z));
        }

        private static float NormalizeAngle(float angle)
        {
            // A single subtraction is enough because the input comes from eulerAngles, which is in
            // 0 to 360.
            if (angle > 180f) angle -= 360f;
            return angle;
        }

        private static Quaternion QuaternionFromM44(float[] m44)
        {
            Matrix4x4 m = new Matrix4x4();
            m.m00 = m44[0]; m.m01 = m44[1]; m.m02 = m44[2];  m.m03 = m44[3];
            m.m10 = m44[4]; m.m11 = m44[5]; m.m12 = m44[6];  m.m13 = m44[7];
            m.m20 = m44[8]; m.m21 = m44[9]; m.m22 = m44[10]; m.m23 = m44[11];
            m.m30 = m44[12]; m.m31 = m44[13]; m.m32 = m44[14]; m.m33 = m44[15];
            return m.rotation;
        }
    }
}
