// Stand-in for the Unity engine: objects and components, a frame loop the host drives, time,
// screen, the math types the plug-in calls, and textures that hold real RGBA pixels, so that
// decoding, blitting and reading pixels back really happen. There is no renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using StbImageSharp;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class Object : Il2CppSystem.Object
    {
        private bool _destruido;

        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Marks the object destroyed at once, so it equals null right away and a component leaves
        /// the live list; Unity defers destruction until after the current frame's updates.
        /// </summary>
        public static void Destroy(Object objeto)
        {
            if (objeto is null) return;
            objeto._destruido = true;
            if (objeto is MonoBehaviour componente) MonoBehaviour.Vivos.Remove(componente);
        }

        /// <summary>
        /// Searches only live MonoBehaviour components, in creation order; Unity's search also
        /// covers other object kinds such as GameObjects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => MonoBehaviour.Vivos.OfType<T>().ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool semA = a is null || a._destruido, semB = b is null || b._destruido;
            return semA || semB ? semA && semB : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object outro) => outro is Object o ? this == o : outro is null && this == null;
        public override int GetHashCode() => Pointer.GetHashCode();
    }

    public class MonoBehaviour : Object
    {
        /// <summary>Live components, in the order they were created.</summary>
        internal static readonly List<MonoBehaviour> Vivos = new();

        public MonoBehaviour() { Vivos.Add(this); }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { Vivos.Add(this); }
    }

    /// <summary>The engine's frame loop; the host calls Run once per frame.</summary>
    public static class FrameLoop
    {
        public static void Run(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            InputSystem.Mouse.current?.Frame();
            InputSystem.Keyboard.current?.Frame();
            UIElements.Panel.DispatchPresses();
            foreach (var componente in MonoBehaviour.Vivos.ToArray())
                componente.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(componente, null);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);

        public static float MoveTowards(float atual, float alvo, float passo) =>
            Math.Abs(alvo - atual) <= passo ? alvo : atual + Math.Sign(alvo - atual) * passo;
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public bool Equals(Vector2 outro) => this == outro;
        public override bool Equals(object outro) => outro is Vector2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new(x + width / 2, y + height / 2);
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public override string ToString() => $"(x:{x:0.##}, y:{y:0.##}, width:{width:0.##}, height:{height:0.##})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1, 1);
    }

    public class Sprite : Object { }

    public class Texture : Object
    {
        /// <summary>RGBA, four bytes a pixel, row by row.</summary>
        internal byte[] Pixels = Array.Empty<byte>();
        internal int Largura, Altura;

        internal void Redimensionar(int largura, int altura, byte[] pixels = null)
        {
            Largura = largura;
            Altura = altura;
            Pixels = pixels ?? new byte[largura * altura * 4];
        }

        public int width => Largura;
        public int height => Altura;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { Redimensionar(width, height); }

        /// <summary>Copies the region of the active RenderTexture to (destX, destY).</summary>
        public void ReadPixels(Rect origem, int destX, int destY)
        {
            var fonte = RenderTexture.active ?? throw new InvalidOperationException("no active RenderTexture");
            for (int j = 0; j < (int)origem.height; j++)
                for (int i = 0; i < (int)origem.width; i++)
                {
                    int sx = (int)origem.x + i, sy = (int)origem.y + j, dx = destX + i, dy = destY + j;
                    if (sx < fonte.width && sy < fonte.height && dx < width && dy < height)
                        Array.Copy(fonte.Pixels, (sy * fonte.width + sx) * 4, Pixels, (dy * width + dx) * 4, 4);
                }
        }

        /// <summary>
        /// Empty here, while Unity uploads the changed pixels to the GPU; in this stub Pixels is
        /// already what everything reads.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public class RenderTexture : Texture
    {
        private RenderTexture(int width, int height) { Redimensionar(width, height); }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// A fresh texture on every call, with the depth and format arguments ignored, where Unity
        /// hands out pooled textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new(width, height);

        /// <summary>
        /// Destroys the texture, where Unity returns it to its pool.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temporaria) => Object.Destroy(temporaria);
    }

    public static class Graphics
    {
        /// <summary>Fills target with the region of source given by scale and offset (fractions of its size).</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            for (int j = 0; j < dest.height; j++)
                for (int i = 0; i < dest.width; i++)
                {
                    int sx = Math.Clamp((int)(((i + 0.5f) / dest.width * scale.x + offset.x) * source.width), 0, source.width - 1);
                    int sy = Math.Clamp((int)(((j + 0.5f) / dest.height * scale.y + offset.y) * source.height), 0, source.height - 1);
                    Array.Copy(source.Pixels, (sy * source.width + sx) * 4, dest.Pixels, (j * dest.width + i) * 4, 4);
                }
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPEG into the texture, resizing it; false for bytes it can't decode.</summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            try
            {
                // markNonReadable is ignored here; in Unity it drops the readable copy of the
                // pixels.
                var imagem = ImageResult.FromMemory(data.Itens, ColorComponents.RedGreenBlueAlpha);
                tex.Redimensionar(imagem.Width, imagem.Height, imagem.Data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
