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
// What the plug-in logs goes to the console, as BepInEx writes it.
GameObject drakkar = UnityEngine.Object.Instantiate(prefab);
for (int i = 0; i < 3; i++) Moteur.Image(0.02f);
