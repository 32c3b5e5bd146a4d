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
  public LanterneTests() { Hote.Charger(); }

  static Transform Lanterne(GameObject navire) => navire.transform.Find("DrakkarLantern");

  [Fact]
  public void Le_chargement_lie_les_sept_reglages_et_annonce_le_plugin()
  {
    ConfigFile c = Hote.Plugin.Config;
    Assert.Same(Plugin.Active, c.Bind("General", "Enabled", false));
    Assert.Same(Plugin.AntiBrume, c.Bind("General", "ClearsMist", false));
    Assert.Same(Plugin.RayonBrume, c.Bind("General", "MistRadius", 0f));
    Assert.Same(Plugin.Balance, c.Bind("Lantern", "Swing", false));
    Assert.Same(Plugin.Taille, c.Bind("Lantern", "Scale", 0f));
    Assert.Same(Plugin.DecalageAvant, c.Bind("Lantern", "OffsetForward", 1f));
    Assert.Same(Plugin.DecalageHaut, c.Bind("Lantern", "OffsetUp", 1f));
    Assert.True(Plugin.Active.Value && Plugin.AntiBrume.Value && Plugin.Balance.Value);
    Assert.Equal(new[] { 32.4f, 1.5f, 0f, 0f }, new[] { Plugin.RayonBrume, Plugin.Taille, Plugin.DecalageAvant, Plugin.DecalageHaut }.Select(e => e.Value));
    Assert.Equal(new[] { 5f, 60f, 0.5f, 3f, -2f, 3f, -3f, 3f },
      new[] { Plugin.RayonBrume, Plugin.Taille, Plugin.DecalageAvant, Plugin.DecalageHaut }
        .Select(e => (AcceptableValueRange<float>)e.Description.AcceptableValues).SelectMany(r => new[] { r.MinValue, r.MaxValue }));
    Assert.Contains("[Info   :DrakkarLantern] " + Traductions.Format("journal_charge", null, "DrakkarLantern", "1.0.3"), Hote.JournalChargement);

    CultureInfo avant = CultureInfo.CurrentUICulture;
    try
    {
      CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
      Assert.Equal("DrakkarLantern 1.0.3 est chargé.", Traductions.Format("journal_charge", null, "DrakkarLantern", "1.0.3"));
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
    Assert.Equal(new[] { "Demister", "wisps" }, lueur.Cast<Transform>().Select(t => t.gameObject.name));
    Assert.Equal(0f, lueur.GetComponentInChildren<Demister>().m_disableForcefieldDelay);
    Assert.Equal(ParticleSystemSimulationSpace.Local, lueur.GetComponentInChildren<ParticleSystem>().main.simulationSpace);
    Assert.Equal(32.4f, lueur.GetComponentInChildren<ParticleSystemForceField>().endRange);

    Renderer[] rendus = lanterne.GetComponentsInChildren<Renderer>(true);
    Assert.Equal(2, rendus.Length);
    Assert.All(navire.GetComponent<LODGroup>().GetLODs(), lod => Assert.Subset(lod.renderers.ToHashSet(), rendus.ToHashSet()));
    Assert.Subset(MaterialMan.instance.m_renderers[navire].ToHashSet(), rendus.ToHashSet());
  }

  [Fact]
  public void Seuls_les_drakkars_d_Ashlands_affiches_recoivent_une_seule_lanterne_a_la_jambe_allongee()
  {
    Assert.Null(Lanterne(Hote.Navire("Karve")));
    SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
    try { Assert.Null(Lanterne(Hote.Navire())); }
    finally { SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan; }

    GameObject navire = Hote.Navire();
    LanterneDeProue.Equiper(navire.GetComponent<Ship>());
    Hote.Images(1);
    Assert.Single(navire.GetComponentsInChildren<LanterneDeProue>());
    Assert.Single(navire.transform.Cast<Transform>(), t => t.gameObject.name == "DrakkarLantern");

    // The lower half of the leg moves 0.193 m along the leg; the arm and the upper half stay.
    Vector3[] origine = ZNetScene.instance.GetPrefab("piece_dvergr_lantern").transform.Find("New/default").GetComponent<MeshFilter>().sharedMesh.vertices;
    Vector3[] deplaces = Lanterne(navire).Find("Potence").GetComponent<MeshFilter>().sharedMesh.vertices
      .Where(v => !origine.Contains(v)).ToArray();
    Assert.Equal(4, deplaces.Length);
    Assert.All(deplaces, v => Assert.Contains(origine, o => Math.Abs((v - o).magnitude - Modeles.AllongementJambe) < 1e-4f && v.y < o.y));
  }

  [Fact]
  public void Un_fantome_de_placement_porte_la_lanterne_sans_ombre_ni_lueur()
  {
    GameObject fantome = Hote.Navire(fantome: true);
    Transform lanterne = Lanterne(fantome);
    Assert.All(lanterne.GetComponentsInChildren<Transform>(true), t => Assert.Equal(LayerMask.NameToLayer("ghost"), t.gameObject.layer));
    Assert.All(lanterne.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(ShadowCastingMode.Off, r.shadowCastingMode));
    Assert.Null(lanterne.Find("Pivot/Lueur"));

    // Without a ZDO, and outside placement, a ship gets none.
    UnityEngine.Object.DestroyImmediate(fantome.GetComponent<LanterneDeProue>());
    LanterneDeProue.Equiper(fantome.GetComponent<Ship>());
    Assert.Null(fantome.GetComponent<LanterneDeProue>());
  }
}
