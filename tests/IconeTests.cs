/*
 * Checks that the ship piece's menu icon becomes a painted copy of its atlas sprite, and that the
 * lantern glass on a ship gets a turquoise tint. The icon fact reads the copy's pixels and turns
 * the lantern off to find the original sprite and atlas untouched. It then checks the fallbacks
 * with no graphics device and with a sprite that has no texture. The tint facts compare colours
 * pixel by pixel, and give the prefab emission maps that cannot be used, expecting a warning.
 */
using System.Linq;
using DrakkarLantern;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class IconeTests
{
  public IconeTests() { Hote.Charger(); }

  static Piece Drakkar() => ZNetScene.instance.GetPrefab(Modeles.PrefabDrakkar).GetComponent<Piece>();
  static void ReveillerScene() => new GameObject("_NetScene").AddComponent<ZNetScene>();

  [Fact]
  public void L_icone_du_menu_porte_la_lanterne_peinte_sur_une_copie()
  {
    ReveillerScene();
    Sprite icone = Drakkar().m_icon;
    Assert.Equal("DrakkarLantern_icone", icone.texture.name);
    Color32[] px = icone.texture.GetPixels32();
    // Textures hold their rows from the bottom, so Lu flips y to read from the top: Lu(9, 47)
    // reads px[(63 - 47) * 64 + 9], index 1033.
    Color32 Lu(int x, int y) => px[(63 - y) * 64 + x];
    Assert.Equal((Color32)new Color(0.13f, 0.13f, 0.15f), Lu(9, 47));
    Assert.Equal((Color32)new Color(0.36f, 0.26f, 0.16f), Lu(5, 49));
    Assert.Equal((Color32)new Color(0.55f, 0.92f, 1f), Lu(6, 51));
    Color32 gris = new Color32(128, 128, 128, 255), halo = Lu(2, 51);
    Assert.Equal(gris, Lu(40, 20));
    Assert.True(halo.b > gris.b && halo.r < gris.r && halo.a == 255, "the halo is blended in");

    // The original sprite and its atlas are untouched, and come back when the lantern is off.
    Hote.Avec(Plugin.Active, false, () =>
    {
      Sprite origine = Drakkar().m_icon;
      Assert.Equal(new Rect(64, 0, 64, 64), origine.textureRect);
      Color32[] atlas = origine.texture.GetPixels32();
      // Exactly 4096 grey and 4096 black pixels show that nothing was painted into the shared
      // atlas itself.
      Assert.Equal(64 * 64, atlas.Count(c => c.Equals(gris)));
      Assert.Equal(64 * 64, atlas.Count(c => c.Equals(new Color32(0, 0, 0, 255))));
    });
    Assert.Same(icone, Drakkar().m_icon);

    // With no graphics device, a rebuilt scene keeps the atlas sprite. The finally block restores
    // Vulkan and rebuilds the scene even when the assertion fails, so the later steps see the
    // painted icon again.
    SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
    try
    {
      ReveillerScene();
      Assert.Equal("ship_icons", Drakkar().m_icon.texture.name);
    }
    finally { SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan; ReveillerScene(); }

    Drakkar().m_icon = Sprite.Create(null, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
    Assert.StartsWith("[Warning:DrakkarLantern]", Hote.Journal(() => Modeles.IconeMenu(true)));
    ReveillerScene();
  }

  static Material Prefab() => Hote.Lampe().GetComponent<MeshRenderer>().sharedMaterial;
  static Color32[] Pixels(Material m, string nom) => ((Texture2D)m.GetTexture(nom)).GetPixels32();

  [Fact]
  public void Les_vitres_de_la_lanterne_prennent_la_teinte_turquoise()
  {
    Material materiau = Hote.Navire().transform.Find("DrakkarLantern/Pivot/Balancier").GetComponent<MeshRenderer>().sharedMaterial;
    Assert.NotSame(Prefab(), materiau);
    Color32[] origine = Pixels(Prefab(), "_MainTex"), emission = Pixels(Prefab(), "_EmissionMap"), teinte = Pixels(materiau, "_MainTex");
    for (int i = 0; i < origine.Length; i++)
    {
      // Pixels whose emission is 20 or less in every channel must be unchanged; in the others only
      // the hue may move.
      if (new[] { emission[i].r, emission[i].g, emission[i].b }.Max() <= 20) { Assert.Equal(origine[i], teinte[i]); continue; }
      Color.RGBToHSV(origine[i], out float h0, out float s0, out float v0);
      Color.RGBToHSV(teinte[i], out float h, out float s, out float v);
      Assert.InRange(h0, 0.05f, 0.15f);
      Assert.InRange(h, 0.545f, 0.555f);
      Assert.InRange(s - s0, -0.01f, 0.01f);
      Assert.InRange(v - v0, -0.01f, 0.01f);
      Assert.Equal(origine[i].a, teinte[i].a);
    }
  }

  [Theory]
  [InlineData(8, 12)]
  [InlineData(16, 0)]
  public void Des_vitres_impossibles_a_teindre_gardent_leurs_couleurs_avec_un_avertissement(int taille, byte lumiere)
  {
    Material prefab = Prefab();
    Texture emission = prefab.GetTexture("_EmissionMap");
    Texture2D autre = new Texture2D(taille, taille);
    // Both cases fill the emission map with one grey of 20 or less, which the tint fact treats as
    // unlit, at sizes 8 and 16.
    autre.SetPixels32(Enumerable.Repeat(new Color32(lumiere, lumiere, lumiere, 255), taille * taille).ToArray());
    prefab.SetTexture("_EmissionMap", autre);
    try
    {
      // The material is destroyed first, so the next Obtenir builds one from the replaced map. The
      // finally block destroys it again after the map is restored, so later tests get one built
      // from the real emission.
      Object.Destroy(Modeles.Obtenir().Materiau);
      Modeles modeles = null;
      Assert.StartsWith("[Warning:DrakkarLantern]", Hote.Journal(() => modeles = Modeles.Obtenir()));
      Assert.Same(prefab.GetTexture("_MainTex"), modeles.Materiau.GetTexture("_MainTex"));
    }
    finally
    {
      prefab.SetTexture("_EmissionMap", emission);
      Object.Destroy(Modeles.Obtenir().Materiau);
    }
  }
}
