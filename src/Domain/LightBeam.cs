using System.Collections.Generic;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// A vertical stripe of light turned toward the camera: a narrow core inside a
/// softer halo, fading out toward the top.
/// </summary>
internal sealed class LightBeam
{
    private readonly GameObject _root;
    private readonly Material _material;
    private readonly Vector3 _at;

    private LightBeam(GameObject root, Material material, Vector3 at)
    {
        _root = root;
        _material = material;
        _at = at;
    }

    internal Vector3 At => _at;

    internal static LightBeam Make(string name, Vector3 at, float height, float width,
        Color core, Color halo)
    {
        GameObject root = new(name);
        root.transform.position = at;
        GameObject stripe = GameObject.CreatePrimitive(PrimitiveType.Quad);
        // The stripe is only for looks, so it must not block or be hit.
        Object.Destroy(stripe.GetComponent<Collider>());
        stripe.transform.SetParent(root.transform, false);
        // The stripe is raised half its height so it stands on the given point.
        stripe.transform.localPosition = Vector3.up * (height / 2f);
        stripe.transform.localScale = new Vector3(width, height, 1f);
        MeshRenderer renderer = stripe.GetComponent<MeshRenderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        Shader shader = Shader.Find("Sprites/Default");
        // Each beam owns its material, so brightness is set per beam. If the shader is missing, it
        // copies the quad's default material.
        Material material = shader
            ? new Material(shader)
            : new Material(renderer.sharedMaterial);
        material.mainTexture = Texture(core, halo);
        material.color = Color.white;
        material.renderQueue = 3100;
        renderer.sharedMaterial = material;
        LightBeam result = new(root, material, at);
        result.Face();
        return result;
    }

    internal bool Alive => _root;

    /// <summary>Fades the whole beam; the brightness is clamped to 0..1.</summary>
    internal void SetBrightness(float brightness)
    {
        // Alpha here multiplies the texture's own alpha.
        if (_material) _material.color = new Color(1f, 1f, 1f, Mathf.Clamp01(brightness));
    }

    /// <summary>Turns the stripe to face the camera around the vertical axis.</summary>
    internal void Face()
    {
        Camera camera = Utils.GetMainCamera();
        if (!_root || !camera) return;
        Vector3 away = camera.transform.position - _at;
        away.y = 0f;
        // This avoids LookRotation of a zero vector when the camera is within 1 cm straight above
        // or below.
        if (away.sqrMagnitude > 0.0001f)
            _root.transform.rotation = Quaternion.LookRotation(-away);
    }

    internal void Destroy()
    {
        if (_root) Object.Destroy(_root);
        // The shared texture is left alone, since other beams may still use it.
        if (_material) Object.Destroy(_material);
    }

    // One gradient texture per pair of colours, made once and shared.
    private static readonly Dictionary<(Color core, Color halo), Texture2D> Textures = new();

    private static Texture2D Texture(Color core, Color halo)
    {
        // A cached texture that was destroyed is made again.
        if (Textures.TryGetValue((core, halo), out Texture2D cached) && cached)
            return cached;
        const int Width = 64;
        const int Height = 128;
        Texture2D texture = new(Width, Height, TextureFormat.RGBA32, false)
        {
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
            hideFlags = HideFlags.HideAndDontSave
        };
        Color[] pixels = new Color[Width * Height];
        for (int v = 0; v < Height; v++)
        {
            float height = (v + 0.5f) / Height;          // 0 ground, 1 sky
            // Full strength on the lower 60%, then a linear fade, so a height of 0.8 gives 0.5.
            float base0 = Mathf.Clamp01((1f - height) / 0.4f); // fades out over the top
            for (int u = 0; u < Width; u++)
            {
                float edge = Mathf.Abs((u + 0.5f) / Width - 0.5f) * 2f;
                // At a tenth of the half-width from the axis, the core is exp(-0.5), about 0.61.
                float needle = Mathf.Exp(-(edge * edge) / 0.02f);          // narrow core
                float glare = Mathf.Exp(-(edge * edge) / 0.18f) * (1f - edge); // wider glow
                // On the axis the sum is 1.15, which clamps to 1. The (1 - edge) term makes the
                // glow 0 at the side.
                float alpha = Mathf.Clamp01(0.85f * needle + 0.30f * glare) * base0;
                Color pixel = Color.Lerp(halo, core, needle); // halo off-axis, core on it
                pixel.a = alpha;
                pixels[v * Width + u] = pixel;
            }
        }
        texture.SetPixels(pixels);
        texture.Apply();
        Textures[(core, halo)] = texture;
        return texture;
    }
}
