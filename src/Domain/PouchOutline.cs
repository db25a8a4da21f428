using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using UnityEngine;
using UnityEngine.Rendering;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// The violet outline around every creature the Morgen-Pouch Rite has
    /// marked.
    ///
    /// The creatures' own pixels are marked in the stencil first. Then the
    /// creatures are drawn again in violet, shifted a little in eight
    /// directions, but only where that mark is not set. What is left is a rim
    /// just outside the silhouette. Depth testing is off, so neither terrain
    /// nor the player can hide it.
    ///
    /// It rides the main camera through a command buffer. When nothing is
    /// marked, that buffer is simply left empty.
    /// </summary>
    internal static class PouchOutline
    {
        private const string Feature = "Morgen-Pouch Rite";
        private const CameraEvent RenderEvent = CameraEvent.AfterForwardAlpha;
        private const int StencilBit = 0x40;
        private const float Width = 1.5f;
        private const float Diagonal = 0.70710677f;
        private const int MaxRenderers = 64;

        private static readonly Color Violet = new Color(0.8f, 0.6f, 1f);
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        // The rim pokes out on every side, corners included, so a single
        // pass would leave it stepped the way the pixels happen to be.
        private static readonly Vector2[] Directions = new[]
        {
            new Vector2(1f, 0f), new Vector2(-1f, 0f), new Vector2(0f, 1f), new Vector2(0f, -1f),
            new Vector2(Diagonal, Diagonal), new Vector2(-Diagonal, Diagonal),
            new Vector2(Diagonal, -Diagonal), new Vector2(-Diagonal, -Diagonal),
        };

        // Reused every frame, so drawing does not allocate.
        private static readonly List<GameObject> Targets = new List<GameObject>();
        private static readonly List<Renderer> Found = new List<Renderer>();
        private static readonly List<(Renderer Renderer, int Subs)> Drawn = new List<(Renderer, int)>();

        private static float _alpha;
        private static CommandBuffer _buffer;
        private static Camera _camera;
        private static Shader _shader;
        private static Material _clear;
        private static Material _mask;
        private static Material _outline;
        private static Mesh _screen;
        private static bool _hooked;
        private static bool _missing;

        internal static void Show(List<(Character Character, GameObject Visual)> marked, float alpha)
        {
            Targets.Clear();
            foreach (var entry in marked)
            {
                if (entry.Character) Targets.Add(entry.Character.gameObject);
            }

            _alpha = alpha;
            // Only the first call with targets hooks the camera. Later calls just swap the target
            // list and alpha, and an empty list leaves the hook in place, so Draw finds nothing
            // and the buffer stays empty.
            if (Targets.Count == 0 || _hooked) return;

            Camera.onPreRender += OnPreRender;
            _hooked = true;
        }

        /// <summary>
        /// Only the targets are dropped. The hook, buffer and materials stay, so the next Show
        /// draws again without rebuilding anything.
        /// </summary>
        internal static void ClearSession()
        {
            Targets.Clear();
        }

        private static void OnPreRender(Camera camera)
        {
            if (PatchGuard.IsDisabled(Feature)) return;
            try
            {
                Draw(camera);
            }
            catch (Exception error)
            {
                // A half-filled buffer would keep drawing a broken outline every frame, so it is
                // emptied before the failure is reported.
                _buffer?.Clear();
                PatchGuard.Fail(Feature, error);
            }
        }

        private static void Draw(Camera camera)
        {
            // Only the game's main camera.
            if (!GameCamera.instance || camera.gameObject != GameCamera.instance.gameObject) return;
            // The buffer follows the main camera when that camera is replaced. It is taken off the
            // old camera first, so it never runs on two cameras.
            if (camera != _camera) Attach(camera);

            // Cleared every frame before anything else, so an early return below leaves an empty
            // buffer and no stale outline.
            _buffer.Clear();
            if (Targets.Count == 0 || !Materials()) return;

            Collect();
            if (Drawn.Count == 0) return;

            var color = Violet;
            color.a = _alpha;
            _outline.SetColor(ColorId, color);

            var view = camera.worldToCameraMatrix;
            var projection = camera.projectionMatrix;

            // Width screen pixels in clip space, so the rim keeps its
            // thickness whatever the resolution and whatever the aspect.
            var pixel = new Vector2(Width * 2f / camera.pixelWidth, Width * 2f / camera.pixelHeight);

            // The bit is cleared across the screen and set on the creatures'
            // own pixels, so the shifted copies survive only where the
            // creatures are not.
            _buffer.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);
            _buffer.DrawMesh(_screen, Matrix4x4.identity, _clear);

            _buffer.SetViewProjectionMatrices(view, projection);
            DrawAll(_mask);

            foreach (var direction in Directions)
            {
                // Translating after projection moves the copy in clip space. At depth the shift is
                // scaled by w, so the rim stays the same number of pixels wide near and far.
                var shift = Matrix4x4.Translate(new Vector3(direction.x * pixel.x, direction.y * pixel.y, 0f));
                _buffer.SetViewProjectionMatrices(view, shift * projection);
                DrawAll(_outline);
            }

            // The bit is zeroed again where the creatures stood, so anything
            // drawn after finds it clear.
            _buffer.SetViewProjectionMatrices(view, projection);
            // This pass must come last. Without it the bit stays set on the creatures' pixels and
            // would mask anything else drawn after it that tests this stencil bit.
            DrawAll(_clear);
        }

        private static void Collect()
        {
            Drawn.Clear();
            foreach (var target in Targets)
            {
                if (!target) continue;
                // The list is overwritten for each target, so one list serves every creature.
                target.GetComponentsInChildren(false, Found);
                foreach (var renderer in Found)
                {
                    // The cap bounds the draw calls: every renderer is drawn ten times per frame,
                    // once for each of the eight shifted copies and once for each of the two
                    // stencil passes.
                    if (Drawn.Count >= MaxRenderers) return;
                    // Renderers that are off, or outside every camera's view, add nothing to the
                    // rim.
                    if (!renderer || !renderer.enabled || !renderer.isVisible) continue;

                    var mesh = renderer is SkinnedMeshRenderer skinned
                        ? skinned.sharedMesh
                        : renderer is MeshRenderer && renderer.TryGetComponent<MeshFilter>(out var filter)
                            ? filter.sharedMesh
                            : null;
                    // Each submesh is drawn on its own, so the mask covers every material slot of
                    // the model.
                    if (mesh) Drawn.Add((renderer, mesh.subMeshCount));
                }
            }
        }

        private static void DrawAll(Material material)
        {
            foreach (var (renderer, subs) in Drawn)
            {
                // One material is used for every submesh, so the stencil and colour settings are
                // the same across the whole creature.
                for (var sub = 0; sub < subs; sub++) _buffer.DrawRenderer(renderer, material, sub);
            }
        }

        private static void Attach(Camera camera)
        {
            if (_camera && _buffer != null) _camera.RemoveCommandBuffer(RenderEvent, _buffer);
            if (_buffer == null) _buffer = new CommandBuffer { name = "TempestRite Morgen-Pouch Outline" };
            camera.AddCommandBuffer(RenderEvent, _buffer);
            _camera = camera;
        }

        private static bool Materials()
        {
            if (_clear && _mask && _outline && _screen) return true;
            // A missing shader is reported once. After that the outline stays off without
            // searching or logging again.
            if (_missing) return false;

            if (_shader == null) _shader = Shader.Find("UI/Default");
            if (!_shader)
            {
                _missing = true;
                Plugin.ModLogger.LogWarning(
                    "Morgen-Pouch Rite: no UI/Default shader: marked creatures go without an outline.");
                return false;
            }

            // The depth test is off, so neither the ground nor the
            // creature's own model can hide the rim.
            _clear = Make(CompareFunction.Always, StencilOp.Zero, false, Color.clear);
            _mask = Make(CompareFunction.Always, StencilOp.Replace, false, Color.clear);
            _outline = Make(CompareFunction.NotEqual, StencilOp.Keep, true, Violet);

            // A quad from -1 to 1 under identity matrices covers the whole clip space, so it can
            // zero the bit across the screen.
            _screen = new Mesh
            {
                name = "TempestRite Stencil Clear",
                hideFlags = HideFlags.HideAndDontSave,
                vertices = new[]
                {
                    new Vector3(-1f, -1f, 0f), new Vector3(-1f, 1f, 0f),
                    new Vector3(1f, 1f, 0f), new Vector3(1f, -1f, 0f),
                },
                triangles = new[] { 0, 1, 2, 0, 2, 3 },
            };
            return true;
        }

        private static Material Make(CompareFunction comparison, StencilOp operation, bool writeColor, Color color)
        {
            var material = new Material(_shader) { hideFlags = HideFlags.HideAndDontSave };
            material.SetColor(ColorId, color);
            // The reference, read mask and write mask are all this one bit, so stencil bits other
            // renderers use are left as they are.
            material.SetFloat("_Stencil", StencilBit);
            material.SetFloat("_StencilComp", (float)comparison);
            material.SetFloat("_StencilOp", (float)operation);
            material.SetFloat("_StencilReadMask", StencilBit);
            material.SetFloat("_StencilWriteMask", StencilBit);
            material.SetFloat("_ColorMask", writeColor ? (float)ColorWriteMask.All : 0f);
            // This disables the depth test for the UI shader, so the rim shows through terrain.
            material.SetFloat("unity_GUIZTestMode", (float)CompareFunction.Always);
            return material;
        }
    }
}
