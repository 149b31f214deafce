// stand-in for the Unity engine: a plain scene of game objects and the host's frame loop, so the project's code can run
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
  public class Object
  {
    public string name;

    public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null); }

    // copies the game object, its components and children, and points references to the original's parts at the copy's
    public static T Instantiate<T>(T original, Transform parent) where T : Object {
      var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
      Copy(original as GameObject ?? ((Component)(Object)original).gameObject, parent, map).name += "(Clone)";
      foreach (Component c in map.Values.OfType<Component>().ToList()) {
        for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType) {
          foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
            if (f.GetValue(c) is Object o && map.TryGetValue(o, out object copy)) { f.SetValue(c, copy); }
          }
        }
      }
      return (T)map[original];
    }

    static GameObject Copy(GameObject o, Transform parent, Dictionary<object, object> map) {
      GameObject g = new GameObject(o.name);
      g.transform.parent = parent;
      map[o] = g;
      map[o.transform] = g.transform;
      foreach (Component c in o.components) {
        // The clone keeps the original's started flag, so the copy of a behaviour that has already
        // started never gets Start; Unity calls Start on each new clone.
        Component k = (Component)c.MemberwiseClone();
        g.components.Add(k);
        map[c] = k;
      }
      foreach (Transform child in o.transform) { Copy(child.gameObject, g.transform, map); }
      return g;
    }

    // takes effect at the end of the frame
    public static void Destroy(Object o) { EngineLoop.destroyed.Add((GameObject)o); }

    /// <summary>
    /// Does nothing in this stub; Unity keeps the object alive across scene loads.
    /// </summary>
    public static void DontDestroyOnLoad(Object o) { }

    public static T[] FindObjectsOfType<T>() where T : Object {
      return GameObject.scene.SelectMany(g => g.components).OfType<T>().ToArray();
    }
  }

  public class GameObject : Object
  {
    public static List<GameObject> scene = new List<GameObject>();
    public List<Component> components = new List<Component>();
    public Transform transform;

    public GameObject(string name) {
      this.name = name;
      transform = new Transform { gameObject = this };
      scene.Add(this);
    }

    public T AddComponent<T>() where T : Component, new() {
      T c = new T { gameObject = this };
      components.Add(c);
      return c;
    }

    /// <summary>
    /// The transform is never in components here, so GetComponent&lt;Transform&gt;() gives null;
    /// Unity returns the object's transform.
    /// </summary>
    public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

    public static GameObject Find(string name) { return scene.FirstOrDefault(g => g.name == name); }
  }

  public class Component : Object
  {
    public GameObject gameObject;
    public Transform transform { get { return gameObject.transform; } }

    public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

    public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>().FirstOrDefault(); }

    public T[] GetComponentsInChildren<T>() {
      return gameObject.components.OfType<T>().Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>())).ToArray();
    }
  }

  public class Transform : Component, IEnumerable
  {
    public List<Transform> children = new List<Transform>();
    Transform parentTransform;

    public Transform parent {
      get { return parentTransform; }
      set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
    }

    public int childCount { get { return children.Count; } }

    public Transform GetChild(int i) { return children[i]; }

    public IEnumerator GetEnumerator() { return children.GetEnumerator(); }
  }

  public class RectTransform : Transform { }

  public class MonoBehaviour : Component
  {
    public bool started;
  }

  public class Animator : Component
  {
    public Dictionary<string, bool> bools = new Dictionary<string, bool>();

    public void SetBool(string name, bool value) { bools[name] = value; }
  }

  public class Coroutine { }

  public class SerializeField : Attribute { }

  public struct Color
  {
    public float r, g, b, a;
    public static Color black = new Color(0, 0, 0), gray = new Color(0.5f, 0.5f, 0.5f), yellow = new Color(1, 0.92f, 0.016f);

    public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
  }

  public static class Time
  {
    public static float time;
    /// <summary>
    /// Fixed at 0.1 seconds here, whereas Unity measures each frame's real duration.
    /// </summary>
    public static float deltaTime = 0.1f;
  }

  public static class Mathf
  {
    public static int Max(int a, int b) { return Math.Max(a, b); }
    public static int Min(int a, int b) { return Math.Min(a, b); }
    public static float Ceil(float f) { return MathF.Ceiling(f); }
  }

  public static class Random
  {
    static System.Random random = new System.Random();

    public static int Range(int min, int max) { return random.Next(min, max); }
  }

  public static class Debug
  {
    public static void Log(object message) { Console.Error.WriteLine(message); }
    public static void LogError(object message) { Console.Error.WriteLine("error: " + message); }
  }

  public static class Resources
  {
    public static Dictionary<string, Object> prefabs = new Dictionary<string, Object>();

    /// <summary>
    /// A missing path throws KeyNotFoundException in this stub, whereas Unity's Resources.Load
    /// returns null.
    /// </summary>
    public static Object Load(string path) { return prefabs[path]; }
  }

  // the host's loop: the stand-in's own, not unity's api
  public static class EngineLoop
  {
    public static List<GameObject> destroyed = new List<GameObject>();
    static FrameContext context;

    // an empty scene at time 0, with awaits resuming on this thread's frames
    public static void Reset() {
      GameObject.scene.Clear();
      destroyed.Clear();
      Resources.prefabs.Clear();
      Time.time = 0;
      context = new FrameContext();
      SynchronizationContext.SetSynchronizationContext(context);
    }

    // one frame; waits up to pauseMs for an awaited reply when one is due
    public static void Frame(int pauseMs) {
      Time.time += Time.deltaTime;
      List<MonoBehaviour> live = GameObject.scene.SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
      foreach (MonoBehaviour b in live.Where(b => !b.started).ToList()) {
        b.started = true;
        // Only Start and Update are called here; Unity also calls Awake, OnEnable, LateUpdate and
        // others.
        Call(b, "Start");
      }
      foreach (MonoBehaviour b in live) { Call(b, "Update"); }
      context.Run(pauseMs);
      foreach (GameObject g in destroyed) {
        g.transform.parent = null;
        Remove(g);
      }
      destroyed.Clear();
    }

    static void Remove(GameObject g) {
      GameObject.scene.Remove(g);
      foreach (Transform child in g.transform) { Remove(child.gameObject); }
    }

    static void Call(MonoBehaviour b, string method) {
      try {
        b.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);
      } catch (TargetInvocationException e) {
        Debug.LogError(e.InnerException);
      }
    }
  }

  class FrameContext : SynchronizationContext
  {
    Queue<Action> posted = new Queue<Action>();
    int pending;

    public override void Post(SendOrPostCallback d, object state) {
      lock (posted) {
        posted.Enqueue(() => d(state));
        Monitor.PulseAll(posted);
      }
    }

    public override void OperationStarted() { Interlocked.Increment(ref pending); }

    public override void OperationCompleted() { Interlocked.Decrement(ref pending); }

    public void Run(int pauseMs) {
      lock (posted) {
        if (posted.Count == 0 && pending > 0) { Monitor.Wait(posted, pauseMs); }
      }
      while (true) {
        Action next;
        lock (posted) {
          if (posted.Count == 0) { return; }
          next = posted.Dequeue();
        }
        try { next(); } catch (Exception e) { Debug.LogError(e); }
      }
    }
  }
}

namespace UnityEngine.UI
{
  public class Image : Component
  {
    public Color color;
  }

  public static class LayoutRebuilder
  {
    // layout belongs to the renderer
    public static void ForceRebuildLayoutImmediate(RectTransform rect) { }
  }
}

namespace UnityEngine.AI { }

namespace TMPro
{
  public class TMP_Text : UnityEngine.Component
  {
    public string text;
  }
}
