// Stand-in for the Unity engine's scene manager (UnityEngine.SceneManagement): a load or unload takes effect at the next frame.
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal class SceneData
    {
        public readonly string name;
        public bool loaded;

        public SceneData(string name) { this.name = name; }
    }

    public struct Scene
    {
        readonly SceneData data;

        internal Scene(SceneData data) { this.data = data; }

        public string name => data?.name;
        public bool isLoaded => data != null && data.loaded;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static int sceneCount => PlayerLoop.loadedScenes.Count;

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            PlayerLoop.QueueSceneOperation(() => PlayerLoop.LoadSceneNow(sceneName, mode));
        }

        /// <summary>
        /// Returns nothing here, while Unity's UnloadSceneAsync returns an AsyncOperation that
        /// callers can wait on.
        /// </summary>
        public static void UnloadSceneAsync(string sceneName)
        {
            PlayerLoop.QueueSceneOperation(() =>
            {
                var scene = PlayerLoop.loadedScenes.FirstOrDefault(s => s.name == sceneName);
                if (scene == null) Debug.LogError("Scene to unload is invalid: " + sceneName);
                else PlayerLoop.UnloadSceneNow(scene);
            });
        }

        public static Scene GetSceneByName(string name) => new Scene(PlayerLoop.loadedScenes.FirstOrDefault(s => s.name == name));

        public static Scene GetSceneAt(int index) => new Scene(PlayerLoop.loadedScenes[index]);

        internal static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);

        static SceneManager()
        {
            PlayerLoop.onReset += () => sceneLoaded = null;
        }
    }
}
