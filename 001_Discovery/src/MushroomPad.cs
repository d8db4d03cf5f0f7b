using System.Collections.Generic;
using UnityEngine;
/// Aim target for a mushroom. Sits on the top center of the cap; `Center` is
/// where the player is placed and aimed when jumping to this pad.
public class MushroomPad : MonoBehaviour
{
    public static readonly List<MushroomPad> All = new List<MushroomPad>();

    [Tooltip("Where the player is centered and aimed at when jumping to this mushroom. Leave empty to use this transform (place it at the top center of the cap).")]
    [SerializeField] private Transform centerAnchor;

    /// <summary>
    /// Unity's null check also treats a destroyed anchor as missing, falling back to this
    /// transform.
    /// </summary>
    public Vector3 Center => centerAnchor != null ? centerAnchor.position : transform.position;

    private void OnEnable() { All.Add(this); }
    /// <summary>
    /// Removal on disable keeps All limited to active pads; a disabled or destroyed pad is never
    /// offered as a jump target.
    /// </summary>
    private void OnDisable() { All.Remove(this); }
}
