/*
 * Draws the outline of this object's RectTransform as colored gizmo lines, in edit mode as well as
 * play mode. slotId is only stored.
 */
using UnityEngine;

[ExecuteAlways]
public class SlotMarker : MonoBehaviour
{
    public string slotId = "Slot";
    public Color gizmoColor = new Color(0f, 1f, 0f, 0.5f);

    private void OnDrawGizmos()
    {
        var rt = transform as RectTransform;
        if (rt == null)
        {
            return;
        }

        Vector3[] corners = new Vector3[4];
        // The corners come back in order around the rect, so these four lines close the outline.
        rt.GetWorldCorners(corners);

        Gizmos.color = gizmoColor;
        Gizmos.DrawLine(corners[0], corners[1]);
        Gizmos.DrawLine(corners[1], corners[2]);
        Gizmos.DrawLine(corners[2], corners[3]);
        Gizmos.DrawLine(corners[3], corners[0]);
    }
}
