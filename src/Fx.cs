using System.Collections.Generic;

using UnityEngine;

namespace ZalraFen;

/// <summary>
/// Camera-facing sprite effects and the bounce sound. The sheets are horizontal strips of square
/// frames; their art is missing, so each is a blank one-frame placeholder.
/// </summary>
internal static class Fx
{
    public static readonly Color Gold = new Color(1f, 0.8f, 0.3f);
    public static readonly Color Pale = new Color(0.8f, 0.88f, 1f);

    private static readonly Dictionary<string, Texture2D> sheets = new Dictionary<string, Texture2D>();
    private static readonly Dictionary<(string, Color), Material> materials = new Dictionary<(string, Color), Material>();
    private static readonly Dictionary<(int, int), Mesh> quads = new Dictionary<(int, int), Mesh>();
    private static AudioClip? bounce;

    public static FxSprite Spawn(string sheet, Vector3 position, float size, float fps, float life, Color colour)
        => Spawn(sheet, position, size, fps, life, colour, null, null, false);

    /// <summary>
    /// parent: the sprite is made its child. layerOf: the sprite is drawn on that renderer's layer.
    /// inFront: while following, the sprite sits that renderer's radius toward the camera so the
    /// renderer does not hide it. A life of 0 lasts until the caller destroys it.
    /// </summary>
    public static FxSprite Spawn(string sheet, Vector3 position, float size, float fps, float life, Color colour,
        Transform? parent, Renderer? layerOf, bool inFront)
    {
        if (!sheets.TryGetValue(sheet, out var tex)) sheets[sheet] = tex = Assets.Plain(sheet, Color.white);
        if (!materials.TryGetValue((sheet, colour), out var mat))
        {
            mat = new Material(Shader.Find("Universal Render Pipeline/Particles/Unlit")) { name = "HSB_" + sheet, mainTexture = tex, color = colour };
            materials[(sheet, colour)] = mat;
        }
        var go = new GameObject("HSB_" + sheet);
        if (parent != null) go.transform.SetParent(parent, false);
        if (layerOf != null) go.layer = layerOf.gameObject.layer;
        go.transform.position = position;
        go.transform.localScale = Vector3.one * size;
        var filter = go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        var s = go.AddComponent<FxSprite>();
        s.size = size;
        s.fps = fps;
        s.life = life;
        s.frames = Mathf.Max(1, tex.width / Mathf.Max(1, tex.height));
        s.filter = filter;
        s.front = inFront ? layerOf : null;
        filter.sharedMesh = Quad(0, s.frames);
        return s;
    }

    /// <summary>
    /// A unit quad facing -z showing frame i of n; one shared mesh per frame.
    /// </summary>
    internal static Mesh Quad(int i, int n)
    {
        if (quads.TryGetValue((i, n), out var q)) return q;
        float u0 = (float)i / n, u1 = (float)(i + 1) / n;
        q = new Mesh
        {
            name = "HSB_FxQuad",
            vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) },
            uv = new[] { new Vector2(u0, 0f), new Vector2(u1, 0f), new Vector2(u0, 1f), new Vector2(u1, 1f) },
            triangles = new[] { 0, 3, 1, 3, 0, 2 }
        };
        q.RecalculateNormals();
        q.RecalculateBounds();
        return quads[(i, n)] = q;
    }

    /// <summary>A halo and a rolling lines flash that grow; gold when charged.</summary>
    public static void BurstAt(Vector3 point, float size, bool charged)
    {
        var c = charged ? Gold : Pale;
        Spawn("fx_halo", point, size, 1f, 0.18f, c).endScale = 1.8f;
        var lines = Spawn("fx_lines", point, size * 1.2f, 24f, 0.2f, c);
        lines.endScale = 1.6f;
        lines.roll = Random.Range(0f, 360f);
        lines.rollSpeed = -900f;
    }

    /// <summary>A ring growing fast from a quarter of size to size.</summary>
    public static void WaveAt(Vector3 point, float size, Color colour)
        => Spawn("fx_halo", point, size * 0.25f, 1f, 0.22f, colour).endScale = 4f;

    public static void GoldenAt(Vector3 point, float size, float life)
        => Spawn("fx_halo", point, size, 1f, life, Gold).endScale = 1.3f;

    /// <summary>count gold sparks flying out at up to speed, slowed by drag.</summary>
    public static void Sparks(Vector3 point, int count, float speed)
    {
        for (var i = 0; i < count; i++)
        {
            var s = Spawn("fx_spark", point, 0.05f, 12f, 0.35f, Gold);
            s.velocity = Random.onUnitSphere * (speed * Random.Range(0.5f, 1f));
            s.drag = 3f;
        }
    }

    /// <summary>The bounce sound's art is missing: a silent tenth of a second.</summary>
    public static void PlayBounce(Vector3 point, float volume)
    {
        if (bounce == null)
        {
            bounce = AudioClip.Create("HSB_Bounce", 4410, 1, 44100, false);
            bounce.SetData(new float[4410], 0);
        }
        AudioSource.PlayClipAtPoint(bounce, point, volume * Plugin.Volume.Value);
    }
}

/// <summary>
/// One effect sprite: follows, moves, rolls, grows, faces the camera, runs its sheet and dies
/// at the end of its life.
/// </summary>
internal class FxSprite : MonoBehaviour
{
    public Transform? follow;
    public float roll, rollSpeed, endScale = 1f, drag, size, fps, life, age;
    public Vector3 velocity;
    public int frame, frames = 1;
    public MeshFilter? filter;
    public Renderer? front;

    private void LateUpdate()
    {
        float dt = Time.deltaTime;
        age += dt;
        if (life > 0f && age >= life) { Destroy(gameObject); return; }
        var t = transform;
        var cam = Plugin.ViewCam;
        if (follow != null)
        {
            t.position = follow.position;
            if (front != null && cam != null)
                t.position += (cam.transform.position - follow.position).normalized * front.bounds.extents.x;
        }
        t.position += velocity * dt;
        velocity *= Mathf.Max(0f, 1f - drag * dt);
        roll += rollSpeed * dt;
        t.localScale = Vector3.one * (size * (life > 0f ? Mathf.Lerp(1f, endScale, age / life) : 1f));
        t.rotation = (cam != null ? cam.transform.rotation : Quaternion.identity) * Quaternion.AngleAxis(roll, Vector3.forward);
        var f = frames > 1 ? (int)(age * fps) % frames : 0;
        if (f != frame && filter != null)
        {
            frame = f;
            filter.sharedMesh = Fx.Quad(f, frames);
        }
    }
}
