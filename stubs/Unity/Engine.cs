// Stand-in for the engine's player loop: it owns every live object, runs one frame at a time
// (Time, Update, LateUpdate, each camera's render, canvases, OnGUI), defers Destroy to the end of
// the frame and clones object trees for Instantiate. The host drives it with RunFrame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private const BindingFlags MessageFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>What the cameras drew this frame, for the host's screen.</summary>
        public static readonly FrameRecord Frame = new FrameRecord();

        internal static void Register(GameObject gameObject) { Objects.Add(gameObject); }

        /// <summary>Makes a GameObject a prefab: an asset outside the scene until it is copied.</summary>
        public static void MakeAsset(GameObject prefab) { prefab.Asset = true; }

        internal static IEnumerable<Component> AllComponents()
        {
            foreach (GameObject gameObject in Objects.ToArray())
                if (gameObject)
                    foreach (Component component in gameObject.Components.ToArray())
                        if (component) yield return component;
        }

        /// <summary>Sends a message by name, private methods included, as the engine does.</summary>
        internal static void Send(Component target, string message, params object[] arguments)
        {
            for (Type type = target.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethods(MessageFlags | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == arguments.Length);
                if (method == null) continue;
                try { method.Invoke(target, arguments); }
                catch (TargetInvocationException error) { Debug.LogError(error.InnerException?.ToString()); }
                return;
            }
        }

        internal static void Awaken(Component component)
        {
            if (!(component is MonoBehaviour behaviour) || !component.gameObject.activeInHierarchy) return;
            Send(behaviour, "Awake");
            if (behaviour.isActiveAndEnabled) Send(behaviour, "OnEnable");
        }

        internal static List<MonoBehaviour> ActiveBehaviours(GameObject root)
        {
            var list = new List<MonoBehaviour>();
            root.GetComponentsInChildren(true, list);
            return list.Where(b => b.isActiveAndEnabled).ToList();
        }

        internal static void SendActivation(List<MonoBehaviour> before, List<MonoBehaviour> after)
        {
            foreach (MonoBehaviour gone in before.Except(after)) Send(gone, "OnDisable");
            foreach (MonoBehaviour come in after.Except(before)) Send(come, "OnEnable");
        }

        internal static void DestroyLater(Object target)
        {
            if (target && !PendingDestroy.Contains(target)) PendingDestroy.Add(target);
        }

        internal static void DestroyNow(Object target)
        {
            if (!target) return;
            if (target is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.Children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component component in gameObject.Components.ToArray()) DestroyComponent(component);
                if (gameObject.transform.parent != null) gameObject.transform.parent.Children.Remove(gameObject.transform);
                gameObject.Destroyed = true;
                Objects.Remove(gameObject);
            }
            else if (target is Transform transform) DestroyNow(transform.gameObject);
            else if (target is Component component)
            {
                DestroyComponent(component);
                component.gameObject.Components.Remove(component);
            }
            else target.Destroyed = true;
        }

        private static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour behaviour)
            {
                if (behaviour.isActiveAndEnabled) Send(behaviour, "OnDisable");
                Send(behaviour, "OnDestroy");
            }
            component.Destroyed = true;
        }

        /// <summary>Instantiate: copies a GameObject tree with its components and points the
        /// copies' references inside the tree at the copies.</summary>
        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            GameObject source = original is Component component ? component.gameObject : original as GameObject;
            if (source == null) return original.CloneShallow();
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(source, map);
            foreach (Object made in map.Values.ToArray()) Remap(made, map);
            copy.name = source.name + "(Clone)";
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            foreach (Component made in copy.GetComponentsInChildren<Component>(true)) Awaken(made);
            return original is Component ? map[original] : copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)source.CloneShallow();
            copy.Asset = false;
            typeof(GameObject).GetField("Components", MessageFlags).SetValue(copy, new List<Component>());
            map[source] = copy;
            Register(copy);
            foreach (Component component in source.Components)
            {
                var made = (Component)component.CloneShallow();
                made.Attach(copy);
                copy.Components.Add(made);
                map[component] = made;
                if (made is Transform transform)
                {
                    typeof(Transform).GetField("Children", MessageFlags).SetValue(transform, new List<Transform>());
                    typeof(Transform).GetField("_parent", MessageFlags).SetValue(transform, null);
                }
                if (made is MonoBehaviour behaviour) behaviour.Started = false;
            }
            foreach (Transform child in source.transform.Children)
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        private static void Remap(Object made, Dictionary<Object, Object> map)
        {
            if (made is LODGroup group)
                group.SetLODs(group.GetLODs().Select(lod => new LOD(lod.screenRelativeTransitionHeight,
                    lod.renderers.Select(r => map.TryGetValue(r, out Object copy) ? (Renderer)copy : r).ToArray())).ToArray());
            // Every declared field is walked, private ones included, but only a field holding an
            // Object or an Object array is repointed; Unity's Instantiate works through serialized
            // fields only, and there it also repoints references held in lists and in nested
            // serializable classes.
            for (Type type = made.GetType(); type != null && type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(MessageFlags | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly && field.DeclaringType.Namespace == "UnityEngine") continue;
                    object value = field.GetValue(made);
                    if (value is Object reference && map.TryGetValue(reference, out Object replacement)) field.SetValue(made, replacement);
                    else if (value is Object[] array && array.Any(item => item != null && map.ContainsKey(item)))
                    {
                        var copy = (Object[])array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (copy[i] != null && map.TryGetValue(copy[i], out Object item)) copy[i] = item;
                        field.SetValue(made, copy);
                    }
                }
        }

        private static IEnumerable<MonoBehaviour> Runnable()
        {
            // Behaviours are ordered only by their DefaultExecutionOrder attribute, 0 without one;
            // Unity also applies the order set in the project's Script Execution Order settings.
            return AllComponents().OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled)
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
        }

        /// <summary>Runs one frame of the player loop.</summary>
        public static void RunFrame()
        {
            Time.Advance();
            Input.BeginFrame();
            Frame.Clear();
            foreach (MonoBehaviour behaviour in Runnable())
                if (behaviour.isActiveAndEnabled && !behaviour.Started) { behaviour.Started = true; Send(behaviour, "Start"); }
            // RunFrame sends no FixedUpdate, which Unity sends to behaviours at fixed time steps
            // before the frame's Update.
            foreach (MonoBehaviour behaviour in Runnable()) if (behaviour.isActiveAndEnabled) Send(behaviour, "Update");
            foreach (MonoBehaviour behaviour in Runnable()) if (behaviour.isActiveAndEnabled) Send(behaviour, "LateUpdate");
            foreach (Camera camera in AllComponents().OfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToList())
                Render(camera);
            Canvas.RaiseWillRender();
            Frame.RecordCanvases();
            foreach (EventType pass in GUI.Passes())
            {
                Event.current = new Event { type = pass };
                foreach (MonoBehaviour behaviour in Runnable()) if (behaviour.isActiveAndEnabled) Send(behaviour, "OnGUI");
            }
            GUI.EndFrame();
            // An object passed to Destroy during this frame is still seen by the cameras and by
            // OnGUI until here; Unity carries out a Destroy after the current update loop and
            // before rendering, so there it is not drawn in that frame.
            foreach (Object target in PendingDestroy.ToArray()) DestroyNow(target);
            PendingDestroy.Clear();
        }

        private static void Render(Camera camera)
        {
            Camera.current = camera;
            Camera.RaisePreCull(camera);
            Frame.RecordCamera(camera);
            foreach (MonoBehaviour behaviour in Runnable()) if (behaviour.isActiveAndEnabled) Send(behaviour, "OnRenderObject");
            Camera.RaisePostRender(camera);
            Camera.current = null;
        }

        /// <summary>Destroys every object, for a host that starts a new world.</summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in Objects.ToArray()) if (gameObject && gameObject.transform.parent == null) DestroyNow(gameObject);
            Objects.Clear();
            PendingDestroy.Clear();
            Camera.onPreCull = null;
            Camera.onPostRender = null;
            Canvas.ClearWillRender();
            Input.Clear();
            Time.Restart();
        }
    }

    /// <summary>What was drawn in one frame: the renderers each camera drew, meshes
    /// drawn through Graphics, GUI labels and buttons, and the texts of active canvases.</summary>
    public sealed class FrameRecord
    {
        public readonly Dictionary<Camera, List<Renderer>> Drawn = new Dictionary<Camera, List<Renderer>>();
        public readonly List<string> Meshes = new List<string>();
        public readonly List<string> Texts = new List<string>();

        internal void Clear() { Drawn.Clear(); Meshes.Clear(); Texts.Clear(); }

        internal void RecordCamera(Camera camera)
        {
            // An enabled renderer counts as drawn when its object is active and its layer is in
            // the culling mask, wherever it stands; Unity also culls renderers outside the view
            // frustum and draws one LOD level at a time.
            Drawn[camera] = Engine.AllComponents().OfType<Renderer>()
                .Where(r => r.enabled && !r.forceRenderingOff && r.gameObject.activeInHierarchy && (camera.cullingMask & (1 << r.gameObject.layer)) != 0).ToList();
        }

        internal void RecordCanvases()
        {
            foreach (Canvas canvas in Engine.AllComponents().OfType<Canvas>().Where(c => c.isActiveAndEnabled))
                foreach (TMPro.TMP_Text text in canvas.GetComponentsInChildren<TMPro.TMP_Text>())
                    if (text.isActiveAndEnabled && !string.IsNullOrEmpty(text.text))
                    {
                        // Screen pixels from the top left, as the GUI's rects are printed.
                        var corners = new Vector3[4];
                        text.rectTransform.GetWorldCorners(corners);
                        Texts.Add("[" + canvas.name + " at " + Mathf.RoundToInt(corners[0].x) + "," + Mathf.RoundToInt(Screen.height - corners[2].y) + "] " + text.text.Replace("\n", " | "));
                    }
        }
    }
}
