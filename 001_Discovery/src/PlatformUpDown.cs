/*
 * Bobs this object vertically between its start position and height units above it on a sine wave.
 * A random phase and speed are picked once in Start, so several platforms drift out of step.
 */
using UnityEngine;

public class PlatformUpDown : MonoBehaviour
{
    [Header("Movement")]
    [Tooltip("How far the platform travels upward from its starting position (in world units).")]
    [SerializeField] private float height = 3f;
    [Tooltip("Base speed of the up/down motion. Higher = faster.")]
    [SerializeField] private float speed = 2f;

    [Header("Randomness")]
    [Tooltip("Each platform offsets its cycle by a random amount of time within this range (in seconds), so they don't move in unison. Keep min at 1 or higher for at least a 1 second difference.")]
    [SerializeField] private float minTimeOffset = 1f;
    [SerializeField] private float maxTimeOffset = 4f;

    [Tooltip("Random +/- variation applied to speed on start, so platforms keep drifting apart instead of ever syncing back up. Set to 0 to disable.")]
    [SerializeField] private float speedVariation = 0.5f;

    private Vector3 startPosition;
    private float timeOffset;
    private float actualSpeed;

    void Start()
    {
        // Captured once; every frame overwrites the position from this value, so x and z stay
        // fixed.
        startPosition = transform.position;
        timeOffset = Random.Range(minTimeOffset, maxTimeOffset);
        // Floored at 0.01 so a variation larger than speed can't stop or reverse the motion.
        actualSpeed = Mathf.Max(0.01f, speed + Random.Range(-speedVariation, speedVariation));
    }

    void Update()
    {
        // (sin + 1) × 0.5 maps −1..1 to 0..1, so the rise runs from 0 to height; speed 2 gives a
        // cycle of 2π/2 ≈ 3.1 s.
        float newY = (Mathf.Sin((Time.time + timeOffset) * actualSpeed) + 1f) * 0.5f * height;
        transform.position = startPosition + Vector3.up * newY;
    }

    // Helpers in case other levels need to tweak these values at runtime
    public float Height { get => height; set => height = value; }
    /// <summary>
    /// Update reads actualSpeed, which is fixed in Start, so setting Speed afterwards does not
    /// change the motion; Height takes effect on the next frame.
    /// </summary>
    public float Speed { get => speed; set => speed = value; }
}
