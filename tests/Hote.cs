// The host's part for the tests: BepInEx loading the plug-in once per run, the game's scene, ships
// spawned and frames run, on the stand-ins in stubs/. The plug-in's state is static, so the tests
// don't run in parallel, and each one puts back what it changes.
using System;
using System.IO;
using BepInEx.Configuration;
using DrakkarLantern;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Hote
{
  internal static Plugin Plugin;
  internal static string JournalChargement;

  static Hote()
  {
    JournalChargement = Journal(() => Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>());
    GameObject jeu = new GameObject("_GameMain");
    jeu.AddComponent<EnvMan>();
    jeu.AddComponent<MaterialMan>();
    jeu.AddComponent<ZNetScene>();
  }

  internal static void Charger() { }

  /// <summary>What the console received while the action ran.</summary>
  internal static string Journal(Action action)
  {
    TextWriter avant = Console.Out;
    StringWriter ecrit = new StringWriter();
    Console.SetOut(ecrit);
    try { action(); } finally { Console.SetOut(avant); }
    return ecrit.ToString();
  }

  internal static GameObject Navire(string prefab = Modeles.PrefabDrakkar, bool fantome = false)
  {
    ZNetView.m_forceDisableInit = fantome;
    try { return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab)); }
    finally { ZNetView.m_forceDisableInit = false; Moteur.Image(0.02f); }
  }

  /// <summary>The dvergr lantern's model in the game's prefab, which the plug-in cuts up.</summary>
  internal static GameObject Lampe() => ZNetScene.instance.GetPrefab("piece_dvergr_lantern").transform.Find("New/default").gameObject;

  internal static void Images(int nombre) { for (int i = 0; i < nombre; i++) Moteur.Image(0.02f); }

  /// <summary>Runs the action with the setting changed as a host changes it, then puts it back.</summary>
  internal static void Avec<T>(ConfigEntry<T> reglage, T valeur, Action action)
  {
    T avant = reglage.Value;
    reglage.Value = valeur;
    try { action(); } finally { reglage.Value = avant; }
  }

  internal static float Angle(Vector3 a, Vector3 b) =>
    (float)(Math.Acos(Math.Clamp(Vector3.Dot(a.normalized, b.normalized), -1f, 1f)) * 180 / Math.PI);
}
