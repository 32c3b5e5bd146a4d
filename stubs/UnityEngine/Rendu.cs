// Stand-in for the Unity engine's rendering and effects (UnityEngine, UnityEngine.Rendering):
// meshes, materials and textures held on the CPU, Graphics.Blit sampling pixels, LOD groups,
// particle systems. The engine and its graphics device can't run here.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
  public enum GraphicsDeviceType { Null, Vulkan }
  public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
  public enum TextureFormat { RGBA32 }
  public enum RenderTextureFormat { ARGB32 }
  public enum RenderTextureReadWrite { Default, sRGB }
  public enum FilterMode { Point, Bilinear }
  public enum TextureWrapMode { Repeat, Clamp }
  public enum ParticleSystemSimulationSpace { Local, World }

  public static class SystemInfo
  {
    // The stand-in renders on the CPU; a host sets Null to play a machine with no graphics device.
    public static GraphicsDeviceType graphicsDeviceType = GraphicsDeviceType.Vulkan;
  }

  public static class LayerMask
  {
    /// <summary>
    /// Only the name "ghost" is known here, always as layer 25; Unity looks the name up in the
    /// project's layer settings and gives -1 when it is not there.
    /// </summary>
    public static int NameToLayer(string nom) => nom == "ghost" ? 25 : -1;
  }

  public class Mesh : Object
  {
    Vector3[] sommets = new Vector3[0], normales = new Vector3[0];
    Vector4[] tangentes = new Vector4[0];
    int[] indices = new int[0];
    List<Vector2> uv = new List<Vector2>();
    public bool isReadable { get; set; } = true;
    public Bounds bounds { get; private set; }
    public Vector3[] vertices { get => (Vector3[])sommets.Clone(); set => sommets = (Vector3[])value.Clone(); }
    public Vector3[] normals { get => (Vector3[])normales.Clone(); set => normales = (Vector3[])value.Clone(); }
    public Vector4[] tangents { get => (Vector4[])tangentes.Clone(); set => tangentes = (Vector4[])value.Clone(); }
    /// <summary>
    /// Assigning triangles recalculates the bounds in Unity; here the bounds change only through
    /// RecalculateBounds.
    /// </summary>
    public int[] triangles { get => (int[])indices.Clone(); set => indices = (int[])value.Clone(); }
    /// <summary>
    /// The channel is ignored, so every UV channel shares one list, where Unity keeps a separate
    /// list for each channel.
    /// </summary>
    public void GetUVs(int canal, List<Vector2> liste) { liste.Clear(); liste.AddRange(uv); }
    public void SetVertices(List<Vector3> l) => sommets = l.ToArray();
    public void SetNormals(List<Vector3> l) => normales = l.ToArray();
    public void SetTangents(List<Vector4> l) => tangentes = l.ToArray();
    public void SetUVs(int canal, List<Vector2> l) => uv = l.ToList();
    public void SetTriangles(List<int> l, int sousMaillage) => indices = l.ToArray();

    public void RecalculateBounds()
    {
      Bounds b = new Bounds(sommets.Length > 0 ? sommets[0] : Vector3.zero, Vector3.zero);
      foreach (Vector3 v in sommets) b.Encapsulate(v);
      bounds = b;
    }
  }

  public class Material : Object
  {
    readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
    internal Material() { }
    public Material(Material source) { name = source.name; textures = new Dictionary<string, Texture>(source.textures); }
    public Texture GetTexture(string nom) => textures.TryGetValue(nom, out Texture t) ? t : null;
    public void SetTexture(string nom, Texture t) => textures[nom] = t;
  }

  /// <summary>A texture holding its pixels, row by row from the bottom, as the engine lays them.</summary>
  public class Texture : Object
  {
    internal Color32[] pixels;
    public int width { get; }
    public int height { get; }
    public FilterMode filterMode { get; set; }
    public TextureWrapMode wrapMode { get; set; }
    public int anisoLevel { get; set; } = 1;
    protected Texture(int width, int height) { this.width = width; this.height = height; pixels = new Color32[width * height]; }
  }

  public class Texture2D : Texture
  {
    public Texture2D(int width, int height) : base(width, height) { }
    /// <summary>
    /// Format, mip chain and linear are ignored; the pixels are always plain Color32 values.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : base(width, height) { }
    public void SetPixels32(Color32[] px) => px.CopyTo(pixels, 0);
    public Color32[] GetPixels32() => (Color32[])pixels.Clone();

    public void ReadPixels(Rect zone, int x, int y, bool recalculateMipMaps)
    {
      RenderTexture s = RenderTexture.active;
      for (int j = 0; j < (int)zone.height; j++)
        for (int i = 0; i < (int)zone.width; i++)
          pixels[(y + j) * width + x + i] = s.pixels[((int)zone.y + j) * s.width + (int)zone.x + i];
    }

    // The pixels are already in place on the CPU: there is nothing to upload.
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
  }

  public class RenderTexture : Texture
  {
    public static RenderTexture active;
    RenderTexture(int width, int height) : base(width, height) { }
    public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture(width, height);
    public static void ReleaseTemporary(RenderTexture rt) => Destroy(rt);
  }

  public static class Graphics
  {
    /// <summary>Fills dest with the rectangle of source given, in fractions of its size, by scale and offset.</summary>
    public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
    {
      // Each pixel takes the nearest source texel, clamped to the edge, whatever the source's
      // filterMode and wrapMode. RenderTexture.active is left as it was, where Unity's Blit makes
      // dest the active target.
      for (int y = 0; y < dest.height; y++)
        for (int x = 0; x < dest.width; x++)
        {
          int sx = (int)((offset.x + (x + 0.5f) / dest.width * scale.x) * source.width);
          int sy = (int)((offset.y + (y + 0.5f) / dest.height * scale.y) * source.height);
          dest.pixels[y * dest.width + x] = source.pixels[Math.Clamp(sy, 0, source.height - 1) * source.width + Math.Clamp(sx, 0, source.width - 1)];
        }
    }
  }

  public class Sprite : Object
  {
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Rect textureRect => rect;
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite
    {
      texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit,
      pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height)
    };
  }

  public class MeshFilter : Component
  {
    public Mesh sharedMesh { get; set; }
  }

  public class Renderer : Component
  {
    public Material sharedMaterial { get; set; }
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
  }

  public class MeshRenderer : Renderer { }

  public struct LOD
  {
    public float screenRelativeTransitionHeight;
    public Renderer[] renderers;
    public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; }
  }

  public class LODGroup : Component
  {
    LOD[] lods = new LOD[0];
    static LOD[] Copie(LOD[] l) => l.Select(x => new LOD(x.screenRelativeTransitionHeight, (Renderer[])x.renderers.Clone())).ToArray();
    public LOD[] GetLODs() => Copie(lods);
    public void SetLODs(LOD[] l) => lods = Copie(l);
    internal override void Remapper(Func<Object, Object> table) =>
      lods = lods.Select(x => new LOD(x.screenRelativeTransitionHeight, x.renderers.Select(r => (Renderer)table(r)).ToArray())).ToArray();
  }

  public class AudioSource : Component { }

  public class ParticleSystem : Component
  {
    ParticleSystemSimulationSpace espace = ParticleSystemSimulationSpace.World;
    public MainModule main => new MainModule { systeme = this };

    public struct MainModule
    {
      internal ParticleSystem systeme;
      public ParticleSystemSimulationSpace simulationSpace { get => systeme.espace; set => systeme.espace = value; }
    }
  }

  public class ParticleSystemForceField : Component
  {
    public float endRange { get; set; }
  }
}
