using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// A vertical shaft of soft light over a point in the world: a texture's own transparency
/// softens the sides and top, and the whole thing turns to face the camera about its own axis,
/// so it never shows its flat edge.
/// </summary>
internal sealed class LightBeam
{
    /// <summary>
    /// Keyed by both colours so beams with the same pair share one texture.
    /// </summary>
    private static readonly Dictionary<(Color Core, Color Halo), Texture2D> Textures =
        new Dictionary<(Color, Color), Texture2D>();

    private readonly GameObject? _root;
    private readonly Material? _material;
    private readonly Vector3 _at;

    private LightBeam(GameObject? root, Material? material, Vector3 at)
    {
        _root = root;
        _material = material;
        _at = at;
    }

    internal Vector3 At => _at;
    internal bool Alive => _root;

    internal static LightBeam Make(string name, Vector3 at, float height, float width, Color core, Color halo)
    {
        GameObject root = new GameObject(name);
        root.transform.position = at;

        GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // The collider is removed so the beam never blocks movement or hits.
        Object.Destroy(quad.GetComponent<Collider>());
        quad.transform.SetParent(root.transform, false);
        // The quad is centred half its height up, so its bottom edge sits on the given point.
        quad.transform.localPosition = Vector3.up * (height / 2f);
        quad.transform.localScale = new Vector3(width, height, 1f);

        // No shadows cast or received.
        MeshRenderer renderer = quad.GetComponent<MeshRenderer>();
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;

        Shader? shader = Shader.Find("Sprites/Default");
        // If the sprite shader is not found, a copy of the quad's default material is used
        // instead.
        Material material = shader
            ? new Material(shader)
            : new Material(renderer.sharedMaterial);

        // A texture rather than a flat colour, with a warm core against a cooler halo.
        // The material tint stays white so the texture gives the colour.
        material.mainTexture = Texture(core, halo);
        material.color = Color.white;
        // The tint alpha set by SetBrightness multiplies the texture's alpha, fading the whole
        // beam.
        material.renderQueue = 3100; // transparent, flat over everything it covers
        renderer.sharedMaterial = material;

        LightBeam beam = new LightBeam(root, material, at);
        beam.Face();
        return beam;
    }

    /// <summary>Brightness of the tint, 0..1.</summary>
    internal void SetBrightness(float brightness)
    {
        if (_material != null)
        {
            _material.color = new Color(1f, 1f, 1f, Mathf.Clamp01(brightness));
        }
    }

    internal void Face()
    {
        Camera? camera = Utils.GetMainCamera();
        if (!_root || !camera)
        {
            return;
        }

        Vector3 away = camera.transform.position - _at;
        // Only yaw is changed, so the beam stays upright; when the camera is almost straight
        // overhead the previous rotation is kept.
        away.y = 0f;
        if (away.sqrMagnitude > 0.0001f)
        {
            _root.transform.rotation = Quaternion.LookRotation(away);
        }
    }

    internal void Destroy()
    {
        if (_root)
        {
            Object.Destroy(_root);
        }

        // Each beam owns its own material and destroys it here; the shared texture is left in
        // place.
        if (_material)
        {
            Object.Destroy(_material);
        }
    }

    // Shared across every beam of the same colours: only ever read, never mutated.
    private static Texture2D Texture(Color core, Color halo)
    {
        // A cached texture that Unity has since destroyed reads as false and is rebuilt.
        if (Textures.TryGetValue((core, halo), out Texture2D? cached) && cached)
        {
            return cached;
        }

        // Light gathered low and centred.
        const int width = 64;
        const int height = 128;
        Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.HideAndDontSave
        };

        Color[] pixels = new Color[width * height];
        for (int y = 0; y < height; y++)
        {
            // 1 at the bottom, fading fully out by six-tenths of the way up.
            float up = (y + 0.5f) / height;
            // For example, at half height up is 0.5, giving 0.5 / 0.4 clamped to 1; at 0.8 it
            // gives 0.5.
            float vertical = Mathf.Clamp01((1f - up) / 0.4f);

            for (int x = 0; x < width; x++)
            {
                // 0 at the centre, 1 at the edge.
                float across = Mathf.Abs((x + 0.5f) / width - 0.5f) * 2f;
                float coreWeight = Mathf.Exp(-(across * across) / 0.02f);
                // The (1 - across) factor drives the halo to exactly zero at the side edges.
                float haloWeight = Mathf.Exp(-(across * across) / 0.18f) * (1f - across);
                float alpha = Mathf.Clamp01(0.85f * coreWeight + 0.30f * haloWeight) * vertical;

                Color c = Color.Lerp(halo, core, coreWeight);
                c.a = alpha;
                pixels[y * width + x] = c;
            }
        }

        tex.SetPixels(pixels);
        tex.Apply();
        Textures[(core, halo)] = tex;
        return tex;
    }
}
