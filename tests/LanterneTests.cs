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
}
