// Replacement for ObjExporter and ObjImporter, mesh-to-file helpers from outside the project: a mesh
// as Wavefront OBJ text ("v", "vn", "vt" lines and "f a/a/a b/b/b c/c/c" triangles, one vertex,
// normal and uv per index), written and read back.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public static class ObjExporter
{
    public static void MeshToFile(MeshFilter meshFilter, string path)
    {
        Mesh mesh = meshFilter.mesh;
        StringBuilder text = new StringBuilder("g " + meshFilter.name + "\n");
        foreach (Vector3 v in mesh.vertices) text.Append(Line("v", v.x, v.y, v.z));
        foreach (Vector3 n in mesh.normals) text.Append(Line("vn", n.x, n.y, n.z));
        foreach (Vector2 t in mesh.uv) text.Append(Line("vt", t.x, t.y));
        for (int i = 0; i + 2 < mesh.triangles.Length; i += 3)
        {
            text.Append("f " + string.Join(" ", mesh.triangles.Skip(i).Take(3).Select(t => (t + 1) + "/" + (t + 1) + "/" + (t + 1)).ToArray()) + "\n");
        }
        File.WriteAllText(path, text.ToString());
    }

    private static string Line(string key, params float[] values)
    {
        return key + " " + string.Join(" ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)).ToArray()) + "\n";
    }
}

public static class ObjImporter
{
    public static Mesh ImportFile(string path)
    {
        List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
        List<Vector2> uv = new List<Vector2>();
        List<int> triangles = new List<int>();
        Mesh mesh = new Mesh();
        foreach (string line in File.ReadAllLines(path))
        {
            string[] words = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            float[] n = words[0] == "g" ? null : words.Skip(1).Select(w => float.Parse(w.Split('/')[0], CultureInfo.InvariantCulture)).ToArray();
            switch (words[0])
            {
                case "g": mesh.name = words.Length > 1 ? words[1] : ""; break;
                case "v": vertices.Add(new Vector3(n[0], n[1], n[2])); break;
                case "vn": normals.Add(new Vector3(n[0], n[1], n[2])); break;
                case "vt": uv.Add(new Vector2(n[0], n[1])); break;
                case "f": triangles.AddRange(n.Take(3).Select(i => (int)i - 1)); break;
            }
        }
        mesh.vertices = vertices.ToArray();
        mesh.normals = normals.ToArray();
        mesh.uv = uv.ToArray();
        mesh.triangles = triangles.ToArray();
        return mesh;
    }
}
