// Stand-in for Unity's UnityEngine.Rendering: graphics device kinds.
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, OpenGLES3 = 11 }
}
