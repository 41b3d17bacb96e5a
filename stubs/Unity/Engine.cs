// Stand-in for the engine's player loop: the host drives frames, device input and time through
// Engine. Each frame: device input, Update (Start first), coroutines, LateUpdate, end-of-frame
// destroys; time moves 1/60 s a frame. Not part of Unity's API.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Engine
    {
        public const float FrameSeconds = 1f / 60f;

        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly HashSet<KeyCode> Device = new HashSet<KeyCode>();

        /// <summary>A key of the device goes down or up; the game sees it on the next frame.</summary>
        public static void SetKey(KeyCode key, bool down)
        {
            if (down) Device.Add(key);
            else Device.Remove(key);
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count; i++) RunFrame();
        }

        /// <summary>Runs frames until the given game time has passed.</summary>
        public static void Wait(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / FrameSeconds - 1e-4));
            RunFrames(frames);
        }

        /// <summary>
        /// No FixedUpdate is sent and each frame lasts exactly FrameSeconds. Unity's player loop
        /// calls FixedUpdate on its own fixed timestep and measures each frame's real duration.
        /// </summary>
        public static void RunFrame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameSeconds;
            Time.unscaledTime += FrameSeconds;
            Time.time += FrameSeconds;

            Input.Down.Clear();
            foreach (KeyCode k in Device)
                if (!Input.Held.Contains(k)) Input.Down.Add(k);
            Input.Held.Clear();
            Input.Held.UnionWith(Device);

            foreach (MonoBehaviour mb in Snapshot())
            {
                if (!Runs(mb)) continue;
                if (!mb.Started)
                {
                    mb.Started = true;
                    Lifecycle.Send(mb, "Start");
                    if (!Runs(mb)) continue;
                }
                Lifecycle.Send(mb, "Update");
            }

            foreach (Coroutine co in Coroutines.ToArray())
                if (co.Ready()) co.Step();
            Coroutines.RemoveAll(c => c.Done);

            foreach (MonoBehaviour mb in Snapshot())
                if (Runs(mb) && mb.Started) Lifecycle.Send(mb, "LateUpdate");

            FlushDestroys();
        }

        private static MonoBehaviour[] Snapshot()
        {
            Behaviours.RemoveAll(b => b.Destroyed);
            return Behaviours.ToArray();
        }

        private static bool Runs(MonoBehaviour mb) =>
            !mb.Destroyed && mb.enabled && mb.gameObject != null && !mb.gameObject.IsAsset && mb.gameObject.activeInHierarchy;

        internal static void FlushDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                Object[] batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyTree(go);
                    go.transform.parent?.Children.Remove(go.transform);
                    break;
                case Transform t:
                    DestroyNow(t.gameObject);
                    break;
                case Component c:
                    if (c is MonoBehaviour mb) Finish(mb);
                    c.gameObject?.Components.Remove(c);
                    c.MarkDestroyed();
                    break;
                default:
                    obj.MarkDestroyed();
                    break;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.transform.Children.ToArray()) DestroyTree(child.gameObject);
            foreach (Component c in go.Components.ToArray())
            {
                if (c is MonoBehaviour mb) Finish(mb);
                c.MarkDestroyed();
            }
            go.MarkDestroyed();
        }

        private static void Finish(MonoBehaviour mb)
        {
            if (mb.Destroyed) return;
            mb.StopAllCoroutines();
            Lifecycle.Disable(mb);
            if (mb.Awoken) Lifecycle.Send(mb, "OnDestroy");
        }

        /// <summary>Destroys the root objects of a scene that was left (all but assets and DontDestroyOnLoad ones).</summary>
        internal static void UnloadScene(int handle)
        {
            foreach (Object o in Object.Live.Values.ToArray())
            {
                if (o is GameObject go && !go.Destroyed && go.transform.parent == null && !go.IsAsset && go.SceneHandle == handle)
                    DestroyNow(go);
            }
        }
    }
}
