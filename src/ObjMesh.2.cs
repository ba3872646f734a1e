/*
 * Builds a Unity Mesh from an OBJ text file embedded in the assembly. Load opens the named
 * resource, throws FileNotFoundException if it is absent, and hands a reader to Parse. Parse
 * collects the position, UV and normal pools, then turns each face corner into a mesh vertex and
 * each face into triangles in the index list of the material that is current. The materials list
 * that comes back runs parallel to the submeshes, so material i belongs to submesh i.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace WinterSled.Older;

// Minimal Wavefront OBJ reader for meshes shipped as embedded resources: positions, UVs,
// normals and one submesh per material. X is mirrored for Unity's handedness, so faces are
// wound the other way round.
internal static class ObjMesh
{
    public static Mesh Load(string resourceName, out List<string> materials)
    {
        using (var stream = typeof(ObjMesh).Assembly.GetManifestResourceStream(resourceName))
        {
            if (stream == null)
            {
                throw new FileNotFoundException("embedded resource missing", resourceName);
            }
            using (var reader = new StreamReader(stream))
            {
                return Parse(reader, resourceName, out materials);
            }
        }
    }

    private static Mesh Parse(TextReader reader, string name, out List<string> materials)
    {
        var positions = new List<Vector3>();
        var uvs = new List<Vector2>();
        var normals = new List<Vector3>();
        var vertices = new List<Vector3>();
        var vertexUvs = new List<Vector2>();
        var vertexNormals = new List<Vector3>();
        var vertexIndex = new Dictionary<string, int>();
        var submeshes = new List<List<int>>();
        materials = new List<string>();
        List<int> current = null;

        string line;
        while ((line = reader.ReadLine()) != null)
        {
            // Tokens are split on spaces with empty entries removed, so runs of spaces are
            // harmless and a blank line gives zero parts.
            var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                continue;
            }

            // Keywords not matched here, such as comments, groups or mtllib, fall through and are
            // ignored.
            switch (parts[0])
            {
                case "v":
                    // X is negated here and for normals so that both stay consistent in the
                    // mirrored space.
                    positions.Add(new Vector3(-F(parts[1]), F(parts[2]), F(parts[3])));
                    break;
                case "vt":
                    uvs.Add(new Vector2(F(parts[1]), F(parts[2])));
                    break;
                case "vn":
                    normals.Add(new Vector3(-F(parts[1]), F(parts[2]), F(parts[3])));
                    break;
                case "usemtl":
                {
                    // A material named again later reuses its first submesh, so faces split over
                    // several usemtl blocks of one name end up together.
                    var material = materials.IndexOf(parts[1]);
                    if (material < 0)
                    {
                        materials.Add(parts[1]);
                        submeshes.Add(new List<int>());
                        material = materials.Count - 1;
                    }
                    current = submeshes[material];
                    break;
                }
                case "f":
                {
                    // Faces that come before any usemtl go into a "default" submesh, which is
                    // created only once because current is no longer null afterwards.
                    if (current == null)
                    {
                        materials.Add("default");
                        current = new List<int>();
                        submeshes.Add(current);
                    }

                    // Each distinct v/vt/vn corner becomes one mesh vertex.
                    var face = new int[parts.Length - 1];
                    for (var i = 1; i < parts.Length; ++i)
                    {
                        // The cache key is the whole corner token, so "3/7/2" is reused while
                        // "3//2" becomes a separate vertex.
                        if (!vertexIndex.TryGetValue(parts[i], out var index))
                        {
                            var refs = parts[i].Split('/');
                            index = vertices.Count;
                            // OBJ indices count from 1: the corner "5/2/1" takes positions[4],
                            // uvs[1] and normals[0].
                            vertices.Add(positions[int.Parse(refs[0]) - 1]);
                            // An absent or empty UV reference gives (0, 0), and an absent normal
                            // gives straight up.
                            vertexUvs.Add(refs.Length > 1 && refs[1].Length > 0
                                ? uvs[int.Parse(refs[1]) - 1]
                                : Vector2.zero);
                            vertexNormals.Add(refs.Length > 2 && refs[2].Length > 0
                                ? normals[int.Parse(refs[2]) - 1]
                                : Vector3.up);
                            vertexIndex[parts[i]] = index;
                        }
                        face[i - 1] = index;
                    }

                    // Fan triangulation, reversed winding.
                    for (var i = 1; i + 1 < face.Length; ++i)
                    {
                        // For a quad a,b,c,d this emits (a,c,b) and then (a,d,c); a face with
                        // fewer than three corners emits nothing.
                        current.Add(face[0]);
                        current.Add(face[i + 1]);
                        current.Add(face[i]);
                    }
                    break;
                }
            }
        }

        var mesh = new Mesh { name = name };
        // 16-bit indices hold only up to 65535, so larger meshes switch to 32-bit, and that switch
        // has to come before the triangles are set.
        if (vertices.Count > 65000)
        {
            mesh.indexFormat = IndexFormat.UInt32;
        }
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, vertexUvs);
        mesh.SetNormals(vertexNormals);
        // The submesh count is set first so that every index i passed to SetTriangles is valid.
        mesh.subMeshCount = submeshes.Count;
        for (var i = 0; i < submeshes.Count; ++i)
        {
            mesh.SetTriangles(submeshes[i], i);
        }
        mesh.RecalculateBounds();
        // Tangents are derived from the normals and UVs that were already set above.
        mesh.RecalculateTangents();
        return mesh;
    }

    private static float F(string s)
    {
        // The invariant culture makes "0.5" parse the same on any system locale.
        return float.Parse(s, CultureInfo.InvariantCulture);
    }
}
