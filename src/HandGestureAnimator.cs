/*
 * Drives an Animator from the receiver's right-hand gesture events. Pinch and open fire triggers
 * when they become active, and grab mirrors its state into a bool. Handlers attach in OnEnable and
 * detach in OnDisable, so the receiver must already be assigned or found in Awake, which runs
 * before the first enable.
 */
using UnityEngine;

public class HandGestureAnimator : MonoBehaviour
{
    public HandGestureReceiverUDP receiver;
    public Animator targetAnimator;

    [Header("Animator Params")]
    public string pinchTrigger = "Pinch";
    public string grabBool = "Grabbing";
    public string openTrigger = "Open";

    private void Awake()
    {
        if (receiver == null)
        {
            receiver = FindFirstObjectByType<HandGestureReceiverUDP>();
        }
    }

    private void OnEnable()
    {
        if (receiver == null)
        {
            return;
        }

        // Subscription happens only if the receiver is set by now; assigning it later subscribes
        // nothing until the component is re-enabled.
        receiver.OnPinchRight += OnPinchRight;
        receiver.OnGrabRight += OnGrabRight;
        receiver.OnOpenRight += OnOpenRight;
        receiver.OnSwipe += OnSwipe;
    }

    private void OnDisable()
    {
        if (receiver == null)
        {
            return;
        }

        receiver.OnPinchRight -= OnPinchRight;
        receiver.OnGrabRight -= OnGrabRight;
        receiver.OnOpenRight -= OnOpenRight;
        receiver.OnSwipe -= OnSwipe;
    }

    private void OnPinchRight(bool active)
    {
        if (targetAnimator == null || string.IsNullOrEmpty(pinchTrigger))
        {
            return;
        }

        // Only the activation fires the trigger, and the release (false) is ignored.
        if (active)
        {
            targetAnimator.SetTrigger(pinchTrigger);
        }
    }

    private void OnGrabRight(bool active)
    {
        if (targetAnimator == null || string.IsNullOrEmpty(grabBool))
        {
            return;
        }

        targetAnimator.SetBool(grabBool, active);
    }

    private void OnOpenRight(bool active)
    {
        if (targetAnimator == null || string.IsNullOrEmpty(openTrigger))
        {
            return;
        }

        if (active)
        {
            targetAnimator.SetTrigger(openTrigger);
        }
    }

    private void OnSwipe(Vector2 dir)
    {
    }
}
