using System.Collections.Generic;
using UnityEngine;

/// <summary>Mesh helpers for the outline effect.</summary>
public static class MeshProcessor
{
    /// <summary>
    /// A copy of the mesh whose normals are averaged over the vertices that share a position, so
    /// split (hard-edged) vertices move together when the outline is pushed out along them.
    /// </summary>
    public static Mesh processForOutlineMesh(Mesh mesh)
    {
        Vector3[] vertices = mesh.vertices;
        Vector3[] normals = mesh.normals;
        var sums = new Dictionary<Vector3, Vector3>();
        for (int i = 0; i < vertices.Length && i < normals.Length; i++)
        {
            sums.TryGetValue(vertices[i], out Vector3 sum);
            sums[vertices[i]] = sum + normals[i];
        }

        var smoothed = new Vector3[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
            smoothed[i] = sums.TryGetValue(vertices[i], out Vector3 sum) ? sum.normalized : Vector3.zero;

        var outline = new Mesh
        {
            name = mesh.name + " outline",
            vertices = (Vector3[])vertices.Clone(),
            triangles = (int[])mesh.triangles.Clone(),
            uv = (Vector2[])mesh.uv.Clone(),
            normals = smoothed
        };
        outline.RecalculateBounds();
        return outline;
    }
}
