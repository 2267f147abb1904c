/*
 * Each frame, gives a camera an asymmetric perspective so that a rectangle set by three
 * world-space corners acts as a window seen from the head position. LateUpdate builds the screen's
 * basis vectors and derives the frustum extents on the near plane. It then writes both the
 * projection and the view matrix directly, overriding the camera's transform-based view.
 * ExecuteAlways makes this run in edit mode as well.
 */
using UnityEngine;

/// <summary>
/// Calcula un frustum asimétrico ("off-axis") contra una pantalla física
/// con esquinas en el espacio mundo, según la posición de la cabeza.
/// </summary>
[ExecuteAlways]
public class OffAxisProjection : MonoBehaviour
{
    [Header("Clipping")]
    public float near = 0.05f;
    public float far = 50f;
    [Header("Screen corners WORLD space")]
    public Transform screenBL;
    public Transform screenBR;
    public Transform screenTL;
    [Header("Eye / Head WORLD space")]
    public Transform head;
    public Camera cam;
    void Reset() { cam = GetComponent<Camera>(); }

    void LateUpdate()
    {
        if (!cam || !screenBL || !screenBR || !screenTL || !head) return;

        Vector3 pa = screenBL.position;
        Vector3 pb = screenBR.position;
        Vector3 pc = screenTL.position;
        Vector3 pe = head.position;

        // Both edges start at the bottom-left corner. The basis is orthonormal only when the
        // corners form a true rectangle.
        Vector3 vr = (pb - pa).normalized;
        Vector3 vu = (pc - pa).normalized;
        Vector3 vn = Vector3.Cross(vr, vu).normalized;

        Vector3 va = pa - pe;
        Vector3 vb = pb - pe;
        Vector3 vc = pc - pe;

        // d is the eye's distance to the screen plane. When it comes out negative, the normal is
        // flipped so it points toward the eye and d becomes positive.
        float d = -Vector3.Dot(va, vn);
        if (d < 0f) { vn = -vn; d = -Vector3.Dot(va, vn); }

        // Corner offsets from the eye along the screen axes, scaled by near / d onto the near
        // plane. For example, a corner 0.3 to the left at distance 0.6 with near 0.05 gives left
        // -0.025.
        float left   = Vector3.Dot(vr, va) * near / d;
        float right  = Vector3.Dot(vr, vb) * near / d;
        float bottom = Vector3.Dot(vu, va) * near / d;
        float top    = Vector3.Dot(vu, vc) * near / d;

        cam.projectionMatrix = PerspectiveOffCenter(left, right, bottom, top, near, far);

        Matrix4x4 M = Matrix4x4.identity;
        M.SetColumn(0, new Vector4(vr.x, vr.y, vr.z, 0f));
        M.SetColumn(1, new Vector4(vu.x, vu.y, vu.z, 0f));
        M.SetColumn(2, new Vector4(vn.x, vn.y, vn.z, 0f));
        M.SetColumn(3, new Vector4(0f,   0f,   0f,   1f));
        // Moves the eye to the origin, then the transposed basis rotates world axes into screen
        // axes, so the camera looks along -vn.
        cam.worldToCameraMatrix = M.transpose * Matrix4x4.Translate(-pe);
    }

    /// <summary>
    /// Builds an off-center perspective matrix with depth mapped to -1 to 1, written out element by
    /// element.
    /// </summary>
    static Matrix4x4 PerspectiveOffCenter(float left, float right, float bottom, float top, float near, float far)
    {
        float a = 2f * near / (right - left);
        float b = 2f * near / (top   - bottom);
        float c = (right + left) / (right - left);
        float d2= (top   + bottom) / (top   - bottom);
        float e = -(far + near) / (far - near);
        float f = -(2f * far * near) / (far - near);
        return new Matrix4x4
        {
            m00 = a,  m02 = c,
            m11 = b,  m12 = d2,
            m22 = e,  m23 = f,
            m32 = -1f,m33 = 0f
        };
    }
}
