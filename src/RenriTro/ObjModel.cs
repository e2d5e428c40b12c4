/*
 * Loads a statue model by name and turns it into a Unity mesh. Load strips the name to a bare file
 * name and returns a cached mesh when one is still alive. Otherwise it searches Folders in order,
 * taking a .vsm before an .obj within each folder. The file goes to ReadVsm for binary data or to
 * Parse for OBJ text. The result is cached under the bare name; a null result is stored too, but
 * it is retried on the next call. Exceptions from reading are logged and return null without
 * caching.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace RenriTro
{
    /// <summary>
    /// Reads a custom statue model (.vsm binary or .obj text) and builds a Unity mesh.
    ///
    /// OBJ data is converted to Valheim's handedness: positions [-x, y, z], normals [-x, y, z]
    /// and every triangle winding reversed.
    ///
    /// Only render meshes are built here: no MeshCollider, no physics body.
    /// </summary>
    internal static class ObjModel
    {
        /// <summary>Whether the configured creature names an OBJ model file.</summary>
        internal static bool IsObj(string creature)
        {
            // Trimmed and compared case-insensitively, so " Foo.OBJ" counts as an OBJ model.
            return creature != null && creature.Trim().EndsWith(".obj", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Where the custom model files live, in search order: the mod folder's models folder,
        /// the mod folder itself, then BepInEx/config/RenriTro/models.
        /// </summary>
        internal static IEnumerable<string> Folders()
        {
            // The directory of the plugin's own assembly file.
            string here = Path.GetDirectoryName(Plugin.Instance.Info.Location);
            yield return Path.Combine(here, "models");
            yield return here;
            // Under BepInEx/config, so a model swap is a file drop with no DLL build.
            yield return Path.Combine(Path.Combine(Paths.ConfigPath, "RenriTro"), "models");
        }

        /// <summary>
        /// Case-insensitive, so "Foo" and "foo" share one entry.
        /// </summary>
        private static readonly Dictionary<string, Mesh> s_cache =
            new Dictionary<string, Mesh>(StringComparer.OrdinalIgnoreCase);

        /// <summary>A parsed statue mesh, or null (logged) when the file is missing or unreadable.</summary>
        internal static Mesh Load(string creature)
        {
            // Only the file name is kept, and a trailing ".obj" is cut. For example, "
            // models/Foo.OBJ " becomes "Foo", the same key as plain "Foo".
            string name = Path.GetFileName(creature.Trim());
            if (name.EndsWith(".obj", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - 4);
            }
            Mesh mesh;
            // The mesh != null test also catches cached null entries from earlier failed parses,
            // so those are looked up again.
            if (s_cache.TryGetValue(name, out mesh) && mesh != null)
            {
                return mesh;
            }
            string path = null;
            // Within one folder a .vsm wins over an .obj. An .obj in an earlier folder still beats
            // a .vsm in a later one.
            foreach (string folder in Folders())
            {
                string vsm = Path.Combine(folder, name + ".vsm");
                if (File.Exists(vsm))
                {
                    path = vsm;
                    break;
                }
                string candidate = Path.Combine(folder, name + ".obj");
                if (File.Exists(candidate))
                {
                    path = candidate;
                    break;
                }
            }
            if (path == null)
            {
                Plugin.Warn("model " + name + " not found as .vsm or .obj (looked in the mod's models folder and BepInEx/config/RenriTro/models).");
                return null;
            }
            try
            {
                mesh = path.EndsWith(".vsm", StringComparison.OrdinalIgnoreCase)
                    ? ReadVsm(File.ReadAllBytes(path), name)
                    : Parse(File.ReadAllLines(path), name);
            }
            catch (Exception error)
            {
                Plugin.Warn("model " + Path.GetFileName(path) + " could not be read: " + error.Message);
                return null;
            }
            if (mesh != null)
            {
                // triangles holds three indices per triangle, and the height is the bounds' Y
                // size.
                Plugin.Note("model " + Path.GetFileName(path) + ": " + mesh.vertexCount + " vertices, " + (mesh.triangles.Length / 3) + " triangles, " + mesh.bounds.size.y.ToString("0.00", CultureInfo.InvariantCulture) + " m tall.");
            }
            s_cache[name] = mesh;
            return mesh;
        }

        private static Mesh Parse(string[] lines, string name)
        {
            List<Vector3> positions = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> vertexNormals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> indices = new List<int>();
            char[] space = new char[] { ' ', '\t' };
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Skips blank and comment lines. Keywords other than v, vn and f (such as vt, o or
                // usemtl) fall through all branches and are ignored.
                if (line.Length < 2 || line[0] == '#')
                {
                    continue;
                }
                string[] parts = line.Split(space, StringSplitOptions.RemoveEmptyEntries);
                if (parts[0] == "v" && parts.Length >= 4)
                {
                    // X is negated to switch handedness. The winding reversal below keeps faces
                    // pointing outward after this flip.
                    positions.Add(new Vector3(-F(parts[1]), F(parts[2]), F(parts[3])));
                }
                else if (parts[0] == "vn" && parts.Length >= 4)
                {
                    normals.Add(new Vector3(-F(parts[1]), F(parts[2]), F(parts[3])));
                }
                else if (parts[0] == "f" && parts.Length >= 4)
                {
                    // Faces: fan-triangulate, reverse every winding, one render vertex per
                    // corner. Corners without a normal use the face's geometric normal, and UVs
                    // are projected along the face's dominant axis.
                    int corners = parts.Length - 1;
                    int[] p = new int[corners];
                    int[] n = new int[corners];
                    for (int i = 0; i < corners; i++)
                    {
                        // Accepts "p", "p/t", "p/t/n" and "p//n". The texture index is read past,
                        // and a normal is used only when the third field is non-empty.
                        string[] pn = parts[i + 1].Split('/');
                        // Idx checks against the counts read so far, so a face may refer only to
                        // vertices defined above it.
                        p[i] = Idx(pn[0], positions.Count);
                        n[i] = pn.Length >= 3 && pn[2].Length > 0 ? Idx(pn[2], normals.Count) : -1;
                    }
                    // Fan triangulation. For a quad the triangles are (0,2,1) and (0,3,2), each
                    // the reverse of OBJ's (0,1,2) order.
                    for (int t = 1; t + 1 < corners; t++)
                    {
                        int[] wound = { 0, t + 1, t };
                        Vector3 a = positions[p[wound[0]]];
                        Vector3 b = positions[p[wound[1]]];
                        Vector3 c = positions[p[wound[2]]];
                        Vector3 geometric = Vector3.Cross(b - a, c - a);
                        // Cross products this small are treated as zero area. Dropping them also
                        // keeps Normalize from dividing by almost nothing.
                        if (geometric.sqrMagnitude < 1e-14f)
                        {
                            continue; // degenerate sliver
                        }
                        geometric.Normalize();
                        Vector3 axes = new Vector3(Mathf.Abs(geometric.x), Mathf.Abs(geometric.y), Mathf.Abs(geometric.z));
                        foreach (int corner in wound)
                        {
                            Vector3 position = positions[p[corner]];
                            Vector3 normal = n[corner] >= 0 ? normals[n[corner]] : geometric;
                            // Corners are never shared, so the vertex count is always three times
                            // the triangle count.
                            indices.Add(vertices.Count);
                            vertices.Add(position);
                            vertexNormals.Add(normal);
                            // Projects onto the plane facing the normal's largest component:
                            // Y-dominant uses (x,z), X-dominant uses (z,y), otherwise (x,y). Ties
                            // go to Y, then X. UVs are in model units, so textures tile once per
                            // unit.
                            uvs.Add(axes.y >= axes.x && axes.y >= axes.z ? new Vector2(position.x, position.z)
                                : axes.x >= axes.z ? new Vector2(position.z, position.y) : new Vector2(position.x, position.y));
                        }
                    }
                }
            }
            // A file with no usable face yields null, which Load caches but retries.
            if (indices.Count == 0)
            {
                return null;
            }
            Mesh mesh = new Mesh();
            mesh.name = "statue_obj_" + name;
            // Above 65000 vertices, 16-bit indices (maximum 65535) would overflow, so 32-bit ones
            // are used.
            if (vertices.Count > 65000)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            mesh.SetVertices(vertices);
            mesh.SetNormals(vertexNormals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(indices, 0);
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }

        // VSM1 layout, little-endian: header (magic, flags, position count, index count),
        // positions, optional int16 normals, optional uvs, 16- or 32-bit indices.
        internal static Mesh ReadVsm(byte[] b, string name)
        {
            // Rejects anything shorter than the 16-byte header or with the wrong four-byte magic.
            if (b.Length < 16 || b[0] != 0x56 || b[1] != 0x53 || b[2] != 0x4D || b[3] != 0x31)
            {
                throw new FormatException("not a VSM1 mesh");
            }
            uint flags = BitConverter.ToUInt32(b, 4);
            int positionCount = (int)BitConverter.ToUInt32(b, 8);
            int indexCount = (int)BitConverter.ToUInt32(b, 12);
            // Flag bit 1 means UVs, bit 2 means normals, and bit 4 means 32-bit indices.
            bool hasUv = (flags & 1u) != 0u, hasNormals = (flags & 2u) != 0u, wide = (flags & 4u) != 0u;
            // For 4 positions and 6 narrow indices with normals and UVs: 16 + 48 + 24 + 32 + 12 =
            // 132 bytes. The file must be exactly that long.
            long expected = 16L + 12L * positionCount + (hasNormals ? 6L * positionCount : 0L)
                + (hasUv ? 8L * positionCount : 0L) + (wide ? 4L : 2L) * indexCount;
            // A count above int.MaxValue turns negative in the casts above and is rejected here,
            // as is an index count that is not a whole number of triangles.
            if (positionCount <= 0 || indexCount <= 0 || indexCount % 3 != 0 || expected != b.Length)
            {
                throw new FormatException("VSM1 size mismatch");
            }
            // The read cursor starts after the header and advances section by section in layout
            // order.
            int p = 16;
            Vector3[] positions = new Vector3[positionCount];
            for (int i = 0; i < positionCount; i++, p += 12)
            {
                positions[i] = new Vector3(BitConverter.ToSingle(b, p), BitConverter.ToSingle(b, p + 4), BitConverter.ToSingle(b, p + 8));
            }
            Vector3[] normals = null;
            if (hasNormals)
            {
                normals = new Vector3[positionCount];
                for (int i = 0; i < positionCount; i++, p += 6)
                {
                    // The int16 components are only a direction; normalizing makes their scale
                    // irrelevant.
                    normals[i] = new Vector3(BitConverter.ToInt16(b, p), BitConverter.ToInt16(b, p + 2), BitConverter.ToInt16(b, p + 4)).normalized;
                }
            }
            Vector2[] uvs = null;
            if (hasUv)
            {
                uvs = new Vector2[positionCount];
                for (int i = 0; i < positionCount; i++, p += 8)
                {
                    uvs[i] = new Vector2(BitConverter.ToSingle(b, p), BitConverter.ToSingle(b, p + 4));
                }
            }
            int[] indices = new int[indexCount];
            for (int i = 0; i < indexCount; i++, p += wide ? 4 : 2)
            {
                indices[i] = (int)(wide ? BitConverter.ToUInt32(b, p) : BitConverter.ToUInt16(b, p));
                // The negative test catches 32-bit values above int.MaxValue that wrapped in the
                // cast.
                if (indices[i] < 0 || indices[i] >= positionCount)
                {
                    throw new FormatException("VSM1 index out of range");
                }
            }
            Mesh mesh = new Mesh();
            mesh.name = "statue_vsm_" + name;
            if (positionCount > 65000)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            // VSM positions and windings are used as stored, with no axis flip or winding reversal
            // as in Parse.
            mesh.vertices = positions;
            if (normals != null)
            {
                mesh.normals = normals;
            }
            if (uvs != null)
            {
                mesh.uv = uvs;
            }
            mesh.triangles = indices;
            // Normals are computed from the triangles only when the file has none.
            if (normals == null)
            {
                mesh.RecalculateNormals();
            }
            mesh.RecalculateBounds();
            // Tangents are derived from UVs, so they are skipped without them.
            if (uvs != null)
            {
                mesh.RecalculateTangents();
            }
            return mesh;
        }

        private static float F(string s)
        {
            // Invariant culture makes "1.5" parse the same on every system locale.
            return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static int Idx(string s, int count)
        {
            int i = int.Parse(s, CultureInfo.InvariantCulture);
            // OBJ indices start at 1, and negative ones count back from the latest entry. With 10
            // entries, "3" gives 2, "-1" gives 9, and "0" gives 10, which is out of range and
            // throws.
            int bound = i > 0 ? i - 1 : count + i;
            if (bound < 0 || bound >= count)
            {
                throw new FormatException("index " + s + " out of range");
            }
            return bound;
        }
    }
}
