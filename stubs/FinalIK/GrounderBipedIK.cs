// Stand-in of RootMotion.FinalIK.GrounderBipedIK: a component holding its blend weight.
namespace RootMotion.FinalIK
{
    public class GrounderBipedIK : UnityEngine.MonoBehaviour
    {
        public float weight { get; set; } = 1f;
    }
}
