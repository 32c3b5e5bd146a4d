// Stand-in for the Unity engine's object model (UnityEngine): objects, game objects, components,
// transforms and the MonoBehaviour life cycle, called by reflection as the engine does. The engine
// can't run here; the host runs a frame with Moteur.Image.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
  public class Object
  {
    internal bool detruit;
    public string name { get; set; }

    public static bool operator ==(Object a, Object b) => ReferenceEquals(a is null || a.detruit ? null : a, b is null || b.detruit ? null : b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => ReferenceEquals(this, o);
    public override int GetHashCode() => base.GetHashCode();

    public static GameObject Instantiate(GameObject original) => Instantiate(original, null, true);

    public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
    {
      Dictionary<Object, Object> table = new Dictionary<Object, Object>();
      GameObject copie = original.Copier(table);
      // As the engine does, references into the copied tree point at the copies.
      foreach (Component c in table.Values.OfType<Component>()) c.Remapper(o => o != null && table.TryGetValue(o, out Object n) ? n : o);
      copie.name = original.name + "(Clone)";
      if (worldPositionStays) { copie.transform.position = original.transform.position; copie.transform.rotation = original.transform.rotation; }
      copie.transform.Attacher(parent, worldPositionStays);
      copie.Reveiller();
      return copie;
    }

    // The stand-in destroys at once, where the engine waits for the end of the frame.
    public static void Destroy(Object o) => DestroyImmediate(o);

    public static void DestroyImmediate(Object o)
    {
      if (o == null) return;
      if (o is GameObject g) { g.transform.Attacher(null, true); g.Detruire(); }
      else if (o is Component c) { c.gameObject.composants.Remove(c); c.Finir(); }
      else o.detruit = true;
    }

    // There is no scene to load here, so nothing is unloaded.
    public static void DontDestroyOnLoad(Object o) { }
  }

  public class GameObject : Object
  {
    internal readonly List<Component> composants = new List<Component>();
    public Transform transform { get; }
    public int layer { get; set; }
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public GameObject(string name)
    {
      this.name = name;
      transform = new Transform { gameObject = this };
      composants.Add(transform);
    }

    public void SetActive(bool actif) { activeSelf = actif; Reveiller(); }

    public T AddComponent<T>() where T : Component, new()
    {
      T c = new T { gameObject = this };
      composants.Add(c);
      if (c is MonoBehaviour m && activeInHierarchy) m.Eveiller();
      return c;
    }

    public T GetComponent<T>() where T : Component => composants.OfType<T>().FirstOrDefault(c => !c.detruit);
    public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component
    {
      List<T> liste = new List<T>();
      void Collecter(GameObject g)
      {
        if (!includeInactive && !g.activeInHierarchy) return;
        liste.AddRange(g.composants.OfType<T>().Where(c => !c.detruit));
        foreach (Transform t in g.transform) Collecter(t.gameObject);
      }
      Collecter(this);
      return liste.ToArray();
    }

    // Awake for every component not yet awake, here and below, once the object is active.
    internal void Reveiller()
    {
      if (!activeInHierarchy) return;
      foreach (MonoBehaviour m in composants.OfType<MonoBehaviour>().ToList()) if (!m.detruit) m.Eveiller();
      foreach (Transform t in transform.Cast<Transform>().ToList()) t.gameObject.Reveiller();
    }

    internal void Detruire()
    {
      detruit = true;
      foreach (Transform t in transform.Cast<Transform>().ToList()) t.gameObject.Detruire();
      foreach (Component c in composants) c.Finir();
    }

    // A copy of the tree, each component with its field values; nothing in it has woken yet.
    internal GameObject Copier(Dictionary<Object, Object> table)
    {
      GameObject g = new GameObject(name) { layer = layer, activeSelf = activeSelf };
      table[this] = g;
      table[transform] = g.transform;
      g.transform.localPosition = transform.localPosition;
      g.transform.localRotation = transform.localRotation;
      g.transform.localScale = transform.localScale;
      foreach (Component c in composants.Where(c => !(c is Transform) && !c.detruit))
      {
        Component n = (Component)Activator.CreateInstance(c.GetType());
        // Every instance field is copied, private or not, and arrays and lists stay shared with
        // the original. Unity's Instantiate copies only serialized fields, duplicating their
        // arrays and lists, and leaves the rest at their defaults.
        foreach (FieldInfo f in Component.Champs(c.GetType())) f.SetValue(n, f.GetValue(c));
        n.gameObject = g;
        g.composants.Add(n);
        table[c] = n;
      }
      foreach (Transform t in transform) t.gameObject.Copier(table).transform.Attacher(g.transform, false);
      return g;
    }
  }

  public class Component : Object
  {
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => gameObject.GetComponentsInChildren<T>(includeInactive);

    internal virtual void Finir() => detruit = true;

    // The fields of the component's own classes, not those of the engine's base classes.
    internal static IEnumerable<FieldInfo> Champs(Type type)
    {
      for (Type t = type; t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
          yield return f;
    }

    internal virtual void Remapper(Func<Object, Object> table)
    {
      foreach (FieldInfo f in Champs(GetType()))
        if (f.GetValue(this) is Object o) f.SetValue(this, table(o));
    }
  }

  public class MonoBehaviour : Component
  {
    internal bool eveille, demarre;

    internal void Appeler(string message) =>
      GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

    /// <summary>
    /// Only Awake is sent here: Unity also sends OnEnable after Awake, and OnDisable on
    /// deactivation and before OnDestroy, which this stub never sends, not even from
    /// SetActive(false).
    /// </summary>
    internal void Eveiller()
    {
      if (eveille) return;
      eveille = true;
      Moteur.Vivants.Add(this);
      Appeler("Awake");
    }

    internal override void Finir()
    {
      bool etaitEveille = eveille && !detruit;
      base.Finir();
      Moteur.Vivants.Remove(this);
      if (etaitEveille) Appeler("OnDestroy");
    }
  }

  public class Transform : Component, IEnumerable
  {
    readonly List<Transform> enfants = new List<Transform>();
    public Transform parent { get; private set; }
    public Vector3 localPosition { get; set; }
    public Quaternion localRotation { get; set; } = Quaternion.identity;
    public Vector3 localScale { get; set; } = Vector3.one;

    Vector3 EchelleMonde => parent == null ? localScale : Vector3.Scale(parent.EchelleMonde, localScale);

    public Vector3 position
    {
      get => parent == null ? localPosition : parent.position + parent.rotation * Vector3.Scale(parent.EchelleMonde, localPosition);
      set
      {
        if (parent == null) { localPosition = value; return; }
        Vector3 e = parent.EchelleMonde, p = Quaternion.Inverse(parent.rotation) * (value - parent.position);
        localPosition = new Vector3(p.x / e.x, p.y / e.y, p.z / e.z);
      }
    }

    public Quaternion rotation
    {
      get => parent == null ? localRotation : parent.rotation * localRotation;
      set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    public Vector3 up => rotation * Vector3.up;
    public Vector3 forward => rotation * Vector3.forward;
    public Vector3 right => rotation * Vector3.right;

    public void SetParent(Transform nouveau, bool worldPositionStays = true)
    {
      Attacher(nouveau, worldPositionStays);
      gameObject.Reveiller();
    }

    internal void Attacher(Transform nouveau, bool garderMonde)
    {
      Vector3 p = position;
      Quaternion r = rotation;
      parent?.enfants.Remove(this);
      parent = nouveau;
      nouveau?.enfants.Add(this);
      if (garderMonde) { position = p; rotation = r; }
    }

    public Transform Find(string chemin)
    {
      Transform t = this;
      foreach (string nom in chemin.Split('/'))
        if ((t = t.enfants.FirstOrDefault(e => e.gameObject.name == nom)) == null) return null;
      return t;
    }

    public IEnumerator GetEnumerator() => enfants.GetEnumerator();
  }

  public static class Time
  {
    public static float deltaTime;
  }

  /// <summary>The engine's frame loop, run by the host: one call is one frame.</summary>
  public static class Moteur
  {
    internal static readonly List<MonoBehaviour> Vivants = new List<MonoBehaviour>();

    public static void Image(float deltaTime)
    {
      Time.deltaTime = deltaTime;
      // Start is sent once, before the first LateUpdate; Unity also sends Update before LateUpdate
      // each frame, which this frame never calls.
      foreach (MonoBehaviour m in Vivants.ToList())
        if (!m.demarre && !m.detruit && m.gameObject.activeInHierarchy) { m.demarre = true; m.Appeler("Start"); }
      foreach (MonoBehaviour m in Vivants.ToList())
        if (m.demarre && !m.detruit && m.gameObject.activeInHierarchy) m.Appeler("LateUpdate");
    }
  }
}
