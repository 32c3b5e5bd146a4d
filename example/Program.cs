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
