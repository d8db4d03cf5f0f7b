using UnityEngine;

// Applies a material as a full-screen post effect on the camera this component
// is attached to.
//
// ExecuteAlways: draws in Edit Mode as well as Play Mode, so the effect can be
// seen (and tuned) without entering Play Mode.
[ExecuteAlways]
public class O_CustomImageEffect : MonoBehaviour
{
    public Material imageEffect;

    void OnRenderImage(RenderTexture src, RenderTexture dest)
    {
        // Both branches write dest, which OnRenderImage must fill on every call.
        if (imageEffect != null)
        {
            Graphics.Blit(src, dest, imageEffect);
        }
        else
        {
            // No material assigned (or it was destroyed): pass the frame
            // through unchanged.
            Graphics.Blit(src, dest);
        }
    }
}
