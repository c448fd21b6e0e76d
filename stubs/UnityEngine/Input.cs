// Stand-in for Unity's input, camera and physics: the pointer stays at the screen point where the host put it (over an
// object, or at a point), rays hit the nearest active collider box they cross (the one nearest in the tree of the object
// the pointer was put over first: its own, a parent's, one beside it),
// keys, mouse buttons and typed characters come on frames (the engine can't be had here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5,
        JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static readonly Queue<(KeyCode key, bool press)> pending = new Queue<(KeyCode, bool)>();
        static GameObject pointerTarget, lastHover, pressedOn;
        static Vector3 pointer;
        static Vector2 scroll, pendingScroll;
        static string typed = "", pendingTyped = "";

        // The host's side: what the player did.
        /// <summary>Puts the pointer at the screen point where the camera shows the object, and over it; the pointer stays
        /// there when the object moves. False, the pointer left where it was, when that point lies off the screen.</summary>
        public static bool SetPointer(GameObject target)
        {
            var p = Camera.main is Camera cam ? cam.WorldToScreenPoint(target.transform.position) : target.transform.position;
            if (p.x < 0 || p.y < 0 || p.x > Screen.width || p.y > Screen.height) return false;
            pointerTarget = target; pointer = new Vector3(p.x, p.y, 0);
            return true;
        }
        /// <summary>Puts the pointer at a screen point, over nothing in particular.</summary>
        public static void SetPointer(Vector3 position) { pointerTarget = null; pointer = position; }
        public static GameObject PointerObject => pointerTarget != null && pointerTarget.activeInHierarchy ? pointerTarget : null;
        /// <summary>Characters typed: they come in the next frame's inputString.</summary>
        public static void Type(string text) => pendingTyped += text;
        public static void PressKey(KeyCode k) => pending.Enqueue((k, true));
        public static void ReleaseKey(KeyCode k) => pending.Enqueue((k, false));
        public static void Scroll(float y) => pendingScroll = new Vector2(0, y);

        internal static void BeginFrame()
        {
            down.Clear(); up.Clear();
            var seen = new HashSet<KeyCode>();
            int n = pending.Count;
            while (n-- > 0)
            {
                var (k, press) = pending.Peek();
                if (seen.Contains(k)) break; // one change per key a frame: the rest waits for the next
                pending.Dequeue(); seen.Add(k);
                if (press) { if (held.Add(k)) down.Add(k); } else if (held.Remove(k)) up.Add(k);
            }
            scroll = pendingScroll; pendingScroll = Vector2.zero;
            typed = pendingTyped + (down.Contains(KeyCode.Backspace) ? "\b" : "") + (down.Contains(KeyCode.Return) ? "\n" : ""); pendingTyped = "";
            PointerMessages();
        }
        internal static void EndFrame() { }
        internal static void Reset() { held.Clear(); down.Clear(); up.Clear(); pending.Clear(); pointerTarget = lastHover = pressedOn = null; scroll = pendingScroll = Vector2.zero; typed = pendingTyped = ""; }

        static void Send(GameObject g, string message)
        {
            if (g == null || !g.activeInHierarchy) return;
            foreach (var mb in g.components.OfType<MonoBehaviour>().ToList()) if (mb.isActiveAndEnabled) Messages.Call(mb, message);
        }

        /// <summary>OnMouseEnter/Over/Exit/Down/Drag/Up/UpAsButton to the object under the pointer, as Unity sends them.</summary>
        static void PointerMessages()
        {
            var target = HitObject();
            if (target != lastHover) { Send(lastHover, "OnMouseExit"); Send(target, "OnMouseEnter"); lastHover = target; }
            Send(target, "OnMouseOver");
            if (down.Contains(KeyCode.Mouse0)) { pressedOn = target; Send(target, "OnMouseDown"); }
            else if (held.Contains(KeyCode.Mouse0)) Send(pressedOn, "OnMouseDrag");
            if (up.Contains(KeyCode.Mouse0) && pressedOn != null)
            {
                Send(pressedOn, "OnMouseUp");
                if (pressedOn == target) Send(target, "OnMouseUpAsButton");
                pressedOn = null;
            }
        }

        /// <summary>What a ray from the camera through the pointer hits (OnMouse* go there, as in Unity).</summary>
        static GameObject HitObject() => Camera.main is Camera cam && Physics.Raycast(cam.ScreenPointToRay(pointer), out var hit) ? hit.collider.gameObject : null;

        public static bool GetKey(KeyCode k) => held.Contains(k);
        public static bool GetKeyDown(KeyCode k) => down.Contains(k);
        public static bool GetKeyUp(KeyCode k) => up.Contains(k);
        public static bool GetKey(string name) => GetKey(Parse(name));
        public static bool GetKeyDown(string name) => GetKeyDown(Parse(name));
        public static bool GetKeyUp(string name) => GetKeyUp(Parse(name));
        static KeyCode Parse(string name) => Enum.TryParse(name.Replace(" ", ""), true, out KeyCode k) ? k : KeyCode.None;
        public static bool GetMouseButton(int b) => held.Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonDown(int b) => down.Contains(KeyCode.Mouse0 + b);
        public static bool GetMouseButtonUp(int b) => up.Contains(KeyCode.Mouse0 + b);
        public static bool anyKeyDown => down.Count > 0;
        /// <summary>Screen pixels: where the host put the pointer.</summary>
        public static Vector3 mousePosition => pointer;
        public static Vector2 mouseScrollDelta => scroll;
        /// <summary>The characters typed this frame ('\b' a backspace, '\n' a return).</summary>
        public static string inputString => typed;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
    }

    /// <summary>A collider is an axis-aligned box: BoxCollider's size and centre, scaled with its object (rotation left out).</summary>
    public class Collider : Behaviour
    {
        internal static readonly List<Collider> all = new List<Collider>();
        internal bool grown;
        public Collider() { all.Add(this); }
        public Bounds bounds => this is BoxCollider b ? new Bounds(transform.TransformPoint(b.center), Vector3.Scale(b.size, Abs(transform.lossyScale)))
            : new Bounds(transform.position, Abs(transform.lossyScale));
        static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }
    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
    }

    /// <summary>Raycasts hit the nearest active, enabled collider the ray crosses, on the layers asked for; where the pointer
    /// was put over an object, the collider nearest to it in its tree first: its own, a parent's, then one under a parent,
    /// the nearer parent first (the stand-in's boxes overlap where the scenes give no positions). Where neither the object
    /// nor a parent has a collider, one is grown on it (its file leaves it out) unless it is a label or icon with a collider
    /// beside it under its parent or grandparent: the ray goes on to that one. A button (a file points a field at it, or it
    /// holds a game script) always gets its own. Placeholders for unset fields are not hit.</summary>
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2); // all but Ignore Raycast
        static bool Hit(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers)
        {
            Collider.all.RemoveAll(c => c.destroyed);
            var pointed = Input.PointerObject;
            hit = Nearest(ray, pointed, false, maxDistance, layerMask);
            int rank = hit.collider == null || pointed == null ? int.MaxValue : Rank(pointed.transform, hit.collider.transform);
            bool button = pointed != null && (pointed.referenced || pointed.components.Any(c => c.GetType().Assembly != typeof(Physics).Assembly));
            if (pointed != null && pointed.GetComponents<Collider>().All(c => c.grown) && rank % 2 == 1 && (rank > 5 || button))
            {
                pointed.GetComponent<Collider>().grown = true; // the object clicked gets a collider (its file is missing)
                hit = Nearest(ray, pointed, true, maxDistance, layerMask);
            }
            return hit.collider != null;
        }

        /// <summary>How far the collider's object is from the object pointed at: 0 itself, 2k its k-th parent, 2k+1 under that parent.</summary>
        static int Rank(Transform pointed, Transform t)
        {
            int k = 0;
            for (var a = pointed; a != null; a = a.parent, k += 2) if (t == a) return k; else if (t.IsChildOf(a)) return k + 1;
            return int.MaxValue;
        }

        static RaycastHit Nearest(Ray ray, GameObject pointed, bool grownOnPointed, float maxDistance, int layerMask)
        {
            var hit = default(RaycastHit);
            (int rank, float d) best = (int.MaxValue, float.PositiveInfinity);
            foreach (var c in Collider.all)
            {
                if (c.grown && !(grownOnPointed && c.gameObject == pointed) || c.gameObject.placeholder && c.gameObject != pointed || !c.isActiveAndEnabled || (layerMask & (1 << c.gameObject.layer)) == 0 || !Cross(ray, c.bounds, out float d) || d > maxDistance) continue;
                int rank = pointed == null ? int.MaxValue : Rank(pointed.transform, c.transform);
                if (rank > best.rank || rank == best.rank && d >= best.d) continue;
                best = (rank, d);
                hit = new RaycastHit { collider = c };
            }
            return hit;
        }

        /// <summary>Where a ray enters a box (slab test): its distance along the ray, 0 when it starts inside.</summary>
        static bool Cross(Ray ray, Bounds b, out float enter)
        {
            float near = 0, far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float o = ray.origin[i], d = ray.direction[i], lo = b.min[i], hi = b.max[i];
                if (Math.Abs(d) < 1e-9f) { if (o < lo || o > hi) { enter = 0; return false; } continue; }
                float t1 = (lo - o) / d, t2 = (hi - o) / d;
                near = Math.Max(near, Math.Min(t1, t2)); far = Math.Min(far, Math.Max(t1, t2));
            }
            enter = near;
            return near <= far;
        }

        public static bool Raycast(Ray ray, out RaycastHit hit) => Hit(ray, out hit);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask) => Hit(ray, out hit, maxDistance, layerMask);
    }

    public static class LayerMask
    {
        // Unity's built-in layers, then each other name a number of its own (8 on) as it is first asked for
        static readonly List<string> layers = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };
        public static int GetMask(params string[] names) => names.Aggregate(0, (m, n) => m | 1 << NameToLayer(n));
        public static int NameToLayer(string name) { int i = layers.IndexOf(name); if (i < 0) { layers.Add(name); i = layers.Count - 1; } return i; }
    }


    /// <summary>An orthographic camera looking along +z: the screen shows 2*orthographicSize world units high around it.</summary>
    public class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();
        public Camera() { cameras.Add(this); }
        public static Camera main
        {
            get
            {
                cameras.RemoveAll(c => c.destroyed);
                return cameras.Where(c => c.isActiveAndEnabled).OrderBy(c => c.CompareTag("MainCamera") ? 0 : 1).FirstOrDefault();
            }
        }
        public float orthographicSize { get; set; } = 5;
        public bool orthographic { get; set; } = true;
        public float depth { get; set; }
        public float aspect => (float)Screen.width / Screen.height;
        // orthographic projection: the view is 2*orthographicSize world units high, centred on the camera
        public Ray ScreenPointToRay(Vector3 p) { var w = ScreenToWorldPoint(p); return new Ray(new Vector3(w.x, w.y, transform.position.z), Vector3.forward); }
        public Vector3 ScreenToWorldPoint(Vector3 p) { var c = transform.position; float h = orthographicSize; return new Vector3(c.x + (p.x / Screen.width * 2 - 1) * h * aspect, c.y + (p.y / Screen.height * 2 - 1) * h, p.z + c.z); }
        public Vector3 WorldToScreenPoint(Vector3 p) { var c = transform.position; float h = orthographicSize; return new Vector3(((p.x - c.x) / (h * aspect) + 1) / 2 * Screen.width, ((p.y - c.y) / h + 1) / 2 * Screen.height, p.z - c.z); }
        public Vector3 WorldToViewportPoint(Vector3 p) { var s = WorldToScreenPoint(p); return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z); }
        public Vector3 ViewportToWorldPoint(Vector3 p) => ScreenToWorldPoint(new Vector3(p.x * Screen.width, p.y * Screen.height, p.z));
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int w, int h, int depth) { width = w; height = h; }
    }
}
