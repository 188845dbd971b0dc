// Stand-in for the Unity player's frame loop: lifecycle messages, coroutines, scenes, prefabs and object destruction.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// The one entry that the host and the tests call: each Frame() runs 1/60 s of game time without real waiting.
    /// Scene loads and unloads asked for during a frame happen at its end, as do destructions.
    /// Scenes and prefabs are built by the tables given in <see cref="scenes"/> and <see cref="prefabs"/>.
    /// </summary>
    public static class PlayerLoop
    {
        public const float Step = 1f / 60f;

        /// <summary>Scene name to the code that creates its objects.</summary>
        public static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();

        /// <summary>Resources path to the code that builds the prefab's root object.</summary>
        public static readonly Dictionary<string, Func<GameObject>> prefabs = new Dictionary<string, Func<GameObject>>();

        /// <summary>Errors and exceptions the game raised, as Unity would log them.</summary>
        public static readonly List<string> errors = new List<string>();

        /// <summary>Clears the static state of the stand-ins on Reset.</summary>
        public static event Action onReset;

        public static bool QuitRequested { get; internal set; }

        /// <summary>A scene load or unload is waiting for the end of the frame.</summary>
        public static bool IsLoading => sceneOperations.Count > 0;

        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> pendingAwake = new List<MonoBehaviour>();
        static readonly List<Routine> routines = new List<Routine>();
        static readonly List<Action> sceneOperations = new List<Action>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<string, GameObject> assets = new Dictionary<string, GameObject>();
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        internal static readonly List<SceneData> loadedScenes = new List<SceneData>();
        static SceneData dontDestroyScene = new SceneData("DontDestroyOnLoad");
        static SceneData buildingScene;
        static int buildDepth;
        static bool assetMode;

        class Routine
        {
            public MonoBehaviour owner;
            public readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            public Coroutine handle = new Coroutine();
            public double wakeTime;
            public int yieldFrame = -1;
            public bool atEndOfFrame;
            public Coroutine waitOn;
        }

        public static void Frame()
        {
            Time.Advance();
            foreach (var mb in behaviours.ToArray())
            {
                if (!mb.destroyed && !mb.destroying && mb.awoken && !mb.started && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    if (Invoke(mb, "Start", null, out object result) && result is IEnumerator routine)
                        StartCoroutine(mb, routine);
                }
            }
            // Only Update is sent: FixedUpdate and LateUpdate never run in this stub. Physics
            // steps once per frame, after Update, with the frame's time, where Unity runs it at a
            // fixed step before Update.
            foreach (var mb in behaviours.ToArray())
            {
                if (!mb.destroyed && !mb.destroying && mb.started && mb.isActiveAndEnabled)
                    Call(mb, "Update");
            }
            ResumeRoutines(false);
            DG.Tweening.DOTween.Update(Time.deltaTime);
            Physics2D.Simulate(Time.deltaTime);
            ResumeRoutines(true);
            ProcessSceneOperations();
            ProcessDestroys();
            Input.EndFrame();
        }

        public static void Run(float seconds)
        {
            int frames = Mathf.RoundToInt(seconds / Step);
            for (int i = 0; i < frames && !QuitRequested; i++) Frame();
        }

        public static void Reset()
        {
            foreach (var go in objects.ToArray()) MarkDestroyed(go);
            objects.Clear();
            behaviours.Clear();
            pendingAwake.Clear();
            routines.Clear();
            sceneOperations.Clear();
            pendingDestroy.Clear();
            loadedScenes.Clear();
            errors.Clear();
            dontDestroyScene = new SceneData("DontDestroyOnLoad");
            buildingScene = null;
            buildDepth = 0;
            QuitRequested = false;
            Time.Reset();
            Input.Reset();
            DG.Tweening.DOTween.Reset();
            Physics2D.Reset();
            onReset?.Invoke();
        }

        /// <summary>Sends a message to every active MonoBehaviour, as the player does for OnApplicationPause.</summary>
        public static void SendToAll(string methodName, object value = null)
        {
            foreach (var mb in behaviours.ToArray())
            {
                if (!mb.destroyed && !mb.destroying && mb.awoken && mb.gameObject.activeInHierarchy)
                    Call(mb, methodName, value == null ? null : new[] { value });
            }
        }

        internal static IEnumerable<Component> Find(Type type)
        {
            foreach (var go in objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (var c in go.components)
                    if (type.IsInstanceOfType(c) && !c.destroyed) yield return c;
            }
        }

        /// <summary>Every live component of the type, active or not, in the order they were made.</summary>
        public static IEnumerable<T> All<T>() where T : Component
        {
            return objects.ToArray().SelectMany(go => go.components).OfType<T>().Where(c => !c.destroyed);
        }

        internal static void Register(GameObject go)
        {
            if (assetMode)
            {
                go.isAsset = true;
                return;
            }
            go.sceneData = buildingScene ?? ActiveScene();
            objects.Add(go);
        }

        static SceneData ActiveScene()
        {
            return loadedScenes.FirstOrDefault() ?? dontDestroyScene;
        }

        internal static Component AddComponent(GameObject go, Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (go.GetComponent(required.type) == null) AddComponent(go, required.type);
            }
            if (typeof(Transform).IsAssignableFrom(type))
                return ReplaceTransform(go, type);

            var component = (Component)Activator.CreateInstance(type);
            component.go = go;
            go.components.Add(component);
            if (component is MonoBehaviour mb && !go.isAsset)
            {
                behaviours.Add(mb);
                if (buildDepth > 0) pendingAwake.Add(mb);
                else if (go.activeInHierarchy) Awaken(mb);
            }
            return component;
        }

        static Transform ReplaceTransform(GameObject go, Type type)
        {
            var old = go.transform;
            if (type.IsInstanceOfType(old)) return old;
            var t = (Transform)Activator.CreateInstance(type);
            t.go = go;
            t.localPosition = old.localPosition;
            t.localRotation = old.localRotation;
            t.localScale = old.localScale;
            t.parentTransform = old.parentTransform;
            if (old.parentTransform != null)
                old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = t;
            foreach (var child in old.children)
            {
                child.parentTransform = t;
                t.children.Add(child);
            }
            go.components[0] = t;
            return t;
        }

        /// <summary>Creates objects as one batch: Awake and OnEnable run once all of them exist.</summary>
        static T Build<T>(Func<T> builder)
        {
            buildDepth++;
            T result;
            try
            {
                result = builder();
            }
            finally
            {
                buildDepth--;
            }
            if (buildDepth == 0) FlushAwake();
            return result;
        }

        static void FlushAwake()
        {
            while (pendingAwake.Count > 0)
            {
                var batch = pendingAwake.ToArray();
                pendingAwake.Clear();
                foreach (var mb in batch)
                {
                    if (!mb.destroyed && !mb.awoken && mb.gameObject.activeInHierarchy) Awaken(mb);
                }
            }
        }

        static void Awaken(MonoBehaviour mb)
        {
            mb.awoken = true;
            Call(mb, "Awake");
            if (mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy && !mb.enabledCalled)
            {
                mb.enabledCalled = true;
                Call(mb, "OnEnable");
            }
        }

        internal static void SetActive(GameObject go, bool value)
        {
            if (go.active == value) return;
            bool before = go.activeInHierarchy;
            go.active = value;
            if (before != go.activeInHierarchy) HierarchyActiveChanged(go);
        }

        internal static void HierarchyActiveChanged(GameObject root)
        {
            if (root.isAsset) return;
            foreach (var go in root.transform.SelfAndDescendants().ToArray())
            {
                foreach (var c in go.components.ToArray())
                {
                    c.OnStateChanged();
                    if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                    if (go.activeInHierarchy)
                    {
                        if (buildDepth > 0) continue;
                        if (!mb.awoken) Awaken(mb);
                        else if (mb.enabled && !mb.enabledCalled)
                        {
                            mb.enabledCalled = true;
                            Call(mb, "OnEnable");
                        }
                    }
                    else if (mb.enabledCalled)
                    {
                        mb.enabledCalled = false;
                        Call(mb, "OnDisable");
                    }
                }
            }
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (!(behaviour is MonoBehaviour mb) || !mb.awoken || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabled && !mb.enabledCalled)
            {
                mb.enabledCalled = true;
                Call(mb, "OnEnable");
            }
            else if (!mb.enabled && mb.enabledCalled)
            {
                mb.enabledCalled = false;
                Call(mb, "OnDisable");
            }
        }

        // Prefabs and instantiation

        internal static GameObject LoadPrefab(string path)
        {
            if (assets.TryGetValue(path, out var asset)) return asset;
            if (!prefabs.TryGetValue(path, out var builder)) return null;
            assetMode = true;
            try
            {
                asset = builder();
            }
            finally
            {
                assetMode = false;
            }
            asset.name = path.Substring(path.LastIndexOf('/') + 1);
            asset.prefabBuilder = builder;
            assets[path] = asset;
            return asset;
        }

        internal static T Instantiate<T>(T original) where T : Object
        {
            var root = original as GameObject ?? (original as Component)?.gameObject;
            // Unity clones any object and copies its current state. Here only objects built from
            // the prefab table can be instantiated. Each copy is rebuilt by the builder, so
            // changes made to the original at runtime are not carried over.
            if (root == null || root.prefabBuilder == null)
                throw new NotSupportedException("The stand-in instantiates prefabs only: " + original);
            var copy = Build(() =>
            {
                var built = root.prefabBuilder();
                built.name = root.name + "(Clone)";
                built.prefabBuilder = root.prefabBuilder;
                return built;
            });
            if (original is GameObject) return copy as T;
            return copy.GetComponent(original.GetType()) as T;
        }

        // Destruction

        internal static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject || obj is Component)
            {
                if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
                if (obj is GameObject go)
                    foreach (var c in go.transform.SelfAndDescendants().SelectMany(o => o.components)) c.destroying = true;
                obj.destroying = true;
            }
            else
            {
                obj.destroyed = true;
            }
        }

        static void ProcessDestroys()
        {
            while (pendingDestroy.Count > 0)
            {
                var obj = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                if (obj is GameObject go) DestroyNow(go);
                else if (obj is Component c && !c.destroyed) DestroyComponent(c);
            }
        }

        static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.enabledCalled) Call(mb, "OnDisable");
                if (mb.awoken) Call(mb, "OnDestroy");
                behaviours.Remove(mb);
            }
            c.destroyed = true;
            c.go.components.Remove(c);
            c.OnStateChanged();
        }

        internal static void DestroyNow(GameObject root)
        {
            if (root.destroyed) return;
            var all = root.transform.SelfAndDescendants().ToArray();
            foreach (var go in all)
            {
                foreach (var c in go.components.ToArray())
                {
                    if (c is MonoBehaviour mb && !mb.destroyed)
                    {
                        if (mb.enabledCalled)
                        {
                            mb.enabledCalled = false;
                            Call(mb, "OnDisable");
                        }
                        if (mb.awoken) Call(mb, "OnDestroy");
                    }
                }
            }
            root.transform.parentTransform?.children.Remove(root.transform);
            root.transform.parentTransform = null;
            foreach (var go in all) MarkDestroyed(go);
        }

        static void MarkDestroyed(GameObject go)
        {
            go.destroyed = true;
            foreach (var c in go.components)
            {
                c.destroyed = true;
                if (c is MonoBehaviour mb) behaviours.Remove(mb);
                c.OnStateChanged();
            }
            objects.Remove(go);
        }

        // Scenes

        internal static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            while (go.transform.parent != null) go = go.transform.parent.gameObject;
            MoveToScene(go, dontDestroyScene);
        }

        internal static void MoveToScene(GameObject root, SceneData scene)
        {
            if (root.isAsset || scene == null) return;
            foreach (var go in root.transform.SelfAndDescendants()) go.sceneData = scene;
        }

        internal static void QueueSceneOperation(Action operation)
        {
            sceneOperations.Add(operation);
        }

        static void ProcessSceneOperations()
        {
            var batch = sceneOperations.ToArray();
            sceneOperations.Clear();
            foreach (var operation in batch) operation();
        }

        internal static void LoadSceneNow(string name, LoadSceneMode mode)
        {
            if (!scenes.TryGetValue(name, out var builder))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded: it is not in the scene table");
                return;
            }
            if (mode == LoadSceneMode.Single)
            {
                foreach (var loaded in loadedScenes.ToArray()) UnloadSceneNow(loaded);
            }
            var scene = new SceneData(name);
            loadedScenes.Add(scene);
            var previous = buildingScene;
            buildingScene = scene;
            buildDepth++;
            try
            {
                builder();
            }
            catch (Exception e)
            {
                LogException(e);
            }
            finally
            {
                buildDepth--;
                buildingScene = previous;
            }
            scene.loaded = true;
            if (buildDepth == 0) FlushAwake();
            SceneManager.RaiseSceneLoaded(new Scene(scene), mode);
        }

        internal static void UnloadSceneNow(SceneData scene)
        {
            scene.loaded = false;
            loadedScenes.Remove(scene);
            foreach (var go in objects.ToArray())
            {
                if (go.sceneData == scene && !go.destroyed && go.transform.parent == null) DestroyNow(go);
            }
        }

        // Coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator enumerator)
        {
            var routine = new Routine { owner = owner };
            routine.stack.Push(enumerator);
            Advance(routine);
            if (!routine.handle.done) routines.Add(routine);
            return routine.handle;
        }

        static void ResumeRoutines(bool endOfFrame)
        {
            foreach (var routine in routines.ToArray())
            {
                if (routine.handle.done)
                {
                    routines.Remove(routine);
                    continue;
                }
                if (routine.owner.destroyed || !routine.owner.gameObject.activeInHierarchy)
                {
                    routine.handle.done = true;
                    routines.Remove(routine);
                    continue;
                }
                if (routine.atEndOfFrame != endOfFrame) continue;
                if (routine.yieldFrame == Time.frameCount && !endOfFrame) continue;
                if (routine.wakeTime > Time.timeAsDouble) continue;
                if (routine.waitOn != null && !routine.waitOn.done) continue;
                Advance(routine);
                if (routine.handle.done) routines.Remove(routine);
            }
        }

        static void Advance(Routine routine)
        {
            routine.wakeTime = 0;
            routine.atEndOfFrame = false;
            routine.waitOn = null;
            routine.yieldFrame = Time.frameCount;
            while (routine.stack.Count > 0)
            {
                var top = routine.stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    LogException(e);
                    routine.stack.Clear();
                    break;
                }
                if (!moved)
                {
                    routine.stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds wait:
                        routine.wakeTime = Time.timeAsDouble + wait.seconds - 1e-6;
                        return;
                    case WaitForEndOfFrame _:
                        routine.atEndOfFrame = true;
                        return;
                    case Coroutine other:
                        routine.waitOn = other;
                        return;
                    case IEnumerator nested:
                        routine.stack.Push(nested);
                        continue;
                    default:
                        return;
                }
            }
            routine.handle.done = true;
        }

        // Messages

        internal static bool Call(MonoBehaviour mb, string methodName, object[] args = null)
        {
            return Invoke(mb, methodName, args, out _);
        }

        static bool Invoke(MonoBehaviour mb, string methodName, object[] args, out object result)
        {
            result = null;
            var method = FindMethod(mb.GetType(), methodName, args?.Length ?? 0);
            if (method == null) return false;
            try
            {
                var parameters = method.GetParameters();
                result = method.Invoke(mb, parameters.Length == 0 ? null : args ?? new object[parameters.Length]);
            }
            catch (TargetInvocationException e)
            {
                LogException(e.InnerException ?? e);
            }
            return true;
        }

        static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            if (methods.TryGetValue(key, out var cached)) return cached;
            MethodInfo found = null;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
            {
                var candidates = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(m => m.Name == name && !m.IsGenericMethod && m.GetParameters().Length <= 1).ToArray();
                found = candidates.FirstOrDefault(m => m.GetParameters().Length == argCount) ?? candidates.FirstOrDefault();
            }
            methods[key] = found;
            return found;
        }

        public static void LogException(Exception e)
        {
            Debug.LogError(e.GetType().Name + ": " + e.Message + "\n" + e.StackTrace);
        }
    }
}
