// Stand-in for Unity's UnityEngine.SceneManagement: LoadScene records the scene asked for.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static string active = "";

        public static void LoadScene(string sceneName) => active = sceneName;
        public static Scene GetActiveScene() => new Scene { name = active };
        internal static void Reset() => active = "";
    }
}
