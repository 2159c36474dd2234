// Stand-in for UnityEngine.SceneManagement (Scene, SceneManager): one loaded scene, which the game bootstrap or host may name.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly int handle;
        internal Scene(int handle, string name, int buildIndex) { this.handle = handle; this.name = name; this.buildIndex = buildIndex; }

        public string name { get; }
        public int buildIndex { get; }
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        static int handles = 1;
        static Scene active = new Scene(1, "Main", 0);

        static SceneManager() { Driver.OnReset += () => SetActive("Main", 0); }

        public static int sceneCount => 1;
        public static Scene GetActiveScene() => active;

        // Stand-in: replaces the loaded scene (a new handle) with this name and build index.
        public static void SetActive(string name, int buildIndex) => active = new Scene(++handles, name, buildIndex);
    }
}
