using UnityEngine;
using UnityEngine.AI;

public class NavMeshCollider : MonoBehaviour
{
    [SerializeField]
    private bool generateColliderOnStart = true;

    void Start()
    {
        if (generateColliderOnStart)
        {
            GenerateColliderFromNavMesh();
        }
    }

    /// <summary>
    /// Captures the NavMesh as baked at call time, and later changes to the NavMesh are not
    /// reflected.
    /// </summary>
    private void GenerateColliderFromNavMesh()
    {
        // Calculate the triangulation of the NavMesh
        NavMeshTriangulation navMeshData = NavMesh.CalculateTriangulation();

        // Create a new Mesh to hold the NavMesh's geometry
        Mesh mesh = new Mesh
        {
            vertices = navMeshData.vertices,
            triangles = navMeshData.indices
        };

        // Assign the Mesh to a MeshCollider
        MeshCollider meshCollider = GetComponent<MeshCollider>();
        if (meshCollider == null)
        {
            // An existing MeshCollider is reused and one is added only when absent.
            meshCollider = gameObject.AddComponent<MeshCollider>();
        }

        meshCollider.sharedMesh = mesh;
    }
}
