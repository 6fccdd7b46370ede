// Stand-in for Unity (UnityEngine.SceneManagement): the active scene and its change event.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int id;
        public int handle => id;
    }

    public static class SceneManager
    {
        static int lastHandle = 1;
        /// <summary>
        /// The first scene has the fixed handle 1 here, where Unity assigns scene handles at
        /// runtime.
        /// </summary>
        static Scene active = new() { id = 1 };
        public static event Action<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;
        internal static void Switch()
        {
            var old = active;
            active = new Scene { id = ++lastHandle };
            activeSceneChanged?.Invoke(old, active);
        }
    }
}
