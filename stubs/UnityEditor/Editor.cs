// Stand-in for the Unity editor (UnityEditor): delayed calls, an in-memory asset database ("Assets" exists) and
// dirty marks.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public static class EditorApplication
    {
        public delegate void CallbackFunction();

        /// <summary>Run once by the host at the end of the next frame.</summary>
        public static CallbackFunction delayCall;
    }

    public static class AssetDatabase
    {
        static readonly HashSet<string> folders = new HashSet<string> { "Assets" };
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static bool IsValidFolder(string path) => folders.Contains(path);

        public static string CreateFolder(string parentFolder, string newFolderName)
        {
            if (!IsValidFolder(parentFolder)) return "";
            folders.Add(parentFolder + "/" + newFolderName);
            // The GUID is new on every call and is tied to nothing. In the Unity editor it is the
            // new folder's asset GUID, which resolves back to the folder's path.
            return System.Guid.NewGuid().ToString("N");
        }

        public static string GenerateUniqueAssetPath(string path)
        {
            string stem = Path.ChangeExtension(path, null), extension = Path.GetExtension(path), unique = path;
            for (int i = 1; assets.ContainsKey(unique); i++) unique = $"{stem} {i}{extension}";
            return unique;
        }

        public static void CreateAsset(Object asset, string path) => assets[path] = asset;

        public static string GetAssetPath(Object asset) => assets.FirstOrDefault(pair => pair.Value == asset).Key ?? "";
    }

    public static class EditorUtility
    {
        static readonly HashSet<Object> dirty = new HashSet<Object>();
        public static void SetDirty(Object target) => dirty.Add(target);
        public static bool IsDirty(Object target) => dirty.Contains(target);
    }
}
