// Stand-in for the game's own classes that the plug-in reads (global namespace, as in the game):
// the net scene and its prefabs, ships, pieces, the mist's Demister, the material and environment
// managers. The game can't run here; its prefabs are built of simple boxes and small blank textures
// (placeholder art) of the shape the plug-in expects.
using System.Collections.Generic;
using UnityEngine;

public class ZDO { }

public class ZNetView : MonoBehaviour
{
  public static bool m_forceDisableInit;
  ZDO m_zdo;
  void Awake() { if (!m_forceDisableInit) m_zdo = new ZDO(); }
  public ZDO GetZDO() => m_zdo;
}

public class Ship : MonoBehaviour
{
  // Nothing here reads the ship's state; the plug-in patches its Awake.
  void Awake() { }
}

public class Piece : MonoBehaviour
{
  public Sprite m_icon;
}

public class ZSFX : MonoBehaviour { }

public class Demister : MonoBehaviour
{
  public float m_disableForcefieldDelay = 1f;
}

public static class Utils
{
  public static string GetPrefabName(GameObject go)
  {
    int i = go.name.IndexOf("(Clone)");
    return i < 0 ? go.name : go.name.Substring(0, i);
  }
}

public class MaterialMan : MonoBehaviour
{
  public static MaterialMan instance;
  // The renderers kept for each registered object.
  public readonly Dictionary<GameObject, Renderer[]> m_renderers = new Dictionary<GameObject, Renderer[]>();
  void Awake() { instance = this; }
  void RegisterRenderers(GameObject go, bool includeInactive) { m_renderers[go] = go.GetComponentsInChildren<Renderer>(includeInactive); }
}

public class EnvMan : MonoBehaviour
{
  public static EnvMan instance;
  public Vector3 m_windForce;   // set by the host
  void Awake() { instance = this; }
  public Vector3 GetWindForce() => m_windForce;
}

public class ZNetScene : MonoBehaviour
{
  public static ZNetScene instance;
  // The prefabs, under a holder kept inactive so that they never wake.
  public readonly Dictionary<string, GameObject> m_prefabs = new Dictionary<string, GameObject>();
  GameObject m_holder;

  public GameObject GetPrefab(string name) => m_prefabs.TryGetValue(name, out GameObject p) ? p : null;

  void Awake()
  {
    instance = this;
    m_holder = new GameObject("_NetSceneRoot");
    m_holder.SetActive(false);
    Lantern();
    MistTorch();
    ShipPrefab("VikingShip_Ashlands");
    ShipPrefab("Karve");
  }

  GameObject Child(string name, Transform parent)
  {
    GameObject go = new GameObject(name);
    go.transform.SetParent(parent, false);
    return go;
  }

  GameObject Prefab(string name) => m_prefabs[name] = Child(name, m_holder.transform);

