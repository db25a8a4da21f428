using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// Particle motes for the kinship rites: hammers circling a player, icons rising above them, stars
/// drifting about them and forge sparks at a point. The icons are copies of the game's own pictures.
/// </summary>
internal static class KinshipMotes {
    private const string Feature = "Kinship rites motes";
    /// <summary>
    /// The motes' render queue.
    /// </summary>
    private const float RenderQueue = 3100f;
    /// <summary>
    /// The keys the copies go by; the hammers go by the game's own repair button's image.
    /// </summary>
    private const string RepairKey = "RepairButton";
    private const string RestedKey = "Rested";

    /// <summary>
    /// Hammers circling the player, tinted slightly toward the given colour.
    /// </summary>
    /// <param name="seconds">How long the hammers whirl.</param>
    internal static void Hammers(Player player, Color tint, float seconds) {
        ParticleSystem particles = Make(
            player.transform, Vector3.up * 0.4f, Material(RepairKey, RepairIcon()), true);
        if (!particles) {
            return;
        }
        ParticleSystem.MainModule main = particles.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(2.2f, 2.6f);
        main.startSpeed = 0f;
        main.startSize = new ParticleSystem.MinMaxCurve(0.38f, 0.46f);
        main.startRotation = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            Color.white, Color.Lerp(Color.white, tint, 0.3f));
        Ring(particles, 0.85f);
        Velocity(particles, 0.4f, 1f);
        Spin(particles, 0.6f);
        Run(particles, 1.2f, 2, seconds);
    }

    /// <summary>
    /// The given pictures rising upward above the player, one mote system per picture.
    /// </summary>
    internal static void Rising(Player player, Texture[] pictures, float seconds) {
        for (int i = 0; i < pictures.Length; i++) {
            ParticleSystem particles = Make(
                player.transform, Vector3.up * 0.8f, Material(KeyPrefix + pictures[i].name, pictures[i]), false);
            if (!particles) {
                continue;
            }
            ParticleSystem.MainModule main = particles.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2f, 2.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 0.7f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.35f);
            main.startRotation = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
            // They go up in a narrow cone pointing skyward.
            ParticleSystem.ShapeModule shape = particles.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = 15f;
            shape.radius = 0.5f;
            // Turning the cone by -90 degrees about X points it up instead of forward.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            ParticleSystem.NoiseModule noise = particles.noise;
            noise.enabled = true;
            noise.strength = 0.15f;
            noise.frequency = 0.4f;
            // The total rate is shared among the pictures, so together they emit about 4 per
            // second; with two pictures each emits 2 per second. An empty array makes no systems,
            // so there is no division by zero.
            Run(particles, 4f / pictures.Length, 2, seconds);
        }
    }

    private const string KeyPrefix = "Rising";

    /// <summary>
    /// Small stars drifting about the player in the given colour, twinkling as they fade.
    /// </summary>
    internal static void Sparkles(Player player, Color color, float seconds) {
        ParticleSystem particles = Make(
            player.transform, Vector3.up, DomainVisuals.StarMaterial(), false);
        if (!particles) {
            return;
        }
        ParticleSystem.MainModule main = particles.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.9f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.6f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
        // Start rotation is in radians, so each star starts at a random angle over a full turn.
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(color, Color.white);
        ParticleSystem.ShapeModule shape = particles.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.8f;
        ParticleSystem.NoiseModule noise = particles.noise;
        noise.enabled = true;
        noise.strength = 0.6f;
        noise.frequency = 1.5f;
        ParticleSystem.SizeOverLifetimeModule size = particles.sizeOverLifetime;
        size.enabled = true;
        // The size multiplier rises and falls twice before reaching zero, which produces the
        // twinkle.
        size.size = new ParticleSystem.MinMaxCurve(
            1f,
            new AnimationCurve(
                new Keyframe(0f, 0.3f), new Keyframe(0.2f, 1.2f), new Keyframe(0.4f, 0.6f),
                new Keyframe(0.6f, 1.1f), new Keyframe(1f, 0f)));
        // Sparkles keep a steady 45 per second after an opening burst of 20, well under the
        // 120-particle cap set in Make.
        Run(particles, 45f, 20, seconds);
    }

    /// <summary>
    /// Stops the motes emitting, letting those already shown finish, and removes the body afterwards.
    /// </summary>
    internal static void Stop(GameObject motes) {
        // Does nothing if the body is already gone, for instance when its parent player was
        // destroyed first.
        if (!motes) {
            return;
        }
        foreach (ParticleSystem particles in motes.GetComponentsInChildren<ParticleSystem>(true)) {
            particles.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        // The delay gives motes already emitted time to finish; the longest lifetime set here is
        // 2.8 seconds, so 3 seconds covers it.
        Object.Destroy(motes, 3f);
    }

    /// <summary>
    /// A copy of the game's forge sparks at the given point, scaled and randomly turned.
    /// </summary>
    internal static void ForgeSparks(Vector3 at, float scale) {
        GameObject forge = DomainVisuals.ForgeSparks();
        if (!forge) {
            return;
        }
        GameObject shown = Object.Instantiate(
            forge, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        // The scale multiplies the prefab's own scale rather than replacing it, so 2 gives twice
        // the forge's usual size.
        shown.transform.localScale = forge.transform.localScale * scale;
        foreach (ParticleSystem thrown in shown.GetComponentsInChildren<ParticleSystem>(true)) {
            ParticleSystem.MainModule main = thrown.main;
            // The copy's particles follow the scale set on it.
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
        }
        // The copy removes itself after 5 seconds whether or not its particles have ended.
        Object.Destroy(shown, 5f);
    }

    private static ParticleSystem Make(Transform parent, Vector3 offset, Material material, bool local) {
        if (!material) {
            return null;
        }
        GameObject body = new GameObject("TempestRite_KinshipMotes");
        body.transform.SetParent(parent, false);
        body.transform.localPosition = offset;
        ParticleSystem particles = body.AddComponent<ParticleSystem>();
        // A newly added system may already be playing, so it is stopped and cleared here; it then
        // waits for Run to set its rate and start it.
        particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        ParticleSystem.MainModule main = particles.main;
        main.loop = true;
        main.duration = 5f;
        main.playOnAwake = false;
        // Hammers use local space so they keep circling the player as they move; the other motes
        // use world space and trail behind.
        main.simulationSpace = local
            ? ParticleSystemSimulationSpace.Local
            : ParticleSystemSimulationSpace.World;
        main.maxParticles = 120;
        ParticleSystem.EmissionModule emission = particles.emission;
        emission.enabled = true;
        // Emission stays at zero until Run sets the real rate, so nothing is emitted before the
        // effect is configured.
        emission.rateOverTime = 0f;
        ParticleSystem.ShapeModule shape = particles.shape;
        shape.enabled = false;
        Gradient fade = new Gradient();
        // Each mote fades in over the first 12% of its life, stays fully opaque until 75%, then
        // fades out, so none appears or vanishes abruptly.
        fade.SetKeys(
            new[] {
                new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)
            },
            new[] {
                new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
                new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f)
            });
        ParticleSystem.ColorOverLifetimeModule colour = particles.colorOverLifetime;
        colour.enabled = true;
        colour.color = new ParticleSystem.MinMaxGradient(fade);
        ParticleSystemRenderer renderer = body.GetComponent<ParticleSystemRenderer>();
        renderer.renderMode = ParticleSystemRenderMode.Billboard;
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        return particles;
    }

    private static void Ring(ParticleSystem particles, float radius) {
        ParticleSystem.ShapeModule shape = particles.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Circle;
        shape.radius = radius;
        shape.radiusThickness = 0f;
        // Turning the circle 90 degrees about X lays the ring flat around the player rather than
        // standing upright.
        shape.rotation = new Vector3(90f, 0f, 0f);
    }

    private static void Velocity(ParticleSystem particles, float up, float orbit) {
        ParticleSystem.VelocityOverLifetimeModule velocity = particles.velocityOverLifetime;
        velocity.enabled = true;
        // Local space makes the orbit turn about the body's own up axis, so with orbitalY set the
        // hammers circle the player.
        velocity.space = ParticleSystemSimulationSpace.Local;
        velocity.x = 0f;
        velocity.y = up;
        velocity.z = 0f;
        velocity.orbitalX = 0f;
        velocity.orbitalY = orbit;
        velocity.orbitalZ = 0f;
    }

    private static void Spin(ParticleSystem particles, float most) {
        ParticleSystem.RotationOverLifetimeModule spin = particles.rotationOverLifetime;
        spin.enabled = true;
        spin.z = new ParticleSystem.MinMaxCurve(-most, most);
    }

    /// <summary>
    /// Played at the given rate with an opening burst, and stopped after the given seconds.
    /// </summary>
    private static void Run(ParticleSystem particles, float rate, int burst, float seconds) {
        ParticleSystem.EmissionModule emission = particles.emission;
        emission.rateOverTime = rate;
        particles.Play();
        if (burst > 0) {
            particles.Emit(burst);
        }
        GameObject body = particles.gameObject;
        // The body is captured, not the particle system, so Stop can find every system under it;
        // Stop ignores a body already destroyed.
        KinshipFx.After(seconds, () => Stop(body));
    }

    // The game's own pictures, copied and kept so that a copy is made once.
    private static readonly Dictionary<string, Texture> Textures = new Dictionary<string, Texture>();

    private static readonly Dictionary<string, Material> Materials = new Dictionary<string, Material>();

    /// <summary>
    /// The copy of an item's own icon, looked up in the game's object list by the prefab's name.
    /// </summary>
    internal static Texture ItemIcon(string prefab) {
        return Icon(prefab, () => {
            GameObject item = ObjectDB.instance
                ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
            return drop ? drop.m_itemData.GetIcon() : null;
        });
    }

    /// <summary>
    /// The copy of the game's rested status effect icon.
    /// </summary>
    internal static Texture RestedIcon() {
        return Icon(RestedKey, () => {
            StatusEffect rested = ObjectDB.instance
                ? ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectRested) : null;
            return rested ? rested.m_icon : null;
        });
    }

    /// <summary>
    /// The copy of the hammer picture drawn on the game's repair button, preferring an image whose
    /// sprite is named for repairing or a hammer.
    /// </summary>
    private static Texture RepairIcon() {
        return Icon(RepairKey, () => {
            InventoryGui panel = InventoryGui.instance;
            if (!panel || !panel.m_repairButton) {
                return null;
            }
            Image back = panel.m_repairButton.GetComponent<Image>();
            Image fallback = null;
            foreach (Image image in panel.m_repairButton.GetComponentsInChildren<Image>(true)) {
                // The button's own background image and its glow are skipped, as are images with
                // no sprite.
                if (image == back || image == panel.m_repairButtonGlow || !image.sprite) {
                    continue;
                }
                // Any remaining image is kept as the fallback, and the loop stops at the first
                // sprite named for repairing or a hammer; if none matches, the last one seen is
                // used.
                fallback = image;
                string name = image.sprite.name.ToLowerInvariant();
                if (name.Contains("repair") || name.Contains("hammer")) {
                    break;
                }
            }
            return fallback ? fallback.sprite : null;
        });
    }

    /// <summary>
    /// Copied and kept once the game has the picture. While the game's lists are not yet built nothing
    /// is kept, so it is asked again later; once they are and the picture is missing, that is logged
    /// once and kept as missing.
    /// </summary>
    private static Texture Icon(string key, System.Func<Sprite> find) {
        if (Textures.TryGetValue(key, out Texture known)) {
            return known;
        }
        // The lookup runs only when no entry is kept, so a picture that was found, failed to copy
        // or was logged missing is never looked up again.
        Sprite picture = find();
        if (!picture) {
            // A missing picture is kept as missing only once both the object list and the
            // inventory panel exist; before that nothing is stored, so a later call tries again
            // and no warning is logged early.
            if (!ObjectDB.instance || !InventoryGui.instance) {
                return null;
            }
            Plugin.ModLogger.LogWarning(
                "Kinship rites motes: no icon for " + key + ", it is not shown.");
            Textures[key] = null;
            return null;
        }
        Texture texture = null;
        try {
            texture = Copy(picture);
        } catch (System.Exception error) {
            Plugin.ModLogger.LogWarning(
                "Kinship rites motes: the icon for " + key + " could not be copied ("
                + error.Message + ").");
        }
        // A failed copy is stored as null too, so the warning for it is logged once and the copy
        // is not retried.
        Textures[key] = texture;
        return texture;
    }

    /// <summary>
    /// A sprite material showing the given texture, kept by key.
    /// </summary>
    internal static Material Material(string key, Texture texture) {
        if (!texture) {
            return null;
        }
        // A kept material that Unity has since destroyed tests false, so it is built again under
        // the same key rather than handed back.
        if (Materials.TryGetValue(key, out Material known) && known) {
            return known;
        }
        // Without this shader no material is made, and every effect that asks for one shows
        // nothing and returns early.
        Shader shader = Shader.Find("Sprites/Default");
        if (!shader) {
            return null;
        }
        Material material = new Material(shader) {
            name = "TempestRite_Kinship" + key,
            mainTexture = texture,
            renderQueue = (int)RenderQueue,
            hideFlags = HideFlags.HideAndDontSave
        };
        Materials[key] = material;
        return material;
    }

    private static Material SpriteMaterial(string key, Sprite sprite) {
        if (!sprite) {
            return null;
        }
        return Material(key, sprite.texture);
    }

    /// <summary>
    /// A copy of a sprite's part of its texture: the texture is drawn onto a temporary surface and the
    /// sprite's rectangle read back from that, as the game's textures cannot be read directly.
    /// </summary>
    private static Texture2D Copy(Sprite sprite) {
        Texture2D source = sprite.texture;
        Rect rect = sprite.textureRect;
        RenderTexture surface = RenderTexture.GetTemporary(
            source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture before = RenderTexture.active;
        try {
            // Drawing onto the temporary surface first gives pixels that ReadPixels can take from
            // the active render texture, even where the source texture itself cannot be read.
            Graphics.Blit(source, surface);
            RenderTexture.active = surface;
            int width = Mathf.RoundToInt(rect.width);
            int height = Mathf.RoundToInt(rect.height);
            Texture2D copy = new Texture2D(width, height, TextureFormat.RGBA32, false) {
                name = "TempestRite_Kinship" + sprite.name,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            // ReadPixels reads from RenderTexture.active, so the surface must be made active
            // before this line; the rectangle picks the sprite's part out of a possibly shared
            // atlas.
            copy.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0);
            copy.Apply(false, true);
            return copy;
        } finally {
            // The previous active render texture is put back and the temporary surface released
            // even when the copy throws, so the caller's rendering state is left unchanged.
            RenderTexture.active = before;
            RenderTexture.ReleaseTemporary(surface);
        }
    }
}
