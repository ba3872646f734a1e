/*
 * Reads an OBJ text resource line by line, collecting positions, uvs and normals, then turns each
 * face corner into a Unity vertex and each face into triangles in its material's list. Corners are
 * deduplicated by their exact index text, and polygons are split into a fan with reversed winding.
 * x is negated on positions and normals to convert OBJ's right-handed axes to Unity's left-handed
 * ones. Load opens the embedded stream and passes it to Parse.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace WinterSled;

/// <summary>
/// Embedded Wavefront OBJ -> Unity mesh, y-up, one submesh per material. Vertices are
/// shared only where position, uv and normal indices all match, since a Unity mesh has
/// one index per vertex.
/// </summary>
internal static class ObjMesh
{
    public static Mesh Load(string resourceName, out List<string> materials)
    {
        // Throws FileNotFoundException when no resource in this assembly has that name.
        using var stream = typeof(ObjMesh).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new FileNotFoundException("embedded resource missing", resourceName);
        using var reader = new StreamReader(stream);
        return Parse(reader, resourceName, out materials);
    }

    private static Mesh Parse(TextReader reader, string name, out List<string> materials)
    {
        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var normals = new List<Vector3>();
        var vertPos = new List<Vector3>();
        var vertUv = new List<Vector2>();
        var vertNormal = new List<Vector3>();
        // Keyed by the raw corner token, so 3/5/2 and 3//2 become separate vertices even though
        // they share a position.
        var cache = new Dictionary<string, int>();
        var subMeshes = new List<List<int>>();
        materials = new List<string>();
        // Triangle list for the active material. It stays null until a usemtl line or the first
        // face.
        List<int> current = null;

        string line;
        while ((line = reader.ReadLine()) != null)
        {
            var parts = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) continue;
            switch (parts[0])
            {
                case "v":
                    positions.Add(new Vector3(-F(parts[1]), F(parts[2]), F(parts[3])));
                    break;
                case "vt":
                    uvs.Add(new Vector2(F(parts[1]), F(parts[2])));
                    break;
                case "vn":
                    normals.Add(new Vector3(-F(parts[1]), F(parts[2]), F(parts[3])));
                    break;
                case "usemtl":
                    int index = materials.IndexOf(parts[1]);
                    // A repeated usemtl name reuses its submesh, so all faces of one material end
                    // up in one submesh wherever they appear in the file.
                    if (index < 0) { materials.Add(parts[1]); subMeshes.Add(new List<int>()); index = materials.Count - 1; }
                    current = subMeshes[index];
                    break;
                case "f":
                    // Faces that come before any usemtl line go into a submesh named default.
                    if (current == null) { materials.Add("default"); current = new List<int>(); subMeshes.Add(current); }
                    var corner = new int[parts.Length - 1];
                    for (int i = 1; i < parts.Length; i++)
                    {
                        if (!cache.TryGetValue(parts[i], out int idx))
                        {
                            var indices = parts[i].Split('/');
                            idx = vertPos.Count;
                            // OBJ indices count from 1. A corner with no uv gets zero, and one
                            // with no normal points straight up.
                            vertPos.Add(positions[int.Parse(indices[0]) - 1]);
                            vertUv.Add(indices.Length > 1 && indices[1].Length > 0 ? uvs[int.Parse(indices[1]) - 1] : Vector2.zero);
                            vertNormal.Add(indices.Length > 2 && indices[2].Length > 0 ? normals[int.Parse(indices[2]) - 1] : Vector3.up);
                            cache[parts[i]] = idx;
                        }
                        corner[i - 1] = idx;
                    }
                    // Example: a quad with corners a, b, c, d gives triangles (a, c, b) and (a, d,
                    // c). A triangle gives one, and fewer than three corners give none.
                    for (int i = 1; i + 1 < corner.Length; i++)
                    {
                        // OBJ faces are counter-clockwise, Unity wants clockwise.
                        current.Add(corner[0]);
                        current.Add(corner[i + 1]);
                        current.Add(corner[i]);
                    }
                    break;
            }
        }

        var mesh = new Mesh { name = name };
        // 16-bit indices reach only 65,535, so larger meshes switch to 32-bit indices.
        if (vertPos.Count > 65_000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        mesh.SetVertices(vertPos);
        mesh.SetUVs(0, vertUv);
        mesh.SetNormals(vertNormal);
        mesh.subMeshCount = subMeshes.Count;
        for (int i = 0; i < subMeshes.Count; i++) mesh.SetTriangles(subMeshes[i], i);
        mesh.RecalculateBounds();
        // Tangents are derived from the uvs and normals, so they must be set first.
        mesh.RecalculateTangents();
        return mesh;
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
}
