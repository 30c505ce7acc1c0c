using UnityEngine;

namespace ZalraFen;

/// <summary>
/// The ball's mesh and texture, made in code once and shared.
/// </summary>
internal static class Assets
{
    private static Mesh? ballMesh;
    private static Texture2D? ballTexture;

    /// <summary>
    /// A UV sphere of radius 0.5, so its width is 1.
    /// </summary>
    public static Mesh BallMesh => ballMesh ??= Sphere(12, 24);

    /// <summary>
    /// The ball's art is missing: a plain light-grey placeholder.
    /// </summary>
    public static Texture2D BallTexture => ballTexture ??= Plain("HSB_SteelBall", new Color(0.8f, 0.8f, 0.82f));

    /// <summary>
    /// A small texture of one colour.
    /// </summary>
    internal static Texture2D Plain(string name, Color colour)
    {
        var t = new Texture2D(4, 4) { name = name };
        for (var x = 0; x < 4; x++)
            for (var y = 0; y < 4; y++) t.SetPixel(x, y, colour);
        t.Apply();
        return t;
    }

    /// <summary>
    /// Rings from the top pole down; each ring repeats its first vertex at u = 1 so the texture
    /// wraps without a seam. Triangles wind clockwise seen from outside.
    /// </summary>
    private static Mesh Sphere(int rings, int segments)
    {
        int row = segments + 1;
        var vertices = new Vector3[(rings + 1) * row];
        var normals = new Vector3[vertices.Length];
        var uv = new Vector2[vertices.Length];
        var triangles = new int[rings * segments * 6];
        for (int i = 0, k = 0; i <= rings; i++)
        {
            float theta = Mathf.PI * i / rings;
            for (var j = 0; j <= segments; j++)
            {
                float phi = 2f * Mathf.PI * j / segments;
                var n = new Vector3(Mathf.Sin(theta) * Mathf.Cos(phi), Mathf.Cos(theta), Mathf.Sin(theta) * Mathf.Sin(phi));
                var a = i * row + j;
                normals[a] = n;
                vertices[a] = n * 0.5f;
                uv[a] = new Vector2((float)j / segments, 1f - (float)i / rings);
                if (i == rings || j == segments) continue;
                triangles[k++] = a; triangles[k++] = a + 1; triangles[k++] = a + row;
                triangles[k++] = a + row; triangles[k++] = a + 1; triangles[k++] = a + row + 1;
            }
        }
        var mesh = new Mesh { name = "HSB_BallMesh", vertices = vertices, normals = normals, uv = uv, triangles = triangles };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// A copy of baseMaterial with texture in every texture slot and the given metallic and smoothness
    /// where the shader has them.
    /// </summary>
    public static Material Retexture(Material baseMaterial, Texture texture, float metallic, float smoothness)
    {
        var m = new Material(baseMaterial);
        foreach (var p in m.GetTexturePropertyNames()) m.SetTexture(p, texture);
        if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
        foreach (var p in new[] { "_Smoothness", "_Glossiness" })
            if (m.HasProperty(p)) m.SetFloat(p, smoothness);
        return m;
    }
}