  // Boxes given as (min, max) corners, each a welded piece of 8 vertices and 12 triangles.
  static Mesh Boxes(string name, params (Vector3 min, Vector3 max)[] boxes)
  {
    List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
    List<Vector2> uv = new List<Vector2>();
    List<int> t = new List<int>();
    int[] faces = { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
    foreach ((Vector3 a, Vector3 b) in boxes)
    {
      int first = v.Count;
      for (int i = 0; i < 8; i++)
      {
        Vector3 p = new Vector3((i & 4) == 0 ? a.x : b.x, (i & 2) == 0 ? a.y : b.y, (i & 1) == 0 ? a.z : b.z);
        v.Add(p);
        n.Add((p - (a + b) * 0.5f).normalized);
        // The glass box (the one lower than -0.3 and above -0.6) samples the middle of the texture.
        uv.Add(a.y >= -0.6f && b.y <= -0.3f ? new Vector2(0.5f, 0.5f) : new Vector2(0.1f, 0.1f));
      }
      foreach (int f in faces) t.Add(first + f);
    }
    Mesh m = new Mesh { name = name };
    m.SetVertices(v);
    m.SetNormals(n);
    m.SetUVs(0, uv);
    m.SetTriangles(t, 0);
    m.RecalculateBounds();
    return m;
  }

  static Texture2D Texture(string name, Color32 glass, Color32 rest)
  {
    Texture2D tex = new Texture2D(16, 16) { name = name };
    Color32[] px = new Color32[256];
    for (int i = 0; i < px.Length; i++) px[i] = i % 16 >= 6 && i % 16 < 10 && i / 16 >= 6 && i / 16 < 10 ? glass : rest;
    tex.SetPixels32(px);
    return tex;
  }

  // The dvergr wall lantern: a wall plate, an arm, a leg, and a hook, a roof, the glass and a base.
  void Lantern()
  {
    GameObject lantern = Prefab("piece_dvergr_lantern");
    GameObject model = Child("default", Child("New", lantern.transform).transform);
    model.AddComponent<MeshFilter>().sharedMesh = Boxes("dvergr_lantern",
      (new Vector3(-0.04f, -0.4f, -0.15f), new Vector3(0f, 0.4f, 0.15f)),
      (new Vector3(-1f, 0.15f, -0.03f), new Vector3(-0.05f, 0.21f, 0.03f)),
      (new Vector3(-0.4f, -0.3f, -0.02f), new Vector3(-0.06f, 0.14f, 0.02f)),
      (new Vector3(-0.96f, -0.2f, -0.01f), new Vector3(-0.94f, 0.14f, 0.01f)),
      (new Vector3(-1.05f, -0.3f, -0.1f), new Vector3(-0.85f, -0.2f, 0.1f)),
      (new Vector3(-1f, -0.6f, -0.05f), new Vector3(-0.9f, -0.3f, 0.05f)),
      (new Vector3(-1.05f, -0.7f, -0.1f), new Vector3(-0.85f, -0.6f, 0.1f)));
    Material material = new Material { name = "dvergr_lantern" };
    material.SetTexture("_MainTex", Texture("dvergr_lantern_d", new Color32(240, 140, 40, 200), new Color32(90, 65, 40, 255)));
    material.SetTexture("_EmissionMap", Texture("dvergr_lantern_e", new Color32(255, 150, 50, 255), new Color32(12, 8, 4, 255)));
    model.AddComponent<MeshRenderer>().sharedMaterial = material;
    Child("Point Light", lantern.transform.Find("New")).transform.localPosition = new Vector3(-0.95f, -0.45f, 0f);
  }

  // The mist torch's lit effects, and beside them what a copy of its glow must leave out.
  void MistTorch()
  {
    Transform on = Child("_enabled", Prefab("piece_groundtorch_mist").transform).transform;
    GameObject demister = Child("Demister", on);
    demister.AddComponent<Demister>();
    demister.AddComponent<ParticleSystemForceField>().endRange = 24f;
    Child("wisps", on).AddComponent<ParticleSystem>();
    GameObject sfx = Child("sfx", on);
    sfx.AddComponent<AudioSource>();
    sfx.AddComponent<ZSFX>();
    Child("torch", on).AddComponent<MeshRenderer>();
    Child("embers", on).SetActive(false);
  }

  void ShipPrefab(string name)
  {
    GameObject ship = Prefab(name);
    ship.AddComponent<ZNetView>();
    ship.AddComponent<Ship>();
    Texture2D atlas = new Texture2D(128, 64) { name = "ship_icons" };
    Color32[] px = new Color32[128 * 64];
    for (int i = 0; i < px.Length; i++) px[i] = i % 128 < 64 ? new Color32(0, 0, 0, 255) : new Color32(128, 128, 128, 255);
    atlas.SetPixels32(px);
    ship.AddComponent<Piece>().m_icon = Sprite.Create(atlas, new Rect(64, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
    GameObject hull = Child("hull", ship.transform);
    hull.AddComponent<MeshFilter>().sharedMesh = Boxes("hull", (new Vector3(-2f, 0f, -10f), new Vector3(2f, 2f, 10f)));
    MeshRenderer renderer = hull.AddComponent<MeshRenderer>();
    ship.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.5f, new Renderer[] { renderer }), new LOD(0.1f, new Renderer[] { renderer }) });
  }
}
