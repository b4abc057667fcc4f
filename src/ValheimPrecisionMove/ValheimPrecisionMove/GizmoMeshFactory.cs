/*
 * Builds procedural meshes for gizmo handles: an arrow along +Y, a flat square, a torus ring in
 * the XZ plane and a three-axis cross of boxes, plus Unity's built-in cube. The arrow, plane and
 * torus fill fixed arrays and let Unity recompute normals and bounds. The cross instead collects
 * lists through AddBox and its local AddQuad, with hand-set normals and UVs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimPrecisionMove
{
    public static class GizmoMeshFactory
    {
        /// <summary>
        /// The stem runs from y = 0 to stemLength and the cone on to stemLength + coneLength, so
        /// the defaults give a 1.5-unit arrow based at the origin.
        /// </summary>
        public static Mesh CreateArrowMesh(float stemLength = 1.2f, float stemRadius = 0.03f,
            float coneLength = 0.3f, float coneRadius = 0.1f, int segments = 16)
        {
            Mesh mesh = new Mesh();
            Vector3[] vertices = new Vector3[(segments + 1) * 4 + segments + 2];
            int[] triangles = new int[segments * 12];

            int vertexCount = 0;
            int triangleCount = 0;

            // Create stem
            for (int i = 0; i <= segments; i++)
            {
                // The inclusive bound repeats the angle-0 point at 2π as a seam, so the triangle
                // loop can use pair i + 1 without wrapping. Index 2i is a bottom point and 2i + 1
                // the top one.
                float angle = (float)i / segments * Mathf.PI * 2f;
                float x = Mathf.Cos(angle) * stemRadius;
                float z = Mathf.Sin(angle) * stemRadius;

                vertices[vertexCount++] = new Vector3(x, 0, z);
                vertices[vertexCount++] = new Vector3(x, stemLength, z);
            }

            // Create stem triangles
            for (int i = 0; i < segments; i++)
            {
                // Each side quad joins pair i to pair i + 1; i = 0 gives triangles (0, 1, 3) and
                // (0, 3, 2).
                int baseIndex = i * 2;

                triangles[triangleCount++] = baseIndex;
                triangles[triangleCount++] = baseIndex + 1;
                triangles[triangleCount++] = baseIndex + 3;

                triangles[triangleCount++] = baseIndex;
                triangles[triangleCount++] = baseIndex + 3;
                triangles[triangleCount++] = baseIndex + 2;
            }

            // Create cone
            int coneStartIndex = vertexCount;

            // The cone ring sits at the stem top with the wider coneRadius. With 16 segments the
            // stem uses indices 0 to 33, the ring 34 to 50 and the apex 51.
            for (int i = 0; i <= segments; i++)
            {
                float angle = (float)i / segments * Mathf.PI * 2f;
                float x = Mathf.Cos(angle) * coneRadius;
                float z = Mathf.Sin(angle) * coneRadius;

                vertices[vertexCount++] = new Vector3(x, stemLength, z);
            }

            int apexIndex = vertexCount;
            vertices[vertexCount++] = new Vector3(0, stemLength + coneLength, 0);

            // Create cone triangles
            for (int i = 0; i < segments; i++)
            {
                // Only a fan to the apex is built, so neither the cone base nor the stem ends are
                // capped.
                triangles[triangleCount++] = coneStartIndex + i;
                triangles[triangleCount++] = apexIndex;
                triangles[triangleCount++] = coneStartIndex + i + 1;
            }

            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            return mesh;
        }

        /// <summary>
        /// The square lies in the XZ plane, from the origin to size along +X and +Z.
        /// </summary>
        public static Mesh CreatePlaneMesh(float size = 0.35f)
        {
            Mesh mesh = new Mesh();

            Vector3[] vertices = new Vector3[] {
                new Vector3(0, 0, 0),
                new Vector3(size, 0, 0),
                new Vector3(size, 0, size),
                new Vector3(0, 0, size)
            };

            // The last two triangles repeat the first two with reversed winding, giving faces
            // toward both sides.
            int[] triangles = new int[] {
                0, 2, 1,
                0, 3, 2,
                0, 1, 2,
                0, 2, 3
            };

            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            return mesh;
        }

        /// <summary>
        /// The ring circles the Y axis at radius with tube radius thickness. The defaults give 49 ×
        /// 13 = 637 vertices and 48 × 12 × 6 = 3456 triangle indices.
        /// </summary>
        public static Mesh CreateTorusMesh(float radius = 1.2f, float thickness = 0.025f,
            int segments = 48, int tubeSegments = 12)
        {
            Mesh mesh = new Mesh();
            Vector3[] vertices = new Vector3[(segments + 1) * (tubeSegments + 1)];
            int[] triangles = new int[segments * tubeSegments * 6];

            int vertIndex = 0;

            // Generate torus vertices
            for (int i = 0; i <= segments; i++)
            {
                float theta = (float)i / segments * Mathf.PI * 2;
                Vector3 circleCenter = new Vector3(
                    Mathf.Cos(theta) * radius,
                    0,
                    Mathf.Sin(theta) * radius
                );

                for (int j = 0; j <= tubeSegments; j++)
                {
                    float phi = (float)j / tubeSegments * Mathf.PI * 2;
                    // surfacePoint is a unit vector mixing the outward radial direction, scaled by
                    // cos(phi), with +Y, scaled by sin(phi). The inclusive loop bounds duplicate
                    // the seam ring and column.
                    Vector3 surfacePoint = new Vector3(
                        Mathf.Cos(theta) * Mathf.Cos(phi),
                        Mathf.Sin(phi),
                        Mathf.Sin(theta) * Mathf.Cos(phi)
                    );

                    vertices[vertIndex++] = circleCenter + surfacePoint * thickness;
                }
            }

            // Generate triangles
            int triangleIndex = 0;
            for (int i = 0; i < segments; i++)
            {
                for (int j = 0; j < tubeSegments; j++)
                {
                    // Each ring holds tubeSegments + 1 vertices, so with 12 tube segments vertex
                    // (i = 1, j = 0) is 13 and its next-ring neighbour is 26.
                    int startVertexCurrent = i * (tubeSegments + 1) + j;
                    int startVertexNext = (i + 1) * (tubeSegments + 1) + j;

                    triangles[triangleIndex++] = startVertexCurrent;
                    triangles[triangleIndex++] = startVertexNext;
                    triangles[triangleIndex++] = startVertexNext + 1;

                    triangles[triangleIndex++] = startVertexCurrent;
                    triangles[triangleIndex++] = startVertexNext + 1;
                    triangles[triangleIndex++] = startVertexCurrent + 1;
                }
            }

            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            return mesh;
        }

        /// <summary>
        /// No mesh is built here; Unity's built-in cube asset is loaded by name.
        /// </summary>
        public static Mesh CreateCubeMesh()
        {
            return Resources.GetBuiltinResource<Mesh>("Cube.fbx");
        }

        /// <summary>
        /// Three boxes centred on the origin, each 1 unit along one axis and 0.2 on the others,
        /// form an overlapping cross of 72 vertices and 108 indices.
        /// </summary>
        public static Mesh CreateSpaceAnchorMesh()
        {
            Mesh mesh = new Mesh
            {
                name = "SpaceAnchor_1m"
            };

            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();

            // X
            AddBox(Vector3.zero, new Vector3(1f, 0.2f, 0.2f), ref vertices, ref normals, ref uvs, ref triangles);
            // Y
            AddBox(Vector3.zero, new Vector3(0.2f, 1f, 0.2f), ref vertices, ref normals, ref uvs, ref triangles);
            // Z
            AddBox(Vector3.zero, new Vector3(0.2f, 0.2f, 1f), ref vertices, ref normals, ref uvs, ref triangles);

            // Normals come from AddQuad, so RecalculateNormals is not called.
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void AddBox(Vector3 center, Vector3 size,
                                   ref List<Vector3> vertices, ref List<Vector3> normals,
                                   ref List<Vector2> uvs, ref List<int> triangles)
        {
            // The X bar's size (1, 0.2, 0.2) gives corners at ±0.5 on X and ±0.1 on Y and Z.
            float x = size.x * 0.5f;
            float y = size.y * 0.5f;
            float z = size.z * 0.5f;

            // Corners 0 to 3 lie at -Z and 4 to 7 at +Z, each set ordered (-x,-y), (x,-y), (x,y),
            // (-x,y).
            Vector3[] p =
            {
                center + new Vector3(-x,-y,-z), center + new Vector3(x,-y,-z),
                center + new Vector3(x,y,-z),  center + new Vector3(-x,y,-z),
                center + new Vector3(-x,-y,z),  center + new Vector3(x,-y,z),
                center + new Vector3(x,y,z),   center + new Vector3(-x,y,z)
            };

            // 6 faces totaling 24 vertices
            AddQuad(4, 5, 6, 7, Vector3.forward, ref vertices, ref normals, ref uvs, ref triangles); // +Z
            AddQuad(1, 0, 3, 2, Vector3.back, ref vertices, ref normals, ref uvs, ref triangles); // –Z
            AddQuad(3, 2, 6, 7, Vector3.up, ref vertices, ref normals, ref uvs, ref triangles); // +Y
            AddQuad(4, 5, 1, 0, Vector3.down, ref vertices, ref normals, ref uvs, ref triangles); // –Y
            AddQuad(5, 1, 2, 6, Vector3.right, ref vertices, ref normals, ref uvs, ref triangles); // +X
            AddQuad(0, 4, 7, 3, Vector3.left, ref vertices, ref normals, ref uvs, ref triangles); // –X

            void AddQuad(int i0, int i1, int i2, int i3, Vector3 n,
                         ref List<Vector3> v, ref List<Vector3> normals,
                         ref List<Vector2> uvs, ref List<int> t)
            {
                // Each face gets four fresh vertices rather than shared corners, so it keeps its
                // own flat normal and a full 0-to-1 UV square.
                int startVertex = v.Count;
                v.Add(p[i0]); v.Add(p[i1]); v.Add(p[i2]); v.Add(p[i3]);
                normals.Add(n); normals.Add(n); normals.Add(n); normals.Add(n);

                uvs.Add(new Vector2(0, 0)); uvs.Add(new Vector2(1, 0));
                uvs.Add(new Vector2(1, 1)); uvs.Add(new Vector2(0, 1));

                t.Add(startVertex); t.Add(startVertex + 2); t.Add(startVertex + 1);
                t.Add(startVertex); t.Add(startVertex + 3); t.Add(startVertex + 2);
            }
        }


    }
}
