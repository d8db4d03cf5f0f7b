// Test helpers: a fresh stand-in engine per test, and the objects a level would hold.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class Scene
{
    public const int Ground = 0, Climbable = 8, Vaultable = 9, Rope = 10, PlayerLayer = 3;

    protected Scene()
    {
        Host.Reset();
        Application.persistentDataPath = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        Application.isMobilePlatform = false;
        Screen.width = 1920; Screen.height = 1080; Screen.safeArea = new Rect(0, 0, 1920, 1080);
        // Singletons of an earlier test point at destroyed objects; a new scene starts without them.
        foreach (var t in typeof(PlayerTraversalController).Assembly.GetTypes())
            foreach (var p in t.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if ((p.Name == "Instance" || p.Name == "Local") && p.PropertyType == t && p.CanWrite) p.SetValue(null, null);
        foreach (var t in typeof(PlayerTraversalController).Assembly.GetTypes())
            foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public))
                if ((f.Name == "Instance" || f.Name == "Local") && f.FieldType == t) f.SetValue(null, null);
    }

    protected static void Run(float seconds) => Host.Advance(seconds);

    protected static GameObject Box(string name, Vector3 center, Vector3 size, int layer = Ground, bool trigger = false)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.position = center;
        var box = go.AddComponent<BoxCollider>();
        box.size = size; box.isTrigger = trigger;
        return go;
    }

    protected static GameObject Floor(float y = 0f) => Box("Floor", new Vector3(0, y - 0.5f, 0), new Vector3(200, 1, 200));

    /// <summary>The player as its prefab holds it: a 1.8 m controller with its feet at the pivot.</summary>
    protected static PlayerTraversalController Player(Vector3 feet, Action<GameObject> extra = null)
    {
        var go = new GameObject("Player") { tag = "Player", layer = PlayerLayer };
        go.SetActive(false);
        go.transform.position = feet;
        var cc = go.AddComponent<CharacterController>();
        cc.height = 1.8f; cc.radius = 0.4f; cc.center = new Vector3(0, 0.9f, 0);
        var ptc = go.AddComponent<PlayerTraversalController>();
        ptc.groundLayer = 1 << Ground; ptc.climbableLayer = 1 << Climbable; ptc.vaultableLayer = 1 << Vaultable; ptc.ropeLayer = 1 << Rope;
        extra?.Invoke(go);
        go.SetActive(true);
        return ptc;
    }

    protected static T Add<T>(string name, Action<T> setup = null, bool active = true) where T : Component
    {
        var go = new GameObject(name);
        go.SetActive(false);
        var c = go.AddComponent<T>();
        setup?.Invoke(c);
        go.SetActive(active);
        return c;
    }

    protected static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(o);
}
