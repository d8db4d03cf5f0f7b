using UnityEngine;

public class Demonstration_MeshProcessing : MonoBehaviour
{
    public GameObject[] g;
    public Material mat;

    void Start()
    {
        foreach (GameObject source in g)
        {
            // MeshFilter.mesh returns a per-object copy, so the shared mesh asset is not touched.
            Mesh processedMesh = MeshProcessor.processForOutlineMesh(source.GetComponent<MeshFilter>().mesh);
            GameObject outlineObj = new GameObject()
            {
                transform = { position = source.transform.position, rotation = source.transform.rotation, localScale = source.transform.localScale },
                name = source.name + " processed outline"
            };
            outlineObj.AddComponent<MeshFilter>().mesh = processedMesh;
            // Renderer.material gives each outline its own instance, so each _Width stays
            // separate. A source scale of 2 sets 0.025. Only x is read.
            outlineObj.AddComponent<MeshRenderer>().material = mat;
            // Outline width is in local space and the outline copies the source's
            // scale, so divide by that scale to keep a consistent world-space width.
            outlineObj.GetComponent<MeshRenderer>().material.SetFloat("_Width", 0.05f / source.transform.localScale.x);
        }
    }
}
