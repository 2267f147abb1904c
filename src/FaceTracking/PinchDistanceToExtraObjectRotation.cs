/*
 * Turns the gap between the thumb tip and index tip of one chosen hand into a rotation of a target
 * Transform. The gap is read from a MediaPipe hand tracker or, failing that, a UDP hand receiver,
 * then mapped to a 0 to 1 value between minDistance and maxDistance, optionally inverted and eased
 * over time. That value picks an angle between minAngle and maxAngle, applied about an axis on top
 * of the rotation captured when the component first came up.
 */
using UnityEngine;

namespace FaceTracking
{
    // Maps pinch distance (thumb tip vs index tip) to a rotation angle on an extra object.
    public class PinchDistanceToExtraObjectRotation : MonoBehaviour
    {
        public enum HandChoice { Left, Right }

        [Header("Sources")]
        public MediaPipeHandLandmarkTracker mediaPipeHandTracker;
        public HandGestureReceiverUDP handReceiver;
        public bool preferMediaPipe = true;
        public HandChoice hand = HandChoice.Right;
        public bool invert;

        [Header("Pinch Distance (meters or normalized)")]
        public float minDistance = 0.02f;
        public float maxDistance = 0.08f;

        [Header("Rotation")]
        public Transform target;
        public Vector3 rotationAxis = Vector3.up;
        public float minAngle;
        public float maxAngle = 90f;
        public Space rotationSpace = Space.Self;

        [Header("Smoothing")]
        [Range(0f, 30f)]
        public float smooth = 12f;

        /// <summary>
        /// Eased 0 to 1 pinch value that carries over between frames; it starts at 0, so the first
        /// frames ease up from minAngle.
        /// </summary>
        private float smoothed01;
        private Quaternion baseRotation;
        private bool hasBaseRotation;

        private void Awake()
        {
            if (target == null)
            {
                target = transform;
            }
        }

        /// <summary>
        /// The rotation is cached on the first enable only; re-caching the already turned pose
        /// would stack the angle on each disable and enable.
        /// </summary>
        private void OnEnable()
        {
            if (!hasBaseRotation)
            {
                CacheBaseRotation();
            }
        }

        private void CacheBaseRotation()
        {
            if (target == null)
                return;

            baseRotation = rotationSpace == Space.Self
                ? target.localRotation
                : target.rotation;
            hasBaseRotation = true;
        }

        private void Update()
        {
            if (target == null)
                return;

            if (!hasBaseRotation)
            {
                CacheBaseRotation();
            }

            // With no hand data the target keeps its last angle rather than going back to base.
            if (!TryGetPinchDistance(out float distance))
                return;

            // Example with defaults: a 0.05 gap gives (0.05 - 0.02) / (0.08 - 0.02) = 0.5, which
            // eases toward 45 degrees.
            float t = Mathf.InverseLerp(minDistance, maxDistance, distance);
            t = Mathf.Clamp01(t);
            if (invert)
            {
                t = 1f - t;
            }

            float lerpT = smooth > 0f ? 1f - Mathf.Exp(-smooth * Time.deltaTime) : 1f;
            smoothed01 = Mathf.Lerp(smoothed01, t, lerpT);

            float angle = Mathf.Lerp(minAngle, maxAngle, smoothed01);
            ApplyRotation(angle);
        }

        private void ApplyRotation(float angle)
        {
            // A zero axis cannot be normalized, so it falls back to up.
            Vector3 axis = rotationAxis == Vector3.zero ? Vector3.up : rotationAxis.normalized;
            if (rotationSpace == Space.Self)
            {
                // Self space multiplies on the right, turning about the axis in the target's own
                // frame; world space multiplies on the left, turning about the world axis.
                target.localRotation = baseRotation * Quaternion.AngleAxis(angle, axis);
            }
            else
            {
                target.rotation = Quaternion.AngleAxis(angle, axis) * baseRotation;
            }
        }

        private bool TryGetPinchDistance(out float distance)
        {
            distance = 0f;

            // MediaPipe data wins when preferred and the chosen hand is detected; otherwise this
            // falls through to the UDP receiver. With preferMediaPipe off, only the receiver is
            // read.
            if (preferMediaPipe && mediaPipeHandTracker != null)
            {
                if (mediaPipeHandTracker.TryGetLatestHands(
                        out var left,
                        out var right,
                        out var leftDetected,
                        out var rightDetected))
                {
                    if (hand == HandChoice.Left && leftDetected && TryGetTips(left, out var thumb, out var index))
                    {
                        distance = Vector3.Distance(thumb, index);
                        return true;
                    }

                    if (hand == HandChoice.Right && rightDetected && TryGetTips(right, out thumb, out index))
                    {
                        distance = Vector3.Distance(thumb, index);
                        return true;
                    }
                }
            }

            if (handReceiver != null)
            {
                if (hand == HandChoice.Left && handReceiver.leftDetected && TryGetTips(handReceiver.leftLandmarks, out var thumb, out var index))
                {
                    distance = Vector3.Distance(thumb, index);
                    return true;
                }

                if (hand == HandChoice.Right && handReceiver.rightDetected && TryGetTips(handReceiver.rightLandmarks, out thumb, out index))
                {
                    distance = Vector3.Distance(thumb, index);
                    return true;
                }
            }

            return false;
        }

        private static bool TryGetTips(Vector3[] landmarks, out Vector3 thumbTip, out Vector3 indexTip)
        {
            thumbTip = Vector3.zero;
            indexTip = Vector3.zero;

            // Hand landmarks: thumb tip 4, index tip 8.
            if (landmarks == null || landmarks.Length < 9)
                return false;

            thumbTip = landmarks[4];
            indexTip = landmarks[8];
            return true;
        }
    }
}
