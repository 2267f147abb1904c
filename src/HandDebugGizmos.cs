/*
 * Draws each detected hand's landmarks from the receiver as scene-view spheres, tinted per hand,
 * with points placed relative to this object's transform.
 */
using UnityEngine;

public class HandDebugGizmos : MonoBehaviour
{
    public HandGestureReceiverUDP receiver;
    public bool drawLeft = true;
    public bool drawRight = true;
    public float gizmoSize = 0.01f;
    public Color leftColor = Color.cyan;
    public Color rightColor = Color.magenta;

    private void Awake()
    {
        if (receiver == null)
        {
            receiver = FindFirstObjectByType<HandGestureReceiverUDP>();
        }
    }

    private void OnDrawGizmos()
    {
        if (receiver == null)
        {
            return;
        }

        if (drawLeft && receiver.leftDetected)
        {
            Gizmos.color = leftColor;
            DrawHand(receiver.leftLandmarks);
        }

        if (drawRight && receiver.rightDetected)
        {
            Gizmos.color = rightColor;
            DrawHand(receiver.rightLandmarks);
        }
    }

    private void DrawHand(Vector3[] hand)
    {
        // Arrays shorter than 21 points are skipped, and longer ones draw every element.
        if (hand == null || hand.Length < 21)
        {
            return;
        }

        for (int i = 0; i < hand.Length; i++)
        {
            // Landmarks are taken as local coordinates of this object, so moving or scaling it
            // moves the drawn hand.
            Vector3 p = transform.TransformPoint(hand[i]);
            Gizmos.DrawSphere(p, gizmoSize);
        }
    }
}
