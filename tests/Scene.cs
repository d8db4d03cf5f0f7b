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
        Mirror.NetworkClient.Shutdown();
        Mirror.NetworkServer.Shutdown();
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

    /// <summary>Steps frames until the condition holds, for work done on other threads or processes.</summary>
    protected static bool Until(Func<bool> condition, float realSeconds = 10f)
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < realSeconds)
        {
            if (condition()) return true;
            Host.Step(1f / 60f);
            System.Threading.Thread.Sleep(15);     // about real time, so game timers and network replies keep pace
        }
        return condition();
    }

    protected static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start(); int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return port;
    }

    /// <summary>The network rig of the Home scene: a NetworkManager with its transport and a
    /// player prefab holding NetworkIdentity and PlayerNetworkEvents.</summary>
    protected static Mirror.NetworkManager Rig(int port, Action<GameObject> extra = null)
    {
        var prefab = new GameObject("NetPlayer");
        prefab.SetActive(false);
        prefab.AddComponent<Mirror.NetworkIdentity>();
        prefab.AddComponent<PlayerNetworkEvents>();
        Host.MakePrefab(prefab);
        var rig = new GameObject("NetworkManager");
        rig.SetActive(false);
        rig.AddComponent<kcp2k.KcpTransport>().port = (ushort)port;
        var nm = rig.AddComponent<Mirror.NetworkManager>();
        nm.playerPrefab = prefab;
        extra?.Invoke(rig);
        rig.SetActive(true);
        return nm;
    }

    protected static GameObject Box(string name, Vector3 center, Vector3 size, int layer = Ground, bool trigger = false)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.position = center;
        var box = go.AddComponent<BoxCollider>();
        box.size = size; box.isTrigger = trigger;
        return go;
    }

    /// <summary>A 3 x 3 lift deck at the origin travelling up to the given height.</summary>
    protected static LiftController Lift(float topY, Action<LiftController> setup = null, Action<GameObject> extra = null)
    {
        var top = new GameObject("Top"); top.transform.position = new Vector3(0, topY, 0);
        var lift = Box("Lift", new Vector3(0, 0.25f, 0), new Vector3(3, 0.5f, 3));
        lift.SetActive(false);
        var lc = lift.AddComponent<LiftController>();
        lc.destination = top.transform;
        setup?.Invoke(lc);
        extra?.Invoke(lift);
        lift.SetActive(true);
        return lc;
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
