/*
 * Tests load the lantern plugin before each test and check what it builds on spawned ships: the
 * bound settings, the lantern's child hierarchy, its glow and mist clearing, its swing, and its
 * model cache. Ships come from Hote.Navire, frames advance through Hote.Images, and Hote.Avec runs
 * a check while one setting holds a given value. Several tests change shared static state such as
 * UI culture, graphics device type, wind, prefab tables and the Modeles cache, and restore it in
 * finally blocks so that later tests start clean.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using DrakkarLantern;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class LanterneTests
{
  /// <summary>
  /// xUnit creates a new instance for every test, so the plugin is loaded again before each one.
  /// </summary>
  public LanterneTests() { Hote.Charger(); }

  /// <summary>
  /// Find returns null when the ship has no child with this name, and the tests use that null to
  /// check that no lantern was built.
  /// </summary>
  static Transform Lanterne(GameObject navire) => navire.transform.Find("DrakkarLantern");

  [Fact]
  public void Le_chargement_lie_les_sept_reglages_et_annonce_le_plugin()
  {
    ConfigFile c = Hote.Plugin.Config;
    // Bind with an existing section and key returns the entry already bound, so Assert.Same shows
    // the plugin bound exactly these keys, and the defaults passed here are ignored.
    Assert.Same(Plugin.Active, c.Bind("General", "Enabled", false));
    Assert.Same(Plugin.AntiBrume, c.Bind("General", "ClearsMist", false));
    Assert.Same(Plugin.RayonBrume, c.Bind("General", "MistRadius", 0f));
    Assert.Same(Plugin.Balance, c.Bind("Lantern", "Swing", false));
    Assert.Same(Plugin.Taille, c.Bind("Lantern", "Scale", 0f));
    Assert.Same(Plugin.DecalageAvant, c.Bind("Lantern", "OffsetForward", 1f));
    Assert.Same(Plugin.DecalageHaut, c.Bind("Lantern", "OffsetUp", 1f));
    Assert.True(Plugin.Active.Value && Plugin.AntiBrume.Value && Plugin.Balance.Value);
    Assert.Equal(new[] { 32.4f, 1.5f, 0f, 0f }, new[] { Plugin.RayonBrume, Plugin.Taille, Plugin.DecalageAvant, Plugin.DecalageHaut }.Select(e => e.Value));
    // The ranges are read as min/max pairs per entry: MistRadius 5 to 60, Scale 0.5 to 3,
    // OffsetForward -2 to 3, OffsetUp -3 to 3.
    Assert.Equal(new[] { 5f, 60f, 0.5f, 3f, -2f, 3f, -3f, 3f },
      new[] { Plugin.RayonBrume, Plugin.Taille, Plugin.DecalageAvant, Plugin.DecalageHaut }
        .Select(e => (AcceptableValueRange<float>)e.Description.AcceptableValues).SelectMany(r => new[] { r.MinValue, r.MaxValue }));
    Assert.Contains("[Info   :DrakkarLantern] " + Traductions.Format("journal_charge", null, "DrakkarLantern", "1.0.3"), Hote.JournalChargement);

    // The UI culture is process-wide here, so it is restored afterwards to keep other tests on
    // their original culture.
    CultureInfo avant = CultureInfo.CurrentUICulture;
    try
    {
      CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
      Assert.Equal("DrakkarLantern 1.0.3 est chargé.", Traductions.Format("journal_charge", null, "DrakkarLantern", "1.0.3"));
      // The expected German result is the English text.
      CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
      Assert.Equal("DrakkarLantern 1.0.3 is loaded.", Traductions.Format("journal_charge", null, "DrakkarLantern", "1.0.3"));
    }
    finally { CultureInfo.CurrentUICulture = avant; }
  }

  [Fact]
  public void Un_drakkar_engendre_porte_la_lanterne_et_sa_lueur()
  {
    GameObject navire = Hote.Navire();
    Transform lanterne = Lanterne(navire);
    Assert.Equal(Modeles.Fixation, lanterne.localPosition);
    Assert.NotNull(lanterne.Find("Potence"));
    Assert.NotNull(lanterne.Find("Pivot/Balancier"));
    Transform lueur = lanterne.Find("Pivot/Lueur");
    // The glow's direct children must be exactly Demister then wisps, in that order.
    Assert.Equal(new[] { "Demister", "wisps" }, lueur.Cast<Transform>().Select(t => t.gameObject.name));
    Assert.Equal(0f, lueur.GetComponentInChildren<Demister>().m_disableForcefieldDelay);
    // Local simulation space makes the particles travel with the moving ship.
    Assert.Equal(ParticleSystemSimulationSpace.Local, lueur.GetComponentInChildren<ParticleSystem>().main.simulationSpace);
    // The force field's reach matches the default MistRadius of 32.4.
    Assert.Equal(32.4f, lueur.GetComponentInChildren<ParticleSystemForceField>().endRange);

    Renderer[] rendus = lanterne.GetComponentsInChildren<Renderer>(true);
    Assert.Equal(2, rendus.Length);
    // Both lantern renderers must appear in every LOD of the ship and in the material manager's
    // list, so they follow the hull's LOD switching and material handling.
    Assert.All(navire.GetComponent<LODGroup>().GetLODs(), lod => Assert.Subset(lod.renderers.ToHashSet(), rendus.ToHashSet()));
    Assert.Subset(MaterialMan.instance.m_renderers[navire].ToHashSet(), rendus.ToHashSet());
  }

  [Fact]
  public void Seuls_les_drakkars_d_Ashlands_affiches_recoivent_une_seule_lanterne_a_la_jambe_allongee()
  {
    // A "Karve" ship and a null graphics device both leave the ship without a lantern; Vulkan is
    // set back afterwards.
    Assert.Null(Lanterne(Hote.Navire("Karve")));
    SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
    try { Assert.Null(Lanterne(Hote.Navire())); }
    finally { SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan; }

    GameObject navire = Hote.Navire();
    // Equipping a ship that already carries a lantern must not add a second one.
    LanterneDeProue.Equiper(navire.GetComponent<Ship>());
    Hote.Images(1);
    Assert.Single(navire.GetComponentsInChildren<LanterneDeProue>());
    Assert.Single(navire.transform.Cast<Transform>(), t => t.gameObject.name == "DrakkarLantern");

    // The lower half of the leg moves 0.193 m along the leg; the arm and the upper half stay.
    Vector3[] origine = Hote.Lampe().GetComponent<MeshFilter>().sharedMesh.vertices;
    // Vertices absent from the source lamp mesh are the ones the leg lengthening moved.
    Vector3[] deplaces = Lanterne(navire).Find("Potence").GetComponent<MeshFilter>().sharedMesh.vertices
      .Where(v => !origine.Contains(v)).ToArray();
    Assert.Equal(4, deplaces.Length);
    // Each moved vertex sits AllongementJambe from some source vertex and below it.
    Assert.All(deplaces, v => Assert.Contains(origine, o => Math.Abs((v - o).magnitude - Modeles.AllongementJambe) < 1e-4f && v.y < o.y));
  }

  [Fact]
  public void Un_fantome_de_placement_porte_la_lanterne_sans_ombre_ni_lueur()
  {
    GameObject fantome = Hote.Navire(fantome: true);
    Transform lanterne = Lanterne(fantome);
    // Every part of a placement ghost's lantern is on the ghost layer.
    Assert.All(lanterne.GetComponentsInChildren<Transform>(true), t => Assert.Equal(LayerMask.NameToLayer("ghost"), t.gameObject.layer));
    Assert.All(lanterne.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(ShadowCastingMode.Off, r.shadowCastingMode));
    Assert.Null(lanterne.Find("Pivot/Lueur"));

    // Without a ZDO, and outside placement, a ship gets none.
    UnityEngine.Object.DestroyImmediate(fantome.GetComponent<LanterneDeProue>());
    LanterneDeProue.Equiper(fantome.GetComponent<Ship>());
    Assert.Null(fantome.GetComponent<LanterneDeProue>());
  }

  [Fact]
  public void Un_reglage_change_reconstruit_la_lanterne()
  {
    GameObject navire = Hote.Navire();
    Renderer coque = navire.transform.Find("hull").GetComponent<Renderer>();
    Hote.Avec(Plugin.Active, false, () =>
    {
      Assert.Null(Lanterne(navire));
      Assert.All(navire.GetComponent<LODGroup>().GetLODs(), lod => Assert.Equal(new[] { coque }, lod.renderers));
    });
    // After the block LOD 0 holds three renderers again, the hull plus two lantern renderers, so
    // re-enabling rebuilds the lantern.
    Assert.Equal(3, navire.GetComponent<LODGroup>().GetLODs()[0].renderers.Length);
    Hote.Avec(Plugin.AntiBrume, false, () =>
    {
      Assert.NotNull(Lanterne(navire).Find("Pivot/Lueur/wisps"));
      // With ClearsMist off the wisps stay but no Demister is built.
      Assert.Empty(Lanterne(navire).GetComponentsInChildren<Demister>(true));
    });
    Hote.Avec(Plugin.RayonBrume, 50f, () => Assert.Equal(50f, Lanterne(navire).GetComponentInChildren<ParticleSystemForceField>().endRange));
    Hote.Avec(Plugin.Taille, 2f, () => Assert.Equal(Vector3.one * 2f, Lanterne(navire).Find("Pivot/Balancier").localScale));
    // From defaults of 0, OffsetUp -1 and OffsetForward 1 move the lantern by (0, -1, 1) in the
    // ship's local space.
    Hote.Avec(Plugin.DecalageAvant, 1f, () => Hote.Avec(Plugin.DecalageHaut, -1f,
      () => Assert.Equal(Modeles.Fixation + new Vector3(0f, -1f, 1f), Lanterne(navire).localPosition)));
  }

  // How far the lantern leans from the ship's down, and in which direction.
  static float Penche(GameObject navire) => Hote.Angle(Lanterne(navire).Find("Pivot").up, navire.transform.up);
  /// <summary>
  /// Signed lean in the ship's forward/down plane: 0 when hanging straight down, negative when the
  /// bottom trails toward the stern.
  /// </summary>
  static float PencheAvant(GameObject navire)
  {
    Vector3 bas = -Lanterne(navire).Find("Pivot").up;
    return (float)(Math.Atan2(Vector3.Dot(bas, navire.transform.forward), Vector3.Dot(bas, -navire.transform.up)) * 180 / Math.PI);
  }

  [Fact]
  public void La_lanterne_pend_droit_et_se_balance_dans_ses_bornes()
  {
    GameObject navire = Hote.Navire();
    Hote.Images(50);
    Assert.True(Penche(navire) < 0.1f);

    navire.transform.rotation = Quaternion.Euler(0f, 0f, 30f);
    Hote.Images(1500);
    // At a 30-degree roll the lantern settles to within 1 degree of world vertical.
    Assert.True(Hote.Angle(-Lanterne(navire).Find("Pivot").up, -Vector3.up) < 1f, "settles plumb");
    // A sudden 6 m move is checked one frame later: the lantern must again hang along the ship's
    // down.
    navire.transform.position += new Vector3(0f, 0f, 6f);
    Hote.Images(1);
    Assert.True(Penche(navire) < 0.1f, "restarts straight after a jump");

    navire.transform.rotation = Quaternion.Euler(0f, 0f, 80f);
    Hote.Images(1500);
    // At an 80-degree roll it settles about 50 degrees from the ship's down, not at full plumb.
    Assert.InRange(Penche(navire), 49.5f, 50.5f);

    Hote.Avec(Plugin.Balance, false, () =>
    {
      Hote.Images(1);
      // With Swing off, the pivot holds no rotation at all.
      Assert.Equal(Quaternion.identity, Lanterne(navire).Find("Pivot").localRotation);
    });
  }

  [Fact]
  public void La_lanterne_traine_quand_le_navire_pousse_et_sous_le_vent()
  {
    GameObject navire = Hote.Navire();
    float vitesse = 0f, plusEnArriere = 0f;
    for (int i = 0; i < 100; i++)
    {
      // Accelerating at 30 m/s² in 0.02 s steps brings the ship to 60 m/s after 100 frames.
      vitesse += 30f * 0.02f;
      navire.transform.position += navire.transform.forward * vitesse * 0.02f;
      Hote.Images(1);
      plusEnArriere = Math.Min(plusEnArriere, PencheAvant(navire));
    }
    // The largest backward lean during the acceleration must be between 20 and 22.01 degrees.
    Assert.InRange(plusEnArriere, -22.01f, -20f);

    GameObject autre = Hote.Navire();
    // A sideways wind of 5 on a fresh ship must settle the lean between 15 and 19 degrees.
    EnvMan.instance.m_windForce = new Vector3(5f, 0f, 0f);
    try
    {
      Hote.Images(1500);
      Assert.InRange(Penche(autre), 15f, 19f);
    }
    finally { EnvMan.instance.m_windForce = Vector3.zero; }
  }

  [Theory]
  [InlineData("prefab")]
  [InlineData("maillage")]
  public void Des_modeles_inutilisables_donnent_un_avertissement_et_aucune_lanterne(string defaut)
  {
    // The torch prefab and lamp mesh are kept so the finally block can restore them.
    GameObject torche = ZNetScene.instance.GetPrefab("piece_groundtorch_mist");
    MeshFilter filtre = Hote.Lampe().GetComponent<MeshFilter>();
    Mesh maillage = filtre.sharedMesh;
    // Destroying the cached glow makes the next Obtenir rebuild the models from the broken source.
    UnityEngine.Object.Destroy(Modeles.Obtenir().Lueur);
    if (defaut == "prefab") ZNetScene.instance.m_prefabs.Remove("piece_groundtorch_mist");
    else filtre.sharedMesh = new Mesh { vertices = maillage.vertices.Take(8).ToArray(), triangles = maillage.triangles.Take(36).ToArray() };
    try
    {
      GameObject[] navires = null;
      // Two ships are spawned, but the log must hold a single warning line, and neither ship gets
      // a lantern.
      string journal = Hote.Journal(() => navires = new[] { Hote.Navire(), Hote.Navire() });
      Assert.Single(journal.Split('\n'), l => l.StartsWith("[Warning:DrakkarLantern]"));
      Assert.All(navires, n => Assert.Null(Lanterne(n)));
    }
    finally
    {
      ZNetScene.instance.m_prefabs["piece_groundtorch_mist"] = torche;
      filtre.sharedMesh = maillage;
      // The private static echec field is reset through reflection so that later tests build
      // models again.
      typeof(Modeles).GetField("echec", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
    }
  }

  [Fact]
  public void Un_modele_en_cache_detruit_est_refait()
  {
    Modeles premier = Modeles.Obtenir();
    // A second call returns the same cached instance.
    Assert.Same(premier, Modeles.Obtenir());
    // Destroying the cached material or glow makes the next call build a new instance.
    UnityEngine.Object.Destroy(premier.Materiau);
    Modeles second = Modeles.Obtenir();
    Assert.NotSame(premier, second);
    UnityEngine.Object.Destroy(second.Lueur);
    Assert.NotSame(second, Modeles.Obtenir());
    // After these rebuilds, a newly spawned ship still gets a lantern.
    Assert.NotNull(Lanterne(Hote.Navire()));
  }
}
