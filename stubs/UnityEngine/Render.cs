// Stand-in for Unity's renderers, sprites, textures, materials, particles and audio: they keep their values
// (sprite, colour, enabled, clip, volume, playing) and nothing is drawn or heard (the engine can't be had here).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width { get; set; } = 1;
        public virtual int height { get; set; } = 1;
    }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5, RGB24 = 3 }

    public class Texture2D : Texture
    {
        public Texture2D() { }
        public Texture2D(int w, int h) { width = w; height = h; }
        public Texture2D(int w, int h, TextureFormat f, bool mip) : this(w, h) { }
        public Texture2D(int w, int h, TextureFormat f, bool mip, bool linear) : this(w, h) { }
        /// <summary>
        /// Data and Apply are dropped, so the texture holds no pixels, unlike Unity, which uploads
        /// them.
        /// </summary>
        public void LoadRawTextureData(byte[] data) { }
        public void Apply() { }
    }

    public enum SpriteMeshType { FullRect, Tight }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; } = new Texture2D();
        public Rect rect { get; private set; } = new Rect(0, 0, 1, 1);
        public float pixelsPerUnit { get; private set; } = 100;
        public Vector2 pivot { get; private set; }
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float ppu = 100, uint extrude = 0, SpriteMeshType mesh = SpriteMeshType.Tight)
            => new Sprite { texture = t, rect = r, pivot = pivot, pixelsPerUnit = ppu, name = t?.name ?? "" };
    }

    public class Shader : Object
    {
        /// <summary>
        /// Never null: any name gives a cached placeholder, unlike Unity, which returns null for an
        /// unknown shader.
        /// </summary>
        public static Shader Find(string name) => (Shader)Resources.Placeholder(typeof(Shader), name);
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public Material() { }
        public Material(Shader s) { shader = s; }
        public Material(Material m) { shader = m.shader; color = m.color; props = new Dictionary<string, object>(m.props); }
        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public void SetFloat(string n, float v) => props[n] = v;
        public void SetFloat(int id, float v) => props[id.ToString()] = v;
        public float GetFloat(string n) => props.TryGetValue(n, out var v) && v is float f ? f : 0;
        public float GetFloat(int id) => GetFloat(id.ToString());
        public void SetInt(string n, int v) => props[n] = (float)v;
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetColor(string n, Color c) => props[n] = c;
        public void SetColor(int id, Color c) => props[id.ToString()] = c;
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public Vector4 GetVector(string n) => props.TryGetValue(n, out var v) && v is Vector4 x ? x : default;
    }


    public class Renderer : Behaviour
    {
        Material mat;
        /// <summary>
        /// Each renderer has one material, and material and sharedMaterial are the same object,
        /// unlike Unity, where reading material makes a copy of the shared one.
        /// </summary>
        public Material material { get => mat ??= new Material(); set => mat = value; }
        public Material sharedMaterial { get => material; set => material = value; }
        public Material[] materials { get => new[] { material }; set => material = value.Length > 0 ? value[0] : null; }
        public Material[] sharedMaterials { get => materials; set => materials = value; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        /// <summary>
        /// A unit box at the transform's position, unlike Unity, which sizes the bounds from what
        /// is drawn.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        MaterialPropertyBlock block;
        public void GetPropertyBlock(MaterialPropertyBlock b) => b.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock b) { block = new MaterialPropertyBlock(); block.CopyFrom(b); }
    }

    /// <summary>Per-renderer material values; kept, nothing drawn.</summary>
    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        internal void CopyFrom(MaterialPropertyBlock o) { props.Clear(); if (o != null) foreach (var kv in o.props) props[kv.Key] = kv.Value; }
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        public void SetFloat(string n, float f) => props[n] = f;
        public void SetColor(string n, Color c) => props[n] = c;
    }

    public static class SortingLayer
    {
        /// <summary>
        /// The id comes from the string's hash, which .NET randomises per process, not from the
        /// project's sorting layers as in Unity.
        /// </summary>
        public static int NameToID(string name) => name.GetHashCode();
    }

    /// <summary>The one display: the size of the screen.</summary>
    public class Display
    {
        public static Display main { get; } = new Display();
        public int systemWidth => 1920;
        public int systemHeight => 1080;
    }


    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Vector2 size { get; set; } = Vector2.one;
    }
    public class MeshRenderer : Renderer { }
    public class SpriteMask : Renderer
    {
        public Sprite sprite { get; set; }
    }

    public class ParticleSystem : Component
    {
        bool playing;
        public bool isPlaying => playing;
        float playStart;
        public float time { get => playing ? Time.time - playStart : 0; set => playStart = Time.time - value; }
        public void Play() => Play(true);
        public void Play(bool withChildren) { if (!playing) playStart = Time.time; playing = true; if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>()) if (p != this) p.playing = true; }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren) { playing = false; if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>()) if (p != this) p.playing = false; }
        /// <summary>
        /// Pausing clears playing, so time reads 0 afterwards, unlike Unity, which keeps the paused
        /// time.
        /// </summary>
        public void Pause() { playing = false; }
        public MainModule main => new MainModule(this);
        internal float duration = 1, startLifetime = 1, startSize = 1, simulationSpeed = 1, rotationZ, sizeX = 1;
        internal bool loop = true;
        public struct MainModule
        {
            readonly ParticleSystem p;
            internal MainModule(ParticleSystem p) { this.p = p; }
            public float duration { get => p.duration; set => p.duration = value; }
            public bool loop { get => p.loop; set => p.loop = value; }
            public MinMaxCurve startLifetime { get => p.startLifetime; set => p.startLifetime = value.constant; }
            public MinMaxCurve startSize { get => p.startSize; set => p.startSize = value.constant; }
            public float simulationSpeed { get => p.simulationSpeed; set => p.simulationSpeed = value; }
            public MinMaxCurve startRotationZ { get => p.rotationZ; set => p.rotationZ = value.constant; }
            public float startSizeXMultiplier { get => p.sizeX; set => p.sizeX = value; }
        }
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float c) { constant = c; }
            public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c);
        }
    }

    public class AudioClip : Object
    {
        public float length { get; set; }
    }

    public class AudioSource : Behaviour
    {
        bool playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float time { get; set; }
        public int priority { get; set; } = 128;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying => playing && enabled;
        public void Play() { playing = clip != null; time = 0; }
        /// <summary>
        /// Both delayed forms ignore the delay and start at once, unlike Unity.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => Play();
        public void Stop() { playing = false; }
        public void Pause() { playing = false; }
        /// <summary>The last clip played once; nothing is heard.</summary>
        public AudioClip lastOneShot { get; private set; }
        public void PlayOneShot(AudioClip c) => lastOneShot = c;
        public void PlayOneShot(AudioClip c, float volumeScale) => lastOneShot = c;
    }

}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { public AudioMixer audioMixer { get; internal set; } }

    /// <summary>Keeps its exposed parameters (volumes in dB); nothing is heard.</summary>
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        /// <summary>
        /// Always true, even for a name that isn't exposed, unlike Unity, which returns false for
        /// such a parameter.
        /// </summary>
        public bool SetFloat(string name, float value) { values[name] = value; return true; }
        public bool GetFloat(string name, out float value) => values.TryGetValue(name, out value);
        public AudioMixerGroup[] FindMatchingGroups(string path) => new[] { new AudioMixerGroup { name = path, audioMixer = this } };
    }
}
