// Stand-in for the Unity engine's rendering and audio (UnityEngine): renderers hold their values, cameras render blank
// pixels, textures encode and decode real PNG through BigGustave, sounds are printed.
using System;
using System.IO;
using BigGustave;

namespace UnityEngine
{
    public enum TextureFormat { ARGB32 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        Color32[] pixels;

        public Texture2D() : this(4, 4, TextureFormat.ARGB32, false) { }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        /// <summary>
        /// With no active render texture this writes blank pixels, where Unity reads from the
        /// screen. A source rect that runs past the destination is clipped here without any report.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var from = RenderTexture.active;
            for (int y = 0; y < (int)source.height && y + destY < height; y++)
                for (int x = 0; x < (int)source.width && x + destX < width; x++)
                    pixels[(y + destY) * width + x + destX] = from == null ? new Color32() : from.pixels[((int)source.y + y) * from.width + (int)source.x + x];
        }

        /// <summary>
        /// Does nothing here. Unity's Apply uploads pixel changes to the GPU, but in this stub the
        /// reads and encodes use the pixel array directly.
        /// </summary>
        public void Apply() { }

        public byte[] EncodeToPNG()
        {
            var builder = PngBuilder.Create(width, height, true);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var c = pixels[(height - 1 - y) * width + x];
                    builder.SetPixel(new Pixel(c.r, c.g, c.b, c.a, false), x, y);
                }
            using var stream = new MemoryStream();
            builder.Save(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// Decodes only PNG through BigGustave, while Unity also accepts JPG.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                var png = Png.Open(data);
                width = png.Width;
                height = png.Height;
                pixels = new Color32[width * height];
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        var p = png.GetPixel(x, y);
                        pixels[(height - 1 - y) * width + x] = new Color32(p.R, p.G, p.B, p.A);
                    }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class RenderTexture : Texture
    {
        internal Color32[] pixels;

        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        /// <summary>
        /// Always a new texture here, while Unity may hand back a pooled one.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture texture) => texture.destroyed = true;
    }

    public class Sprite : Object { }

    public class Material : Object
    {
        public Color color = Color.white;
        public Vector2 mainTextureScale = Vector2.one;
        public Vector2 mainTextureOffset;
    }

    public class Camera : Behaviour
    {
        public float orthographicSize = 5f;
        public RenderTexture targetTexture;

        public static Camera main
        {
            get
            {
                foreach (var c in PlayerLoop.Find(typeof(Camera)))
                    if (c.CompareTag("MainCamera")) return (Camera)c;
                return null;
            }
        }

        /// <summary>Blank pixels: there is no renderer.</summary>
        public void Render() { }

        /// <summary>
        /// Assumes an unrotated orthographic camera and always gives z 0. Unity instead applies the
        /// camera's full projection and takes the point's z as the distance from the camera.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 point)
        {
            float unit = 2f * orthographicSize / Screen.height;
            var p = transform.position;
            return new Vector3(p.x + (point.x - Screen.width * 0.5f) * unit, p.y + (point.y - Screen.height * 0.5f) * unit, 0);
        }
    }

    public class Renderer : Component
    {
        Material instance;

        public bool enabled = true;
        public string sortingLayerName = "Default";
        public int sortingOrder;

        public Material material
        {
            // With none set, this makes a fresh default material, not a copy of a shared material
            // as Unity does.
            get { return instance ?? (instance = new Material { name = name + " (Instance)" }); }
            set { instance = value; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public Vector2 size = Vector2.one;
    }

    public class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];

        public Color startColor = Color.white;
        public Color endColor = Color.white;

        public int positionCount
        {
            get { return positions.Length; }
            set { Array.Resize(ref positions, value); }
        }

        public void SetPositions(Vector3[] values)
        {
            for (int i = 0; i < positions.Length && i < values.Length; i++) positions[i] = values[i];
        }

        public void SetPosition(int index, Vector3 value) => positions[index] = value;
        public Vector3 GetPosition(int index) => positions[index];
    }

    public class Canvas : Behaviour { }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;

        public void Play() => Debug.Log("[Sound] " + (clip == null ? "(none)" : clip.name));
    }
}
