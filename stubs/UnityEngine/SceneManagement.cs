// Stand-in for Unity (UnityEngine.SceneManagement): the active scene and its change event.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int id;
        internal string sceneName;
        public int handle => id;
        public string name => sceneName;
        public bool IsValid() => id != 0;
        public static bool operator ==(Scene a, Scene b) => a.id == b.id;
        public static bool operator !=(Scene a, Scene b) => a.id != b.id;
        public override bool Equals(object o) => o is Scene s && s.id == id;
        public override int GetHashCode() => id;
    }

    public static class SceneManager
    {
        static int lastHandle = 1;
        static Scene active = new() { id = 1, sceneName = "Main" };
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;
        internal static void Switch(string name)
        {
            var old = active;
            active = new Scene { id = ++lastHandle, sceneName = name };
            activeSceneChanged?.Invoke(old, active);
        }
    }
}
