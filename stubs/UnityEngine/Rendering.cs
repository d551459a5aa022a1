// Stand-in for the Unity engine's materials, textures, sprites, renderers, cameras, particles and
// audio. Nothing is drawn: each keeps the values it is given, and textures keep their pixels.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default, Linear }

    public class Shader : Object
    {
        private readonly string[] properties;

        /// <summary>A shader with the named properties (such as _Color and _MainTex).</summary>
        public Shader(string name, params string[] properties) { this.name = name; this.properties = properties; }

        internal bool Has(string property) => Array.IndexOf(properties, property) >= 0;

        public static Shader Find(string name) => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name);
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> values;

        public Material(Shader shader) { this.shader = shader; name = shader.name; values = new Dictionary<string, object>(); }

        /// <summary>A copy: the shader, colour and every property.</summary>
        public Material(Material source) { shader = source.shader; name = source.name; values = new Dictionary<string, object>(source.values); }

        public Shader shader { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string property) => shader != null && shader.Has(property);
        public void SetColor(string property, Color value) => values[property] = value;
        public Color GetColor(string property) => values.TryGetValue(property, out var v) ? (Color)v : Color.white;
        public void SetTexture(string property, Texture value) => values[property] = value;
        public Texture GetTexture(string property) => values.TryGetValue(property, out var v) ? (Texture)v : null;
        public void SetTextureScale(string property, Vector2 value) => values[property + "_Scale"] = value;
        public void SetTextureOffset(string property, Vector2 value) => values[property + "_Offset"] = value;
    }

    public class Texture : Object
    {
        internal Color32[] pixels;
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        private bool readable = true;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        private void Readable()
        {
            if (!readable) throw new UnityException("Texture '" + name + "' is not readable.");
        }

        public void SetPixels32(Color32[] colors) { Readable(); Array.Copy(colors, pixels, pixels.Length); }
        public Color32[] GetPixels32() { Readable(); return (Color32[])pixels.Clone(); }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Readable();
            var block = new Color[blockWidth * blockHeight];
            for (var j = 0; j < blockHeight; j++)
                for (var i = 0; i < blockWidth; i++)
                    block[j * blockWidth + i] = pixels[(y + j) * width + x + i];
            return block;
        }

        /// <summary>Reads from the active render texture into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var rt = RenderTexture.active;
            for (var j = 0; j < (int)source.height; j++)
                for (var i = 0; i < (int)source.width; i++)
                    pixels[(destY + j) * width + destX + i] = rt.pixels[((int)source.y + j) * rt.width + (int)source.x + i];
        }

        /// <summary>
        /// Here Apply only turns readability off. Other code reads pixels directly, so pixels set
        /// without Apply are still seen, for example by Blit. In Unity, Apply uploads the pixels to
        /// the GPU, and a Blit without it reads the old contents.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) readable = false;
        }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int w, int h) { width = w; height = h; pixels = new Color32[w * h]; }

        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the render texture, readable or not, as the GPU does.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        public Vector2 textureRectOffset => Vector2.zero;
        /// <summary>In pixels from the rect's lower left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>The pivot is given as a fraction of the rect.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, textureRect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[2];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public Vector3 GetPosition(int index) => points[index];
        public void SetPosition(int index, Vector3 position) => points[index] = position;
    }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.activeInHierarchy && c.tag == "MainCamera");
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        /// <summary>What PlayOneShot played last, for the host to read.</summary>
        public AudioClip lastPlayed { get; private set; }
        public void PlayOneShot(AudioClip clip, float volumeScale) => lastPlayed = clip;
    }

    /// <summary>Keeps what it emits, each particle alive for its lifetime.</summary>
    public class ParticleSystem : Component
    {
        private readonly List<Particle> particles = new List<Particle>();
        private Color startColour = Color.white;
        private bool emitting = true;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public int particleCount => particles.Count(p => p.dies > Time.time);

        /// <summary>Emitted particles live out their lifetime whether it plays or not.</summary>
        public void Play() { }

        /// <summary>
        /// This stub always takes the colour and lifetime from EmitParams, and ignores position,
        /// velocity and size. A default EmitParams therefore gives clear particles with lifetime 0,
        /// which are never alive. Unity takes any field that is not set from the system's main
        /// settings. Particles are never removed from the list, even after they die.
        /// </summary>
        public void Emit(EmitParams e, int count)
        {
            for (var i = 0; i < count; i++)
                particles.Add(new Particle { startColor = e.startColor, dies = Time.time + e.startLifetime });
        }

        public int GetParticles(Particle[] into)
        {
            var alive = particles.Where(p => p.dies > Time.time).Take(into.Length).ToArray();
            alive.CopyTo(into, 0);
            return alive.Length;
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem s) { system = s; }
            public Color startColor { get => system.startColour; set => system.startColour = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem s) { system = s; }
            public bool enabled { get => system.emitting; set => system.emitting = value; }
        }

        public struct EmitParams
        {
            public Vector3 position, velocity;
            public Color32 startColor;
            public float startSize, startLifetime;
        }

        public struct Particle
        {
            public Color32 startColor;
            internal float dies;
        }
    }
}
