// The host's part: what BepInEx and the game do around the plug-in, run on the stand-ins in stubs/.
using System;
using System.Linq;
using UnityEngine;

// BepInEx adds the plug-in to a GameObject; the game's scene then wakes its managers and net scene.
GameObject chargeur = new GameObject("BepInEx_Manager");
DrakkarLantern.Plugin plugin = chargeur.AddComponent<DrakkarLantern.Plugin>();
GameObject jeu = new GameObject("_GameMain");
jeu.AddComponent<EnvMan>();
jeu.AddComponent<MaterialMan>();
jeu.AddComponent<ZNetScene>();
GameObject prefab = ZNetScene.instance.GetPrefab("VikingShip_Ashlands");
Console.WriteLine("Menu icon painted: " + (prefab.GetComponent<Piece>().m_icon.texture.name == "DrakkarLantern_icone"));

// A ship spawned in the world, and one placed as a ghost, as the building tool does.
GameObject drakkar = UnityEngine.Object.Instantiate(prefab);
ZNetView.m_forceDisableInit = true;
GameObject fantome = UnityEngine.Object.Instantiate(prefab);
ZNetView.m_forceDisableInit = false;
Moteur.Image(0.02f);
foreach (GameObject navire in new[] { drakkar, fantome })
  Console.WriteLine(navire.name + (navire == fantome ? " (ghost)" : "") + ": "
    + string.Join(", ", navire.transform.Find("DrakkarLantern")?.GetComponentsInChildren<Transform>(true).Skip(1).Select(t => t.gameObject.name)
      ?? new[] { "no lantern" }));

// A setting changed as a host does: binding the same key returns the entry, whose value is set.
plugin.Config.Bind("Lantern", "Scale", 1.5f).Value = 2f;
Console.WriteLine("Scale 2: the lantern is rebuilt, its arm " + drakkar.transform.Find("DrakkarLantern/Potence").localScale.x + " times the dvergr size");

// The drakkar sails forward and rolls; the lantern lags and swings.
for (int i = 1; i <= 300; i++)
{
  drakkar.transform.position += drakkar.transform.forward * (0.2f * Math.Min(i, 50) / 50f);
  drakkar.transform.rotation = Quaternion.Euler(0f, 0f, 25f * (float)Math.Sin(i * 0.03));
  Moteur.Image(0.02f);
  if (i % 50 == 0)
  {
    Transform pivot = drakkar.transform.Find("DrakkarLantern/Pivot");
    double penche = Math.Acos(Math.Clamp(Vector3.Dot(pivot.up, drakkar.transform.up), -1f, 1f)) * 180 / Math.PI;
    Console.WriteLine("Frame " + i + ": the lantern leans " + penche.ToString("F1") + " degrees from the ship's down");
  }
}
