using UnityEngine;

/// <summary>
/// Drives the FinalIK GrounderBipedIK weight for the player character.
///
/// GrounderBipedIK (RootMotion.FinalIK) keeps the feet on uneven ground.
/// It is located by type name, so no hard assembly reference is needed.
///
/// Runtime behaviour:
///   - Active only in the Idle, Walking, Running, Crouching and Landing states.
///   - All other states fade its weight to 0.
///   - Weight fades in at 5 per second and out at 15 per second.
/// </summary>
public class FinalIKManager : MonoBehaviour
{
    private PlayerTraversalController ptc;
    private Component grounder;
    private System.Reflection.PropertyInfo weightProp;

    void Start()
    {
        ptc = GetComponent<PlayerTraversalController>();

        // Locate GrounderBipedIK by type name (no hard assembly reference needed)
        var bipedType = System.Type.GetType(
            "RootMotion.FinalIK.GrounderBipedIK, Assembly-CSharp-firstpass")
            ?? System.Type.GetType("RootMotion.FinalIK.GrounderBipedIK, Assembly-CSharp")
            ?? System.Type.GetType("RootMotion.FinalIK.GrounderBipedIK");

        if (bipedType != null)
        {
            grounder = GetComponent(bipedType);
            if (grounder != null)
                weightProp = bipedType.GetProperty("weight");   // 0–1
        }
    }

    void Update()
    {
        if (ptc == null || grounder == null || weightProp == null) return;

        // Active only in physically simple ground states
        bool safeState =
            ptc.currentState == PlayerTraversalController.TraversalState.Idle              ||
            ptc.currentState == PlayerTraversalController.TraversalState.Walking           ||
            ptc.currentState == PlayerTraversalController.TraversalState.Running           ||
            ptc.currentState == PlayerTraversalController.TraversalState.Crouching        ||
            ptc.currentState == PlayerTraversalController.TraversalState.Landing;

        float current = (float)weightProp.GetValue(grounder);
        float target  = safeState ? 1f : 0f;
        // Example: going from 1 to 0 takes about 0.07 s, and 0 to 1 takes 0.2 s.
        float speed   = safeState ? 5f : 15f;   // fade out faster than fade in

        float next = Mathf.MoveTowards(current, target, speed * Time.deltaTime);
        weightProp.SetValue(grounder, next);
    }
}
