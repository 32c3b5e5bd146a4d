using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DrakkarLantern
{
  /// <summary>
  /// Pose sur la proue du drakkar une lanterne à lucioles, faite du modèle de lanterne dvergr, qui
  /// éclaire et repousse la brume comme une torche à lucioles et peut se balancer avec le bateau.
  /// Tout est reconstruit à chaque changement de réglage.
  /// </summary>
  [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
  public class Plugin : BaseUnityPlugin
  {
    public const string PluginGUID = "com.Obmevan.drakkarlantern";
    public const string PluginName = "DrakkarLantern";
    public const string PluginVersion = "1.0.3";

    internal static ManualLogSource Journal;

    internal static ConfigEntry<bool> Active;
    internal static ConfigEntry<bool> AntiBrume;
    internal static ConfigEntry<float> RayonBrume;
    internal static ConfigEntry<bool> Balance;
    internal static ConfigEntry<float> Taille;
    internal static ConfigEntry<float> DecalageAvant;
    internal static ConfigEntry<float> DecalageHaut;

    void Awake()
    {
      Journal = Logger;
      Active = Config.Bind("General", "Enabled", true,
        "Hang the wisp lantern at the bow of every drakkar.\nSuspend la lanterne de lucioles à la proue de chaque drakkar.");
      AntiBrume = Config.Bind("General", "ClearsMist", true,
        "The lantern pushes back the Mistlands mist like a wisp torch.\nLa lanterne repousse la brume des Terres brumeuses comme une torche à lucioles.");
      RayonBrume = Config.Bind("General", "MistRadius", 32.4f,
        new ConfigDescription(
          "Radius of the clear area around the lantern, in metres (a wisp torch clears 24 m; default 35 % more).\n"
          + "Rayon de la zone sans brume autour de la lanterne, en mètres (une torche à lucioles dégage 24 m ; par défaut 35 % de plus).",
          new AcceptableValueRange<float>(5f, 60f)));
      Balance = Config.Bind("Lantern", "Swing", true,
        "The lantern swings on its chain with the ship's movements (otherwise it stays still).\nLa lanterne balance au bout de sa chaîne avec les mouvements du bateau (sinon elle reste immobile).");
      Taille = Config.Bind("Lantern", "Scale", 1.5f,
        new ConfigDescription(
          "Size of the lantern, its chain and its arm (1 = the size of the Dvergr wall lantern).\n"
          + "Taille de la lanterne, de sa chaîne et de son bras (1 = la taille de la lanterne murale dvergr).",
          new AcceptableValueRange<float>(0.5f, 3f)));
      DecalageAvant = Config.Bind("Lantern", "OffsetForward", 0f,
        new ConfigDescription(
          "Moves where the arm is fixed on the dragon's neck, in metres (positive = towards the front).\n"
          + "Déplace l'endroit où le bras est fixé sur le cou du dragon, en mètres (positif = vers l'avant).",
          new AcceptableValueRange<float>(-2f, 3f)));
      DecalageHaut = Config.Bind("Lantern", "OffsetUp", 0f,
        new ConfigDescription(
          "Moves where the arm is fixed on the dragon's neck, in metres (positive = higher).\n"
          + "Déplace l'endroit où le bras est fixé sur le cou du dragon, en mètres (positif = plus haut).",
          new AcceptableValueRange<float>(-3f, 3f)));
      // Any setting change rebuilds every lantern and swaps the menu icon to match.
      Config.SettingChanged += (s, e) => { LanterneDeProue.ToutReconstruire(); Modeles.IconeMenu(Active.Value); };

      new Harmony(PluginGUID).PatchAll();

      Logger.LogInfo(Traductions.Format("journal_charge", null, PluginName, PluginVersion));
    }
  }

  /// <summary>
  /// Met l'icône du drakkar au menu dès que les prefabs du jeu sont chargés.
  /// </summary>
  [HarmonyPatch(typeof(ZNetScene), "Awake")]
  public static class ZNetScene_Awake_Patch
  {
    /// <summary>
    /// The prefabs exist only once ZNetScene has woken up, so the icon can't be set earlier.
    /// </summary>
    public static void Postfix() { Modeles.IconeMenu(Plugin.Active.Value); }
  }

  /// <summary>
  /// Confie chaque bateau qui s'éveille à <see cref="LanterneDeProue.Equiper"/>, qui ne garde que
  /// les drakkars d'Ashlands.
  /// </summary>
  [HarmonyPatch(typeof(Ship), "Awake")]
  public static class Ship_Awake_Patch
  {
    public static void Postfix(Ship __instance) { LanterneDeProue.Equiper(__instance); }
  }

  /// <summary>
  /// Les maillages, le matériau et la lueur de la lanterne, tirés des modèles du jeu ; et l'icône
  /// du drakkar au menu de construction.
  /// </summary>
  internal sealed class Modeles
  {
    internal const string PrefabDrakkar = "VikingShip_Ashlands";

    internal const float Enfoncement = 0.06f;

    // La teinte donnée aux vitres (turquoise).
    internal const float Teinte = 0.55f;

    internal const float AllongementJambe = 0.193f;

    internal Mesh Potence;     // le bras et sa jambe
    internal Mesh Balancier;   // la lanterne
    internal Material Materiau;
    internal GameObject Lueur;
    internal Vector3 Pivot;
    internal Vector3 CentreLanterne;   // la position de la lumière de la lanterne d'origine
    internal float BaseBras;           // l'extrémité du bras en x

    /// <summary>
    /// L'endroit où le bras est fixé sur le cou du dragon.
    /// </summary>
    internal static readonly Vector3 Fixation = new Vector3(0f, 6.55f, 15.75f);

    private static Modeles instance;
    private static bool echec;
    private static GameObject porteur;

    internal static Modeles Obtenir()
    {
      // A cached set whose glow or material was destroyed, for example on a scene change, is
      // dropped and rebuilt.
      if (instance != null && (instance.Lueur == null || instance.Materiau == null))
        instance = null; // les objets qu'elle contient ont été détruits : elle est périmée
      // After one failure no further attempt is made and null is returned for the rest of the
      // session.
      if (instance != null || echec) return instance;
      try { instance = Creer(); }
      catch (Exception e)
      {
        echec = true;
        Plugin.Journal.LogWarning(Traductions.Format("journal_modele", null, e.Message));
      }
      return instance;
    }

    private static Modeles Creer()
    {
      ZNetScene z = ZNetScene.instance;
      if (z == null) throw new InvalidOperationException("ZNetScene");

      GameObject lampe = z.GetPrefab("piece_dvergr_lantern");
      GameObject torche = z.GetPrefab("piece_groundtorch_mist");
      if (lampe == null || torche == null)
        throw new InvalidOperationException(lampe == null ? "piece_dvergr_lantern" : "piece_groundtorch_mist");

      Transform emplacement = lampe.transform.Find("New/default");
      MeshFilter filtre = emplacement != null ? emplacement.GetComponent<MeshFilter>() : null;
      MeshRenderer rendu = emplacement != null ? emplacement.GetComponent<MeshRenderer>() : null;
      if (filtre == null || filtre.sharedMesh == null || rendu == null || rendu.sharedMaterial == null)
        throw new InvalidOperationException("piece_dvergr_lantern/New/default");
      if (!filtre.sharedMesh.isReadable)
        throw new InvalidOperationException("piece_dvergr_lantern : maillage illisible");

      Transform allume = torche.transform.Find("_enabled");
      if (allume == null) throw new InvalidOperationException("piece_groundtorch_mist/_enabled");

      Modeles m = new Modeles();
      m.Decouper(filtre.sharedMesh);

      Transform source = lampe.transform.Find("New/Point Light");
      // If the source light is missing, this fixed local position stands in for the lantern
      // centre.
      m.CentreLanterne = source != null ? source.localPosition : new Vector3(-0.952f, -0.536f, 0f);
      m.Materiau = Vitres(rendu.sharedMaterial);
      // The holder is created once and kept across scene loads. Because it is inactive, the glow
      // copies under it never run.
      if (porteur == null)
      {
        porteur = new GameObject("DrakkarLantern_modeles");
        porteur.SetActive(false);   // les copies qu'il porte restent inactives
        UnityEngine.Object.DontDestroyOnLoad(porteur);
      }
      m.Lueur = Lueurs(allume.gameObject, porteur.transform);
      return m;
    }

    /// <summary>
    /// Sépare le maillage en composantes de sommets soudés et les répartit selon leur étendue :
    /// le bras et sa jambe d'un côté, les morceaux de la lanterne de l'autre.
    /// </summary>
    private void Decouper(Mesh mesh)
    {
      Vector3[] v = mesh.vertices;
      int[] t = mesh.triangles;

      // Union-find par composantes connexes (jointure par position quantifiée à 1 × 10⁻⁴ m).
      int[] parent = new int[v.Length];
      for (int i = 0; i < v.Length; i++) parent[i] = i;
      // Path-halving find: each step points a node at its grandparent, so later lookups on the
      // same chain are shorter.
      int ou(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
      void unir(int a, int b) { a = ou(a); b = ou(b); if (a != b) parent[a] = b; }

      Dictionary<Vector3Int, int> parPosition = new Dictionary<Vector3Int, int>();
      for (int i = 0; i < v.Length; i++)
      {
        // Vertices at the same position (to 0.1 mm) are joined even when the mesh splits them for
        // UV or normal seams, so a welded piece stays one component.
        Vector3Int cle = Vector3Int.RoundToInt(v[i] * 10000f);
        if (parPosition.TryGetValue(cle, out int j)) unir(i, j); else parPosition[cle] = i;
      }
      // Each triangle joins its three corners; a trailing partial triangle, if the index count is
      // not a multiple of three, is ignored.
      for (int i = 0; i + 2 < t.Length; i += 3) { unir(t[i], t[i + 1]); unir(t[i], t[i + 2]); }

      Dictionary<int, Bounds> parComposante = new Dictionary<int, Bounds>();
      // Bounds come only from indexed vertices, so stray vertices no triangle uses get no
      // component and no role.
      foreach (int i in t)
      {
        int c = ou(i);
        if (parComposante.TryGetValue(c, out Bounds b)) { b.Encapsulate(v[i]); parComposante[c] = b; }
        else parComposante[c] = new Bounds(v[i], Vector3.zero);
      }
      Dictionary<int, Role> role = new Dictionary<int, Role>();
      foreach (KeyValuePair<int, Bounds> kv in parComposante)
      {
        Bounds b = kv.Value;
        // The order of the tests matters: a tall piece near x = 0 is the wall plate even if wide;
        // then anything wider than 0.5 m is the arm, then a piece reaching past x = -0.1 is the
        // leg, and the rest belongs to the lantern.
        role[kv.Key] = b.min.x > -0.12f && b.size.y > 0.5f ? Role.Plaque
                     : b.size.x > 0.5f ? Role.Bras
                     : b.max.x > -0.1f ? Role.Jambe
                     : Role.Balancier;
      }

      List<Bounds> bras = parComposante.Where(kv => role[kv.Key] == Role.Bras).Select(kv => kv.Value).ToList();
      List<Bounds> morceaux = parComposante.Where(kv => role[kv.Key] == Role.Balancier).Select(kv => kv.Value).ToList();
      // Exactly one arm and at least three lantern pieces are required; any other split throws,
      // and Obtenir then stops retrying.
      if (bras.Count != 1 || morceaux.Count < 3)
        throw new InvalidOperationException(string.Format("forme inattendue : {0} bras, {1} morceaux de lanterne", bras.Count, morceaux.Count));

      // The lantern piece reaching highest gives the pivot's x; the pivot's y is the arm's centre
      // height and z is forced to 0.
      Bounds plusHaut = morceaux.OrderByDescending(b => b.max.y).First();
      BaseBras = bras[0].max.x;

      Pivot = new Vector3(plusHaut.center.x, bras[0].center.y, 0f);

      // The leg is stretched in the shared vertex array before extraction, so the gallows mesh
      // gets the moved vertices. Vertices with no role are skipped here.
      AllongerJambe(v, Enumerable.Range(0, v.Length).Where(i => role.TryGetValue(ou(i), out Role p) && p == Role.Jambe).ToList());

      // These role lookups assume every vertex in a kept triangle has a component, which holds
      // because roles were built from the triangle indices.
      Potence = Extraire(mesh, v, t, i => role[ou(i)] == Role.Bras || role[ou(i)] == Role.Jambe, "DrakkarLantern_potence");
      Balancier = Extraire(mesh, v, t, i => role[ou(i)] == Role.Balancier, "DrakkarLantern_balancier");
    }

    /// <summary>
    /// Allonge la jambe : les sommets de sa moitié basse sont poussés de
    /// <see cref="AllongementJambe"/> le long de son axe.
    /// </summary>
    private static void AllongerJambe(Vector3[] v, List<int> jambe)
    {
      // With fewer than two vertices there is no axis to measure.
      if (jambe.Count < 2) return;

      // Les deux sommets les plus éloignés donnent l'axe de la jambe, du haut vers le bas.
      Vector3 a = v[jambe[0]], b = v[jambe[1]];
      float plusLong = -1f;
      // Every pair is compared, so the cost is quadratic in the leg's vertex count.
      foreach (int i in jambe) foreach (int j in jambe)
      {
        float d = (v[i] - v[j]).sqrMagnitude;
        if (d > plusLong) { plusLong = d; a = v[i]; b = v[j]; }
      }
      Vector3 bout = a.y > b.y ? a : b, fond = a.y > b.y ? b : a;
      Vector3 dir = (fond - bout).normalized;
      // Distance along the axis from the top end to the leg's midpoint. Vertices beyond it, the
      // lower half, move by AllongementJambe, 0.193 m, towards the bottom.
      float milieu = Vector3.Dot((bout + fond) * 0.5f - bout, dir);

      foreach (int n in jambe)
        if (Vector3.Dot(v[n] - bout, dir) > milieu)
          v[n] += dir * AllongementJambe;
    }

    /// <summary>Les triangles dont le premier sommet satisfait à <paramref name="garder"/>, dans leur ordre.</summary>
    private static Mesh Extraire(Mesh source, Vector3[] v, int[] t, Func<int, bool> garder, string nom)
    {
      Vector3[] normales = source.normals;
      Vector4[] tangentes = source.tangents;
      List<Vector2> uv = new List<Vector2>();
      source.GetUVs(0, uv);

      Dictionary<int, int> remap = new Dictionary<int, int>();
      List<Vector3> sommets = new List<Vector3>(), nouvNormales = new List<Vector3>();
      List<Vector4> nouvTangentes = new List<Vector4>();
      List<Vector2> nouvUv = new List<Vector2>();
      List<int> indices = new List<int>();
      for (int i = 0; i + 2 < t.Length; i += 3)
      {
        // A triangle is kept or dropped by its first vertex alone. Vertices are re-indexed in
        // order of first use.
        if (!garder(t[i])) continue;
        for (int n = 0; n < 3; n++)
        {
          int old = t[i + n];
          if (!remap.TryGetValue(old, out int nouveau))
          {
            nouveau = sommets.Count;
            remap[old] = nouveau;
            sommets.Add(v[old]);
            // Each attribute is copied only when the source has one value per vertex; otherwise
            // the new mesh gets none of it.
            if (normales.Length == v.Length) nouvNormales.Add(normales[old]);
            if (tangentes.Length == v.Length) nouvTangentes.Add(tangentes[old]);
            if (uv.Count == v.Length) nouvUv.Add(uv[old]);
          }
          indices.Add(nouveau);
        }
      }
      Mesh m = new Mesh { name = nom };
      m.SetVertices(sommets);
      if (nouvNormales.Count == sommets.Count) m.SetNormals(nouvNormales);
      if (nouvTangentes.Count == sommets.Count) m.SetTangents(nouvTangentes);
      if (nouvUv.Count == sommets.Count) m.SetUVs(0, nouvUv);
      m.SetTriangles(indices, 0);
      m.RecalculateBounds();
      return m;
    }

    /// <summary>
    /// Une copie du matériau de la lanterne dvergr dont les vitres, repérées par la texture
    /// d'émission, sont ramenées à la teinte turquoise ; sans les textures, la pièce garde sa
    /// couleur d'origine.
    /// </summary>
    private static Material Vitres(Material source)
    {
      Material m = new Material(source);
      m.name = "DrakkarLantern_lanterne";
      // With no graphics device, as on a dedicated server, textures can't be read, so the untinted
      // copy is returned.
      if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return m;
      try
      {
        Texture couleur = source.GetTexture("_MainTex"), emission = source.GetTexture("_EmissionMap");
        if (couleur == null || emission == null) throw new InvalidOperationException("textures absentes");
        if (couleur.width != emission.width || couleur.height != emission.height)
          throw new InvalidOperationException(string.Format("textures de tailles différentes ({0}×{1}, {2}×{3})",
            couleur.width, couleur.height, emission.width, emission.height));

        Color32[] px = Lire(couleur), em = Lire(emission);
        // Glass is any pixel whose brightest emission channel exceeds 20 out of 255. The colour
        // and emission textures must share a size so the same mask indexes both.
        bool[] vitre = em.Select(c => Math.Max(c.r, Math.Max(c.g, c.b)) > 20).ToArray();
        if (!vitre.Any(x => x)) throw new InvalidOperationException("vitres introuvables");

        m.SetTexture("_MainTex", Ecrire(Bleuir(px, vitre), couleur, "DrakkarLantern_couleur"));
        m.SetTexture("_EmissionMap", Ecrire(Bleuir(em, vitre), emission, "DrakkarLantern_emission"));
      }
      catch (Exception e) { Plugin.Journal.LogWarning(Traductions.Format("journal_couleur", null, e.Message)); }
      return m;
    }

    /// <summary>Ramène les touches orangées des vitres à la couleur des pommeaux (par teinte).</summary>
    private static Color32[] Bleuir(Color32[] px, bool[] vitre)
    {
      Color32[] r = (Color32[])px.Clone();
      for (int i = 0; i < r.Length; i++)
      {
        if (!vitre[i]) continue;
        Color.RGBToHSV(r[i], out float h, out float s, out float v);
        // Only the hue changes, to 0.55; saturation and value stay, so shading is preserved.
        Color32 c = Color.HSVToRGB(Teinte, s, v);
        c.a = r[i].a;   // l'alpha d'origine est conservé
        r[i] = c;
      }
      return r;
    }

    /// <summary>La texture comme pixels lisibles, quel que soit son format ou sa compression (Blit GPU).</summary>
    private static Color32[] Lire(Texture t, Rect? zone = null)
    {
      Rect r = zone ?? new Rect(0, 0, t.width, t.height);
      int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
      // Reading through a temporary sRGB render target works even for compressed or unreadable
      // textures.
      RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
      RenderTexture ancienne = RenderTexture.active;
      Texture2D lecture = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
      try
      {
        // Scale and offset are fractions of the source size, so only the requested rectangle, such
        // as a sprite inside an atlas, is copied.
        Graphics.Blit(t, rt, new Vector2(r.width / t.width, r.height / t.height), new Vector2(r.x / t.width, r.y / t.height));
        RenderTexture.active = rt;
        lecture.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
        lecture.Apply(false);
        return lecture.GetPixels32();
      }
      finally
      {
        // The previously active render target is restored and temporaries are released even if
        // reading throws.
        RenderTexture.active = ancienne;
        RenderTexture.ReleaseTemporary(rt);
        UnityEngine.Object.Destroy(lecture);
      }
    }

    /// <summary>Une texture neuve, avec le filtrage et les mips de l'original.</summary>
    private static Texture2D Ecrire(Color32[] px, Texture modele, string nom)
    {
      Texture2D t = new Texture2D(modele.width, modele.height, TextureFormat.RGBA32, true, false);
      t.name = nom;
      t.filterMode = modele.filterMode;
      t.wrapMode = modele.wrapMode;
      t.anisoLevel = modele.anisoLevel;
      t.SetPixels32(px);
      // Mipmaps are rebuilt, and the texture is made unreadable to free its CPU copy.
      t.Apply(true, true);
      return t;
    }

    /// <summary>
    /// Une copie des effets allumés de la torche à lucioles, sans ce qui est inactif, ni sons, ni
    /// maillages ; sa protection contre la brume s'active sans délai et ses particules restent
    /// dans l'espace local.
    /// </summary>
    private static GameObject Lueurs(GameObject allume, Transform porteur)
    {
      GameObject copie = UnityEngine.Object.Instantiate(allume, porteur, false);
      copie.name = "Lueur";
      copie.transform.localPosition = Vector3.zero;
      copie.transform.localRotation = Quaternion.identity;
      copie.transform.localScale = Vector3.one;

      // The children are copied into a list first, because destroying them while iterating the
      // transform would disturb the enumeration.
      foreach (Transform t in copie.transform.Cast<Transform>().ToList())
      {
        GameObject enfant = t.gameObject;
        if (!enfant.activeSelf || enfant.GetComponentInChildren<AudioSource>(true) != null
            || enfant.GetComponentInChildren<ZSFX>(true) != null || enfant.GetComponent<MeshRenderer>() != null)
          UnityEngine.Object.DestroyImmediate(enfant);
      }
      // The mist is cleared immediately, with no delay before the force field switches on.
      foreach (Demister d in copie.GetComponentsInChildren<Demister>(true)) d.m_disableForcefieldDelay = 0f;
      foreach (ParticleSystem p in copie.GetComponentsInChildren<ParticleSystem>(true))
      {
        ParticleSystem.MainModule m = p.main;
        // Local simulation keeps the particles with the lantern as the ship moves, instead of
        // trailing behind it.
        m.simulationSpace = ParticleSystemSimulationSpace.Local;
      }
      return copie;
    }

    // --- Le drakkar d'Ashlands, au menu de construction, lanterne accrochée

    private static readonly Color Fer = new Color(0.13f, 0.13f, 0.15f);
    private static readonly Color Bronze = new Color(0.36f, 0.26f, 0.16f);
    private static readonly Color Verre = new Color(0.55f, 0.92f, 1f);
    private static readonly Color HaloCouleur = new Color(0.24f, 0.67f, 1f);

    private enum Role { Plaque, Bras, Jambe, Balancier }
    private const float HaloX = 6f, HaloY = 51f, HaloRayon = 6.5f, HaloOpacite = 0.62f;

    private static Sprite iconeOrigine, iconeLanterne;

    /// <summary>
    /// L'image du menu est mise sur le Piece de l'original ; le prefab peut être inaccessible
    /// avant un premier chargement de zone (l'appel sera renouvelé alors).
    /// </summary>
    internal static void IconeMenu(bool avecLanterne)
    {
      try
      {
        Piece piece = ZNetScene.instance != null
          ? ZNetScene.instance.GetPrefab(PrefabDrakkar)?.GetComponent<Piece>() : null;
        if (piece == null || piece.m_icon == null) return;
        // An icon that is neither one we saved nor one we made means the prefab was reloaded, so
        // it becomes the new original and the painted copy is rebuilt.
        if (piece.m_icon != iconeOrigine && piece.m_icon != iconeLanterne)
        {
          iconeOrigine = piece.m_icon;
          iconeLanterne = null;
        }
        if (avecLanterne && iconeLanterne == null && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
          iconeLanterne = IconeAvecLanterne(iconeOrigine);
        // If painting failed or the setting is off, the original icon is put back.
        piece.m_icon = avecLanterne && iconeLanterne != null ? iconeLanterne : iconeOrigine;
      }
      catch (Exception e) { Plugin.Journal.LogWarning(Traductions.Format("journal_icone", null, e.Message)); }
    }

    /// <summary>L'icône du drakkar, sur laquelle on a accroché la lanterne : le halo diffus et
    /// les pixels sont peints par-dessus.</summary>
    private static Sprite IconeAvecLanterne(Sprite s)
    {
      Rect r = s.textureRect;
      int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
      Color32[] px = Lire(s.texture, r);
      // Pixel rows are read bottom-up, while the lantern coordinates count from the top, hence the
      // flipped row.
      Color32 Lu(int x, int y) => px[(h - 1 - y) * w + x];
      void Ecrit(int x, int y, Color32 c) => px[(h - 1 - y) * w + x] = c;

      // Le halo diffus, mêlé aux pixels d'origine de la zone
      float k = w / 64f;
      int cx = Mathf.RoundToInt(HaloX * k), cy = Mathf.RoundToInt(HaloY * k);
      int rayon = Mathf.CeilToInt(HaloRayon * k);
      for (int y = Math.Max(0, cy - rayon); y <= Math.Min(h - 1, cy + rayon); y++)
        for (int x = Math.Max(0, cx - rayon); x <= Math.Min(w - 1, cx + rayon); x++)
        {
          float d = Mathf.Sqrt((x - HaloX * k) * (x - HaloX * k) + (y - HaloY * k) * (y - HaloY * k)) / k;
          // Opacity falls off quadratically from 0.62 at the centre to 0 at 6.5 icon units.
          float alpha = HaloOpacite * Mathf.Pow(Mathf.Clamp01(1f - d / HaloRayon), 2);
          if (alpha <= 0) continue;
          Color fond = Lu(x, y);
          float outA = alpha + fond.a * (1f - alpha);
          // This is the "over" blend of the halo onto the existing pixel. The divide is guarded so
          // fully transparent pixels don't divide by zero.
          Color mel = (HaloCouleur * alpha + fond * fond.a * (1f - alpha)) / Mathf.Max(outA, 1e-5f);
          mel.a = outA;
          Ecrit(x, y, mel);
        }

      // La lanterne, pixel par pixel, à l'échelle de l'icône.
      void Pixel(int x, int y, Color c)
      {
        // Each lantern pixel covers a block of about k by k pixels, at least one, clipped at the
        // right and bottom edges.
        for (int j = 0; j < Mathf.Max(1, Mathf.RoundToInt(k)); j++)
          for (int i = 0; i < Mathf.Max(1, Mathf.RoundToInt(k)); i++)
            if (Mathf.RoundToInt(x * k) + i < w && Mathf.RoundToInt(y * k) + j < h)
              Ecrit(Mathf.RoundToInt(x * k) + i, Mathf.RoundToInt(y * k) + j, new Color(c.r, c.g, c.b, 1f));
      }
      foreach ((int lx, int ly, Color lc) in PixelsLanterne()) Pixel(lx, ly, lc);

      Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
      t.name = "DrakkarLantern_icone";
      t.filterMode = s.texture.filterMode;
      t.wrapMode = TextureWrapMode.Clamp;
      t.SetPixels32(px);
      t.Apply(false, true);
      Sprite icone = Sprite.Create(t, new Rect(0, 0, w, h),
        new Vector2(s.pivot.x / s.rect.width, s.pivot.y / s.rect.height), s.pixelsPerUnit);
      icone.name = s.name;
      return icone;
    }

    private static IEnumerable<(int x, int y, Color c)> PixelsLanterne()
    {
      // The design, on a 64-pixel grid, is an iron arm at row 47 with a one-pixel hook below it,
      // and a 3 by 5 bronze lantern that has a glass centre column.
      for (int x = 6; x < 12; x++) yield return (x, 47, Fer);
      yield return (6, 48, Fer);
      for (int y = 49; y <= 53; y++) for (int x = 5; x <= 7; x++)
      {
        yield return (x, y, (x == 6 && y >= 50 && y <= 52) ? Verre : Bronze);
      }
    }
  }
}
