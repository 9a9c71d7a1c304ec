// Stand-in for the engine's scene management: a scene name loads as an empty scene (next frame), raising sceneLoaded.
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        internal Action activate;

        public bool isDone { get; private set; }
        public float progress { get; private set; }
        public bool allowSceneActivation { get; set; } = true;
        public event Action<AsyncOperation> completed;

        // Called by the player loop at the start of a frame; waits at 0.9 while activation is held back.
        internal void Complete()
        {
            if (!allowSceneActivation)
            {
                progress = 0.9f;
                PlayerLoop.AddOperation(this);
                return;
            }
            activate?.Invoke();
            progress = 1f;
            isDone = true;
            completed?.Invoke(this);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public struct Scene
    {
        internal int handleField;
        internal string nameField;

        public int handle { get { return handleField; } }
        public string name { get { return nameField; } }
        public bool IsValid() { return handleField != 0; }

        public static bool operator ==(Scene a, Scene b) { return a.handleField == b.handleField; }
        public static bool operator !=(Scene a, Scene b) { return a.handleField != b.handleField; }
        public override bool Equals(object other) { return other is Scene s && s.handleField == handleField; }
        public override int GetHashCode() { return handleField; }
    }

    public static class SceneManager
    {
        static int nextHandle = 1;
        static Scene active = NewScene("Main");

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        static Scene NewScene(string name) { return new Scene { handleField = nextHandle++, nameField = name }; }

        // Loads in the next frame, as the engine does.
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) { LoadSceneAsync(sceneName, mode); }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            op.activate = () => Activate(sceneName, mode);
            PlayerLoop.AddOperation(op);
            return op;
        }

        static void Activate(string sceneName, LoadSceneMode mode)
        {
            // Any name loads, as a new empty scene with no objects, while Unity logs an error for
            // a scene not in the build; only sceneLoaded is raised here, not sceneUnloaded or
            // activeSceneChanged.
            Scene scene = NewScene(sceneName);
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject go in GameObject.sceneObjects.ToArray())
                    if (go && go.transform.parent == null && !go.dontDestroyOnLoad)
                        go.DestroyNow();
                active = scene;
            }
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
