using UnityEngine;

/// <summary>
/// A spinning coin collectible.
///
/// Attach to a GameObject that has a Sphere/Cylinder mesh (the coin visual)
/// plus a Trigger Collider. When the Player collides it:
///   - Plays the optional particle burst and collection sound
///   - Adds to player coin total and give rank points
///   - Disables itself from the scene
/// </summary>
public class CoinPickup : MonoBehaviour
{
    [Header("Settings")]
    [Tooltip("Amount of coins awarded when picked up.")]
    public int coinValue = 1;
    [Tooltip("Amount of rank points awarded when picked up.")]
    public int pointValue = 10;

    [Header("Animation")]
    [Tooltip("Speed at which the coin rotates.")]
    public float rotationSpeed = 150f;
    [Tooltip("How high the coin bobs up and down.")]
    public float bobAmplitude = 0.2f;
    [Tooltip("How fast the coin bobs up and down.")]
    public float bobFrequency = 3f;

    [Header("Effects")]
    [Tooltip("Optional particle effect to play when collected.")]
    public ParticleSystem collectionEffect;
    [Tooltip("Optional sound to play when collected.")]
    public AudioClip collectionSound;

    private Vector3 startLocalPos;
    private GameObject _rootObject;

    void Start()
    {
        // Captured once, so bobbing is always around the first local position, even after the coin
        // is disabled and re-enabled.
        startLocalPos = transform.localPosition;
        _rootObject   = gameObject;
    }

    /// <summary>Returns the GameObject CheckpointSaveSystem should re-show on respawn.</summary>
    public GameObject GetRespawnObject() => _rootObject;

    private bool hasBeenCollected = false;

    /// <summary>
    /// Re-enabling the coin, as the checkpoint system does, makes it collectable again.
    /// </summary>
    void OnEnable() { hasBeenCollected = false; }

    void Update()
    {
        if (hasBeenCollected) return;

        // Spinning effect
        transform.Rotate(Vector3.up, rotationSpeed * Time.deltaTime, Space.World);

        // Bobbing effect
        if (bobAmplitude > 0)
        {
            // Example: amplitude 0.2 with frequency 3 rad/s moves ±0.2 around the start height
            // about every 2.1 s.
            float newY = startLocalPos.y + Mathf.Sin(Time.time * bobFrequency) * bobAmplitude;
            transform.localPosition = new Vector3(startLocalPos.x, newY, startLocalPos.z);
        }
    }

    void OnTriggerEnter(Collider other)
    {
        if (hasBeenCollected) return;
        if (!other.CompareTag("Player")) return;

        Collect();
    }

    void Collect()
    {
        // Set first so a second trigger in the same frame cannot pay out twice.
        hasBeenCollected = true;

        // Register with checkpoint system so it can be restored on respawn
        CheckpointSaveSystem.Instance?.RegisterCoinCollected(this);

        // Give reward points to HUD
        if (CanvasGameHUDController.Instance != null)
        {
            CanvasGameHUDController.Instance.AddCoin(coinValue);
            // Example: coinValue 1 gives 1 coin, 10 currency and pointValue rank points.
            CanvasGameHUDController.Instance.AddCurrency(coinValue * 10); // Coins also give currency
            CanvasGameHUDController.Instance.AddRankPoints(pointValue);
        }

        // Play particle effect independently
        if (collectionEffect != null)
        {
            // The effect is unparented and destroyed, so it is gone for good; a restored coin
            // collected again plays no effect.
            collectionEffect.transform.SetParent(null); // Unparent so it stays while object disables
            collectionEffect.Play();
            // Lifetime = duration plus the longest particle start lifetime, so the last particles
            // finish before removal.
            Destroy(collectionEffect.gameObject, collectionEffect.main.duration + collectionEffect.main.startLifetime.constantMax);
        }

        // Play collection sound
        if (collectionSound != null)
        {
            AudioSource.PlayClipAtPoint(collectionSound, transform.position);
        }

        // Disable physical collectible
        gameObject.SetActive(false);
    }
}
