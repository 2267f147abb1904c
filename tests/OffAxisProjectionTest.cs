/*
 * Checks that the off-axis camera builds its frustum from three screen corners and a head point,
 * and leaves the matrix alone without a head.
 */
using UnityEngine;
using Xunit;

public class OffAxisProjectionTest : SceneTest
{
    static Transform Point(string name, float x, float y, float z)
    {
        var t = new GameObject(name).transform;
        t.position = new Vector3(x, y, z);
        return t;
    }

    [Fact]
    public void FrustumFollowsTheHead()
    {
        var camera = new GameObject("Camera");
        var cam = camera.AddComponent<Camera>();
        var projection = Add<OffAxisProjection>(camera,
            ("cam", cam), ("screenBL", Point("BL", -0.3f, -0.2f, 0f)), ("screenBR", Point("BR", 0.3f, -0.2f, 0f)),
            ("screenTL", Point("TL", -0.3f, 0.2f, 0f)), ("head", Point("Head", 0.1f, 0f, -0.5f)), ("near", 0.05f), ("far", 50f));
        Frames(1);

        var p = cam.projectionMatrix;
        // The 0.6 by 0.4 screen lies 0.5 from a head 0.1 right of centre, so l = -0.4, r = 0.2:
        // 2·0.5/0.6 = 1.6667, (r + l)/(r - l) = -0.3333, 2·0.5/0.4 = 2.5.
        Assert.Equal(1.6667f, p.m00, 4);
        Assert.Equal(-0.3333f, p.m02, 4);
        Assert.Equal(2.5f, p.m11, 4);
        Assert.Equal(0f, p.m12, 4);
        Assert.Equal(-1f, p.m32, 4);
        Near(new Vector3(-0.1f, 0f, -0.5f), cam.worldToCameraMatrix.MultiplyPoint(Vector3.zero));

        projection.head = null;
        cam.projectionMatrix = Matrix4x4.identity;
        Frames(1);
        Assert.Equal(Matrix4x4.identity, cam.projectionMatrix);
    }
}
