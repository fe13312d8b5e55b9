/*
 * `Load` reads the whole file, then chooses the binary or ASCII parser by checking the size.
 * Either parser returns a flat list with three positions per triangle. That list becomes one
 * material group and one layer, both keyed by `LayerKey`.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using BelroTia.Rendering;

namespace BelroTia.Loading;

/// <summary>
/// STL carries no materials; a whole file takes one material, chosen under
/// a single layer key. Each triangle gets its own vertices and a flat face
/// normal.
/// </summary>
public static class StlLoader
{
    /// <summary>
    /// This string is the key looked up in `choices` and also both the path and the name of the
    /// single layer returned.
    /// </summary>
    public const string LayerKey = "Model";

    public static LoadedModel Load(
        string path, IReadOnlyDictionary<string, MaterialSpec> choices)
    {
        var bytes = File.ReadAllBytes(path);
        List<Vector3> positions = IsBinary(bytes)
            ? ReadBinary(bytes)
            : ReadAscii(System.Text.Encoding.ASCII.GetString(bytes));
        if (positions.Count == 0)
            throw new InvalidDataException("No triangles were found in this .stl file.");

        // With no choice under `LayerKey`, the model is gold with no purity.
        var spec = choices.TryGetValue(LayerKey, out MaterialSpec chosen)
            ? chosen
            : new MaterialSpec(MaterialKind.Gold, null);

        var group = new MaterialGeometry(spec);
        // The `i + 2` bound skips a trailing incomplete triple. `Count / 3` rounds down the same
        // way, so the triangle count matches.
        for (int i = 0; i + 2 < positions.Count; i += 3)
        {
            var a = positions[i];
            var b = positions[i + 1];
            var c = positions[i + 2];
            var normal = Vector3.Cross(b - a, c - a);
            // A degenerate triangle, one with zero area, gets +Z as its normal so that `Normalize`
            // never divides by zero.
            normal = normal.LengthSquared() > 0 ? Vector3.Normalize(normal) : Vector3.UnitZ;
            int start = group.Positions.Count;
            group.Positions.Add(a); group.Positions.Add(b); group.Positions.Add(c);
            group.Normals.Add(normal); group.Normals.Add(normal); group.Normals.Add(normal);
            group.Indices.Add(start); group.Indices.Add(start + 1); group.Indices.Add(start + 2);
        }

        return new LoadedModel(
            groups: [group],
            layers: [new LoadedLayer(LayerKey, LayerKey, spec)],
            triangleCount: positions.Count / 3,
            surfacesWithoutMeshes: 0);
    }

    /// <summary>
    /// A binary file is an 80-byte header, a 4-byte triangle count, then 50 bytes per triangle, so
    /// its length must match exactly. For example, 2 triangles make 184 bytes. Any other length is
    /// parsed as ASCII. The `ulong` product keeps a huge count from overflowing.
    /// </summary>
    private static bool IsBinary(byte[] bytes)
    {
        if (bytes.Length < 84) return false;
        uint triangles = BitConverter.ToUInt32(bytes, 80);
        return (long)(84 + (ulong)triangles * 50) == bytes.Length;
    }

    private static List<Vector3> ReadBinary(byte[] bytes)
    {
        // The size check in `IsBinary` has already guaranteed that every record read here lies
        // inside the array.
        uint count = BitConverter.ToUInt32(bytes, 80);
        var result = new List<Vector3>((int)count * 3);
        for (int t = 0; t < count; t++)
        {
            // Each record holds a 12-byte normal, three 12-byte vertices and 2 trailing bytes. The
            // stored normal is ignored, because `Load` computes its own.
            int offset = 84 + t * 50 + 12; // skip the 12-byte normal
            for (int v = 0; v < 3; v++, offset += 12)
                result.Add(new Vector3(
                    BitConverter.ToSingle(bytes, offset),
                    BitConverter.ToSingle(bytes, offset + 4),
                    BitConverter.ToSingle(bytes, offset + 8)));
        }
        return result;
    }

    /// <summary>
    /// Only `vertex` lines are read, and their order alone forms the triangles. `Trim` removes a
    /// `\r` left by Windows line endings. The invariant culture parses `.` as the decimal point. A
    /// line with fewer than three numbers, or one that fails to parse, is skipped.
    /// </summary>
    private static List<Vector3> ReadAscii(string text)
    {
        var result = new List<Vector3>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith("vertex", StringComparison.OrdinalIgnoreCase)) continue;
            var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 4
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                && float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                result.Add(new Vector3(x, y, z));
        }
        return result;
    }
}
