// The start: does Unity's part and no more. It registers the "Home" scene as a builder of the
// objects the scene holds, loads it and steps the player loop in real time until Application.Quit.
// It runs the [RuntimeInitializeOnLoadMethod] methods; as the dedicated-server build it runs
// headless (batch mode), so GameServerBootstrap.AutoBoot starts the server; with "-client NAME" it
// is the client build: it opens the matchmaking panel and prints what the panel shows as it changes.
using System;
using kcp2k;
using Mirror;
using Mirror.Discovery;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

static class Program
{
    static int Main(string[] args)
    {
        int i = Array.IndexOf(args, "-client");
        string client = i >= 0 && i + 1 < args.Length ? args[i + 1] : null;

        var prefab = new GameObject("Player");
        prefab.SetActive(false);
        prefab.AddComponent<NetworkIdentity>();
        prefab.AddComponent<PlayerNetworkEvents>();
        Host.MakePrefab(prefab);

        LobbyManager panel = null;
        SceneManager.Register("Home", () =>
        {
            var rig = new GameObject("NetworkManager");
            rig.AddComponent<KcpTransport>();
            rig.AddComponent<NetworkManager>().playerPrefab = prefab;
            rig.AddComponent<MatchmakingService>().username = client;
            rig.AddComponent<MatchLifecycle>();
            rig.AddComponent<NetworkDiscovery>();
            rig.AddComponent<NetworkDiscoveryHUD>();
            if (client == null) return;

            var go = new GameObject("LobbyPanel");
            go.SetActive(false);
            panel = go.AddComponent<LobbyManager>();
            panel.statusText = new GameObject("Status", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            panel.statusText.transform.SetParent(go.transform);
            panel.player1 = new GameObject("Player1");
            panel.player2 = new GameObject("Player2");
            panel.player1.transform.SetParent(go.transform);
            panel.player2.transform.SetParent(go.transform);
        });

        Host.StartPlayer("Home", client == null, typeof(GameServerBootstrap).Assembly);
        if (client == null) return Host.Run();

        PlayerNetworkEvents.LocalPlayerStarted += () => Console.WriteLine($"[{client}] connected: local player started");
        string shown = null;
        void Show()
        {
            string now = panel.gameObject.activeSelf
                ? $"[{client}] panel: {panel.statusText.text} | slots shown: {(panel.player1.activeSelf ? 1 : 0) + (panel.player2.activeSelf ? 1 : 0)}"
                : $"[{client}] panel closed";
            if (now != shown) Console.WriteLine(shown = now);
        }
        panel.gameObject.SetActive(true);
        Show();
        // Subscribed after the panel, so each line shows the panel once it has handled the event.
        MatchmakingService.OnStatus += s => Show();
        MatchmakingService.OnError += s => Show();
        MatchmakingService.OnPlayerCount += n => Show();
        MatchmakingService.OnLobbyClosed += Show;
        return Host.Run();
    }
}
