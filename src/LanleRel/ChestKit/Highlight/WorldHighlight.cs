/*
 * Draws a timed, pulsing highlight over chosen objects and shows a temporary marker sphere, all
 * from shared static state. Show stores the target objects with their colour sources and
 * subscribes once to Camera.onPreRender. On each pre-render of the game camera, Draw clears a
 * single command buffer attached to that camera and refills it with redraws of the targets' mesh
 * renderers, using one UI/Default material per colour source. ShowSphere is separate: it places a
 * collider-less sphere that destroys itself and adds a matching status effect to the local player.
 * Dispose undoes the hook, buffer, materials and effect.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using LanleRel.ChestKit.Common;
using UnityEngine;
using UnityEngine.Rendering;

namespace LanleRel.ChestKit.Highlight;

/// <summary>
/// Highlights chests by drawing their renderers again with a tinted UI shader from a command buffer on the game
/// camera, and shows a timed sphere with a status effect.
/// </summary>
[PublicAPI]
internal static class WorldHighlight
{
    private const string Feature = "World highlight";
    private const CameraEvent RenderEvent = CameraEvent.AfterForwardAlpha;
    /// <summary>
    /// Alpha swings between MinAlpha and MaxAlpha as (sin(t*3.5)+1)/2, so one full pulse takes
    /// about 2π/3.5 ≈ 1.8 s.
    /// </summary>
    private const float PulseSpeed = 3.5f;
    private const float MinAlpha = 0.55f;
    private const float MaxAlpha = 0.95f;
    /// <summary>
    /// Seconds between rebuilds of Renderers from Targets, so renderers added or removed under a
    /// target are picked up within about a second.
    /// </summary>
    private const float RendererRefreshInterval = 1f;
    private static readonly int ColorId = Shader.PropertyToID("_Color");

    private static readonly List<(GameObject gameObject, Func<Color> color)> Targets = [];
    private static readonly List<(Renderer renderer, Func<Color> color)> Renderers = [];
    /// <summary>
    /// Reused scratch list for GetComponentsInChildren, so collecting renderers does not allocate a
    /// list per target.
    /// </summary>
    private static readonly List<Renderer> Found = [];
    /// <summary>
    /// Keyed by delegate reference: targets sharing one Func instance share a material, while each
    /// separate lambda gets its own; entries live until Dispose.
    /// </summary>
    private static readonly Dictionary<Func<Color>, Material?> Materials = [];

    /// <summary>
    /// Expiry in unscaled time; zero means nothing is showing.
    /// </summary>
    private static float _until;
    /// <summary>
    /// Zero forces CollectRenderers on the next drawn frame.
    /// </summary>
    private static float _nextRefresh;
    private static CommandBuffer? _buffer;
    private static Camera? _camera;
    private static Shader? _shader;

    /// <summary>
    /// Latches a failed Shader.Find, so the lookup and its warning happen only once.
    /// </summary>
    private static bool _shaderMissing;
    private static bool _hooked;
    private static GameObject? _sphere;
    private static Material? _sphereMaterial;
    private static StatusEffect? _sphereEffect;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true while live targets have not expired, or
    /// while the sphere object has not been destroyed by its timer or RemoveSphere.
    /// </summary>
    public static bool IsShowing => Targets.Count > 0 && Time.unscaledTime < _until || _sphere;
    public static bool IsShowingSphere => _sphere;

    public static void StopAll()
    {
        Stop();
        RemoveSphere();
    }

    public static void Show(IEnumerable<(GameObject, Func<Color>)> targets, float seconds)
    {
        // Each call replaces the previous highlight rather than adding to it.
        Stop();
        foreach ((GameObject gameObject, Func<Color> color) in targets)
        {
            if (gameObject)
            {
                Targets.Add((gameObject, color));
            }
        }

        // With no live objects the hook is not added and _until stays 0, so nothing draws.
        if (Targets.Count == 0)
        {
            return;
        }

        if (!_hooked)
        {
            Camera.onPreRender += OnPreRender;
            _hooked = true;
        }

        // For example, seconds = 10 at unscaled time 100 gives _until = 110; Draw ends the
        // highlight once that time passes.
        _until = Time.unscaledTime + seconds;
        _nextRefresh = 0f;
    }

    public static void Stop()
    {
        _until = 0f;
        Targets.Clear();
        Renderers.Clear();
        // The hook and the buffer stay attached to the camera; clearing the buffer stops the
        // drawing at once.
        _buffer?.Clear();
    }

    public static void ShowSphere(Vector3 center, float radius, Color color, float seconds, string effectName,
        string label, Sprite? icon, bool showEffect = true, string? tooltip = null)
    {
        // Only one sphere and one effect exist at a time; the previous ones are removed first.
        RemoveSphere();
        if (!EnsureShader())
        {
            return;
        }

        if (!_sphereMaterial)
        {
            _sphereMaterial = new Material(_shader!) { name = "ChestKit_SphereMaterial",
                hideFlags = HideFlags.HideAndDontSave };
            // LessEqual lets nearer geometry hide the sphere, unlike the chest highlights, which
            // use Always.
            _sphereMaterial!.SetFloat("unity_GUIZTestMode", (float)CompareFunction.LessEqual);
        }

        _sphereMaterial!.color = color;
        GameObject gameObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        gameObject.name = "ChestKit_Sphere";

        // The sphere is only a marker and must not block rays or movement.
        UnityEngine.Object.Destroy(gameObject.GetComponent<Collider>());
        gameObject.transform.position = center;
        // The primitive sphere has diameter 1, so radius 5 gives a scale of 10.
        gameObject.transform.localScale = Vector3.one * (radius * 2f);
        Renderer renderer = gameObject.GetComponent<Renderer>();
        renderer.sharedMaterial = _sphereMaterial;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        // After this timed destroy, _sphere compares as false under Unity's null check, which ends
        // IsShowingSphere.
        UnityEngine.Object.Destroy(gameObject, seconds);
        _sphere = gameObject;

        if (showEffect)
        {
            AddEffect(effectName, label, icon, seconds, tooltip);
        }
    }

    public static void RemoveSphere()
    {
        if (_sphere)
        {
            UnityEngine.Object.Destroy(_sphere);
        }

        _sphere = null;
        if (_sphereEffect && Player.m_localPlayer)
        {
            Player.m_localPlayer!.GetSEMan().RemoveStatusEffect(_sphereEffect!.NameHash(), true);
        }
    }

    private static void AddEffect(string name, string label, Sprite? icon, float seconds, string? tooltip)
    {
        Player player = Player.m_localPlayer;
        if (!player)
        {
            return;
        }

        // The effect asset is reused while its object name matches; a different name replaces it.
        if (!_sphereEffect || _sphereEffect.name != name)
        {
            if (_sphereEffect)
            {
                UnityEngine.Object.Destroy(_sphereEffect);
            }

            _sphereEffect = ScriptableObject.CreateInstance<StatusEffect>();
            _sphereEffect.name = name;
            _sphereEffect.hideFlags = HideFlags.HideAndDontSave;
        }

        _sphereEffect.m_name = label;
        _sphereEffect.m_icon = icon;
        _sphereEffect.m_tooltip = tooltip ?? string.Empty;
        _sphereEffect.m_ttl = seconds;

        SEMan manager = player.GetSEMan();
        // Removing it before adding makes the player receive it again with the label, icon and ttl
        // just set.
        manager.RemoveStatusEffect(_sphereEffect!.NameHash(), true);
        manager.AddStatusEffect(_sphereEffect, true);
    }

    /// <summary>
    /// Unhooks and releases everything.
    /// </summary>
    public static void Dispose()
    {
        Stop();
        RemoveSphere();
        if (_sphereMaterial)
        {
            UnityEngine.Object.Destroy(_sphereMaterial);
        }

        _sphereMaterial = null;
        if (_sphereEffect)
        {
            UnityEngine.Object.Destroy(_sphereEffect);
        }

        _sphereEffect = null;
        if (_hooked)
        {
            Camera.onPreRender -= OnPreRender;
        }

        _hooked = false;
        if (_camera && _buffer != null)
        {
            _camera!.RemoveCommandBuffer(RenderEvent, _buffer);
        }

        _camera = null;
        _buffer?.Release();
        _buffer = null;
        foreach (Material? material in Materials.Values)
        {
            if (material)
            {
                UnityEngine.Object.Destroy(material);
            }
        }

        Materials.Clear();
    }

    /// <summary>
    /// Runs for every camera; a failure clears the buffer so no half-filled draw list is used, and
    /// it is reported to PatchGuard.
    /// </summary>
    private static void OnPreRender(Camera camera)
    {
        if (PatchGuard.IsDisabled(Feature))
        {
            return;
        }

        try
        {
            Draw(camera);
        }
        catch (Exception failure)
        {
            _buffer?.Clear();
            PatchGuard.Fail(Feature, failure);
        }
    }

    private static void Draw(Camera camera)
    {
        GameCamera? active = GameCamera.instance;
        // Only the game camera gets the highlight, never other cameras such as map or preview
        // ones.
        if (!active || camera.gameObject != active!.gameObject)
        {
            return;
        }

        // When the game camera changes, the one reusable buffer moves from the old camera to the
        // new one.
        if (camera != _camera)
        {
            if (_camera && _buffer != null)
            {
                _camera!.RemoveCommandBuffer(RenderEvent, _buffer);
            }

            _buffer ??= new CommandBuffer { name = "ChestKit Highlight" };
            camera.AddCommandBuffer(RenderEvent, _buffer);
            _camera = camera;
        }

        // Cleared and refilled every frame, so draws never pile up, and an expired or empty
        // highlight leaves it empty.
        _buffer!.Clear();
        if (Time.unscaledTime >= _until)
        {
            if (Targets.Count > 0)
            {
                // Stop is called only once, at expiry; later frames just return with the empty
                // buffer.
                Stop();
            }

            return;
        }

        if (!EnsureShader())
        {
            return;
        }

        if (Time.unscaledTime >= _nextRefresh)
        {
            CollectRenderers();
        }

        // The pulse uses scaled Time.time and so pauses with the time scale, while expiry uses
        // unscaled time.
        float alpha = Mathf.Lerp(MinAlpha, MaxAlpha, (Mathf.Sin(Time.time * PulseSpeed) + 1f) / 2f);
        foreach ((Renderer renderer, Func<Color> read) in Renderers)
        {
            // Renderers that are destroyed, disabled, inactive or not seen by any camera are
            // skipped this frame.
            if (!renderer || !renderer!.enabled || !renderer.isVisible ||
                !renderer.gameObject.activeInHierarchy)
            {
                continue;
            }

            // Skinned renderers hold their mesh themselves, the others on a MeshFilter; every submesh is drawn.
            int submeshCount;
            if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh)
            {
                submeshCount = skinned.sharedMesh.subMeshCount;
            }
            else
            {
                // A renderer without a mesh counts 0 submeshes, so nothing is drawn for it.
                submeshCount = renderer.TryGetComponent(out MeshFilter filter) && filter.sharedMesh
                    ? filter.sharedMesh.subMeshCount
                    : 0;
            }

            Material material = MaterialFor(read, alpha);
            for (int submesh = 0; submesh < submeshCount; submesh++)
            {
                _buffer!.DrawRenderer(renderer, material, submesh);
            }
        }
    }

    private static Material MaterialFor(Func<Color> color, float alpha)
    {
        // The material is created again if Unity has destroyed it, even though its key is still
        // present.
        if (!Materials.TryGetValue(color, out Material? material) || !material)
        {
            // One per colour source, drawn regardless of depth.
            material = new Material(_shader!) { hideFlags = HideFlags.HideAndDontSave };
            material.SetFloat("_StencilComp", (float)CompareFunction.Always);
            material.SetFloat("_ColorMask", (float)(ColorWriteMask.RGB | ColorWriteMask.Alpha));
            // Stencil and depth tests set to Always make the highlight show through walls and
            // other geometry.
            material.SetFloat("unity_GUIZTestMode", (float)CompareFunction.Always);
            Materials[color] = material;
        }

        // The colour is read on every call, so the source may change it, but its alpha is always
        // replaced by the pulse.
        Color value = color.Invoke();
        value.a = alpha;
        material!.SetColor(ColorId, value);
        return material;
    }

    private static void CollectRenderers()
    {
        _nextRefresh = Time.unscaledTime + RendererRefreshInterval;
        Renderers.Clear();
        foreach ((GameObject gameObject, Func<Color> color) in Targets)
        {
            if (!gameObject)
            {
                continue;
            }

            // Includes inactive children; Draw filters out the inactive ones each frame.
            gameObject.GetComponentsInChildren(true, Found);
            foreach (Renderer renderer in Found)
            {
                // Only mesh and skinned mesh renderers are kept, because Draw can only count
                // submeshes for those.
                if (renderer is MeshRenderer or SkinnedMeshRenderer)
                {
                    Renderers.Add((renderer, color));
                }
            }

            Found.Clear();
        }
    }

    private static bool EnsureShader()
    {
        if (_shader)
        {
            return true;
        }

        if (_shaderMissing)
        {
            return false;
        }

        _shader = Shader.Find("UI/Default");
        if (_shader)
        {
            return true;
        }

        _shaderMissing = true;
        ChestKitCore.Logger?.LogWarning("UI/Default shader not found, highlights are disabled.");
        return false;
    }
}
