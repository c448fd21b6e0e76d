// Stand-in for Unity's input, camera and physics: the pointer is over one object at a time (set by the host),
// Physics.Raycast hits that object's collider, keys and mouse buttons go down and up on frames (the engine can't be had here).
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

        // The host's side: what the player did.
        /// <summary>Puts the pointer over an object (or nowhere, with null); the pointer's position is the object's.</summary>
        public static void SetPointer(GameObject target) { pointerTarget = target; if (target != null) pointer = target.transform.position; }
        public static void SetPointer(Vector3 position) { pointerTarget = null; pointer = position; }
        public static GameObject PointerObject => pointerTarget != null ? pointerTarget : null;
        public static void PressKey(KeyCode k) => pending.Enqueue((k, true));
        public static void ReleaseKey(KeyCode k) => pending.Enqueue((k, false));
        public static void Scroll(float y) => pendingScroll = new Vector2(0, y);
        /// <summary>Keys and buttons queued and not yet seen by a frame.</summary>
        public static bool HasPendingInput => pending.Count > 0;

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
            PointerMessages();
        }
        internal static void EndFrame() { }
        internal static void Reset() { held.Clear(); down.Clear(); up.Clear(); pending.Clear(); pointerTarget = lastHover = pressedOn = null; scroll = pendingScroll = Vector2.zero; }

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

        internal static GameObject HitObject()
        {
            var t = pointerTarget;
            if (t == null || !t.activeInHierarchy) return null;
            var c = t.GetComponent<Collider>() as Behaviour;
            return c != null && c.enabled ? t : null;
        }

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
        public static bool anyKey => held.Count > 0;
        public static bool anyKeyDown => down.Count > 0;
        /// <summary>Screen pixels: over an object, the camera's projection of its position.</summary>
        public static Vector3 mousePosition => pointerTarget != null && pointerTarget.activeInHierarchy
            ? (Camera.main is Camera cam ? cam.WorldToScreenPoint(pointerTarget.transform.position) : pointerTarget.transform.position) : pointer;
        public static Vector2 mouseScrollDelta => scroll;
        public static string inputString => string.Concat(down.Where(k => k >= KeyCode.A && k <= KeyCode.Z || k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9 || k == KeyCode.Space)
            .Select(k => k == KeyCode.Space ? ' ' : k <= KeyCode.Alpha9 ? (char)('0' + (k - KeyCode.Alpha0)) : (char)('a' + (k - KeyCode.A))));
        public static float GetAxis(string axis) => axis == "Mouse ScrollWheel" ? scroll.y : 0;
        public static float GetAxisRaw(string axis) => GetAxis(axis);
        public static bool GetButtonDown(string b) => false;
        public static string[] GetJoystickNames() => new string[0];
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Transform transform => collider?.transform;
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 normal => Vector3.back;
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
        public Transform transform => collider?.transform;
        public Vector2 point { get; internal set; }
        public static implicit operator bool(RaycastHit2D h) => h.collider != null;
    }

    public class Collider : Behaviour
    {
        public bool isTrigger { get; set; }
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        public Vector3 ClosestPoint(Vector3 p) => transform.position;
    }
    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
    }
    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; }
    public class MeshCollider : Collider { }
    public class Collider2D : Behaviour { }
    public class BoxCollider2D : Collider2D { public Vector2 size { get; set; } = Vector2.one; public Vector2 offset { get; set; } }
    public class PolygonCollider2D : Collider2D { }
    public class CircleCollider2D : Collider2D { public float radius { get; set; } = 0.5f; }
    public class Rigidbody : Component { public bool isKinematic { get; set; } public Vector3 velocity { get; set; } }
    public class Rigidbody2D : Component { public Vector2 velocity { get; set; } }

    /// <summary>Raycasts hit the collider of the object under the pointer (the stand-in has no geometry).</summary>
    public static class Physics
    {
        static bool Hit(Ray ray, out RaycastHit hit, int layerMask = -1)
        {
            hit = default;
            var target = ray.target != null && ray.target.activeInHierarchy ? ray.target : null;
            if (target == null || target != Input.HitObject() || (layerMask & (1 << target.layer)) == 0) return false;
            hit = new RaycastHit { collider = target.GetComponent<Collider>(), point = target.transform.position, distance = 10 };
            return true;
        }
        public static bool Raycast(Ray ray) => Hit(ray, out _);
        public static bool Raycast(Ray ray, float maxDistance) => Hit(ray, out _);
        public static bool Raycast(Ray ray, float maxDistance, int layerMask) => Hit(ray, out _, layerMask);
        public static bool Raycast(Ray ray, out RaycastHit hit) => Hit(ray, out hit);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) => Hit(ray, out hit);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask) => Hit(ray, out hit, layerMask);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -1)
            => Hit(new Ray(origin, direction) { target = Input.HitObject() }, out hit, layerMask);
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = -1) => Hit(ray, out var h, layerMask) ? new[] { h } : new RaycastHit[0];
        public static bool queriesHitTriggers { get; set; } = true;
    }

    public static class Physics2D
    {
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = -1)
        {
            var t = Input.HitObject();
            var c = t?.GetComponent<Collider2D>();
            return c != null && c.enabled ? new RaycastHit2D { collider = c, point = t.transform.position } : default;
        }
        public static Collider2D OverlapPoint(Vector2 p) => Raycast(p, Vector2.zero).collider;
    }

    public static class LayerMask
    {
        // Unity's built-in layers, then each other name a number of its own (8 on) as it is first asked for
        static readonly List<string> layers = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };
        public static int GetMask(params string[] names) => names.Aggregate(0, (m, n) => m | 1 << NameToLayer(n));
        public static int NameToLayer(string name) { int i = layers.IndexOf(name); if (i < 0) { layers.Add(name); i = layers.Count - 1; } return i; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    /// <summary>A camera whose screen is the world plane: screen point (x, y) is world point (x, y).</summary>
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
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000;
        public float depth { get; set; }
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }
        public float aspect => (float)Screen.width / Screen.height;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        // orthographic projection: the view is 2*orthographicSize world units high, centred on the camera
        public Ray ScreenPointToRay(Vector3 p) { var w = ScreenToWorldPoint(p); return new Ray(new Vector3(w.x, w.y, transform.position.z), Vector3.forward) { target = Input.PointerObject }; }
        public Vector3 ScreenToWorldPoint(Vector3 p) { var c = transform.position; float h = orthographicSize; return new Vector3(c.x + (p.x / Screen.width * 2 - 1) * h * aspect, c.y + (p.y / Screen.height * 2 - 1) * h, p.z + c.z); }
        public Vector3 WorldToScreenPoint(Vector3 p) { var c = transform.position; float h = orthographicSize; return new Vector3(((p.x - c.x) / (h * aspect) + 1) / 2 * Screen.width, ((p.y - c.y) / h + 1) / 2 * Screen.height, p.z - c.z); }
        public Vector3 WorldToViewportPoint(Vector3 p) { var s = WorldToScreenPoint(p); return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z); }
        public Vector3 ViewportToWorldPoint(Vector3 p) => ScreenToWorldPoint(new Vector3(p.x * Screen.width, p.y * Screen.height, p.z));
        public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / Screen.width, p.y / Screen.height, p.z);
        public Vector3 ViewportToScreenPoint(Vector3 p) => new Vector3(p.x * Screen.width, p.y * Screen.height, p.z);
        public void Render() { }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int w, int h, int depth) { width = w; height = h; }
    }
}
