/*
 * Quits a match back to the home scene. When the network manager carries a MatchmakingService,
 * that service handles the quit. Otherwise any running session is stopped and the home scene is
 * loaded directly.
 */
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;

public class MatchQuitButton : MonoBehaviour
{
    public string homeSceneName = "Home";

    public void Quit()
    {
        var nm = NetworkManager.singleton;
        if (nm != null)
        {
            var mm = nm.GetComponent<MatchmakingService>();
            if (mm != null)
            {
                mm.QuitToHome();
                return;
            }

            StopNetwork(nm);
        }

        SceneManager.LoadScene(homeSceneName);
    }

    /// <summary>Stops what runs: a host both sides, a client its connection, a server its listener.</summary>
    public static void StopNetwork(NetworkManager nm)
    {
        // Host is tested first, since a host is also a connected client.
        if (NetworkServer.active && NetworkClient.isConnected)
            nm.StopHost();
        else if (NetworkClient.isConnected || NetworkClient.active)
            nm.StopClient();
        else if (NetworkServer.active)
            nm.StopServer();
    }
}
