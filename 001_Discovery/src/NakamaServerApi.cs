using System;
using System.Collections;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

[Serializable]
public class RegisterResult
{
    public int heartbeat_sec;
}

[Serializable]
public class HeartbeatResult
{
    public bool reregister;
}

/// <summary>
/// Server-to-server RPCs to Nakama: POST &lt;url&gt;/v2/rpc/&lt;id&gt;?http_key=&lt;key&gt;&amp;unwrap
/// with the JSON body as is and the game servers' shared secret in a header.
/// </summary>
public class NakamaServerApi
{
    public const string SecretHeader = "X-GS-Secret";

    public static NakamaServerApi Instance { get; } = new NakamaServerApi();

    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
    private string _url;
    private string _httpKey;
    private string _sharedSecret;

    public void Configure(string url, string httpKey, string sharedSecret)
    {
        _url = url.TrimEnd('/');
        _httpKey = httpKey;
        _sharedSecret = sharedSecret;
    }

    /// <summary>A coroutine: sends the RPC and, once answered, calls back with success and the
    /// RPC's own JSON, or false and the error.</summary>
    public IEnumerator Rpc(string id, string json, Action<bool, string> callback)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, $"{_url}/v2/rpc/{Uri.EscapeDataString(id)}?http_key={Uri.EscapeDataString(_httpKey ?? "")}&unwrap");
        request.Headers.Add(SecretHeader, _sharedSecret ?? "");
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        Task<(bool, string)> task = Send(request);
        while (!task.IsCompleted) yield return null;
        callback?.Invoke(task.Result.Item1, task.Result.Item2);
    }

    private static async Task<(bool, string)> Send(HttpRequestMessage request)
    {
        try
        {
            using (HttpResponseMessage response = await Http.SendAsync(request))
            {
                string body = await response.Content.ReadAsStringAsync();
                return response.IsSuccessStatusCode ? (true, body) : (false, $"HTTP {(int)response.StatusCode}: {body}");
            }
        }
        catch (Exception e)
        {
            return (false, e.Message);
        }
    }
}
