// Stand-in for the Unity engine (not Unity's code): scene loading. The scenes are built by code
// that the host registers with Engine.RegisterScene; a load or unload happens at the next frame.
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => Engine.QueueScene(sceneName, LoadSceneMode.Single, false);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) =>
            Engine.QueueScene(sceneName, mode, false);

        public static AsyncOperation UnloadSceneAsync(string sceneName) =>
            Engine.QueueScene(sceneName, LoadSceneMode.Additive, true);
    }
}
