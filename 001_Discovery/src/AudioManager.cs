/*
 * Keeps a scene-wide Instance that plays one-shot sound effects, choosing the clip by its exact
 * name. Awake finds or adds an AudioSource, so PlaySFX always has a source to play on.
 */
using UnityEngine;

/// <summary>Plays sound effects by clip name.</summary>
public class AudioManager : MonoBehaviour
{
    public static AudioManager Instance { get; private set; }

    public AudioClip[] clips;
    public AudioSource sfxSource;

    private void Awake()
    {
        Instance = this;
        if (sfxSource == null) sfxSource = GetComponent<AudioSource>();
        if (sfxSource == null) sfxSource = gameObject.AddComponent<AudioSource>();
    }

    public void PlaySFX(string clipName, float volume)
    {
        // The first non-null clip with a matching name wins, and a null array counts as no match.
        AudioClip clip = clips != null ? System.Array.Find(clips, c => c != null && c.name == clipName) : null;
        if (clip == null)
        {
            Debug.LogWarning($"[AudioManager] No clip named '{clipName}'.");
            return;
        }
        sfxSource.PlayOneShot(clip, volume);
    }
}
