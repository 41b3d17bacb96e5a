// Stand-in for Unity's scene manager (UnityEngine.SceneManagement): loading a scene destroys the
// root objects not kept with DontDestroyOnLoad, lets the game stand-in build the new scene, then
// raises sceneLoaded and activeSceneChanged.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single
    }

    public struct Scene
    {
        public string name { get; internal set; }
        public int handle { get; internal set; }
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        internal const int DontDestroyHandle = -1;
        private static int _nextHandle = 1;
        private static Scene _active = new Scene { name = string.Empty, handle = 0 };

        internal static int ActiveHandle => _active.handle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        /// <summary>Stand-in hook: the game stand-in builds the new scene's objects here, before the events.</summary>
        public static event Action<Scene> BuildScene;

        public static Scene GetActiveScene() => _active;

        internal static Scene SceneFor(int handle)
        {
            if (handle == _active.handle) return _active;
            if (handle == DontDestroyHandle) return new Scene { name = "DontDestroyOnLoad", handle = DontDestroyHandle };
            return default;
        }

        public static void LoadScene(string sceneName)
        {
            Scene previous = _active;
            Engine.FlushDestroys();
            if (previous.handle != 0) Engine.UnloadScene(previous.handle);
            _active = new Scene { name = sceneName, handle = _nextHandle++ };
            BuildScene?.Invoke(_active);
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
            activeSceneChanged?.Invoke(previous, _active);
        }
    }
}
