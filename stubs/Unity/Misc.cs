// Stand-in for smaller Unity engine parts: line renderers, animators, particle force fields, command buffers and colour utilities as plain settable state.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public sealed class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[2];

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, Math.Max(0, value));
        }

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCornerVertices { get; set; }

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;

        public void SetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_positions.Length);
            Array.Copy(positions, m_positions, n);
        }

        public int GetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, m_positions.Length);
            Array.Copy(m_positions, positions, n);
            return n;
        }
    }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<string, object> m_parameters = new Dictionary<string, object>();

        public float speed { get; set; } = 1f;

        /// <summary>
        /// Nothing here can store a parameter, so this always returns false; Unity's Animator reads
        /// values that SetBool or its controller have set.
        /// </summary>
        public bool GetBool(string name) => m_parameters.TryGetValue(name, out object v) && v is bool b && b;
    }

    public sealed class Texture3D : Texture
    {
        /// <summary>
        /// The format and mip-chain flag are ignored and no pixel storage is made, unlike Unity,
        /// where both shape the texture created.
        /// </summary>
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
        }

        public int depth { get; }
    }

    public sealed class ParticleSystemForceField : Behaviour
    {
        public ParticleSystemForceFieldShape shape { get; set; }
        public float startRange { get; set; }
        public float endRange { get; set; } = 1f;
        public Vector3 length { get; set; }
        public ParticleSystem.MinMaxCurve directionX { get; set; }
        public ParticleSystem.MinMaxCurve directionY { get; set; }
        public ParticleSystem.MinMaxCurve directionZ { get; set; }
        public ParticleSystem.MinMaxCurve gravity { get; set; }
        public float gravityFocus { get; set; }
        public ParticleSystem.MinMaxCurve rotationSpeed { get; set; }
        public ParticleSystem.MinMaxCurve rotationAttraction { get; set; }
        public Vector2 rotationRandomness { get; set; }
        public ParticleSystem.MinMaxCurve drag { get; set; }
        public bool multiplyDragByParticleSize { get; set; } = true;
        public bool multiplyDragByParticleVelocity { get; set; } = true;
        public Texture3D vectorField { get; set; }
        public ParticleSystem.MinMaxCurve vectorFieldSpeed { get; set; } = 1f;
        public ParticleSystem.MinMaxCurve vectorFieldAttraction { get; set; }
    }

    public static class ColorUtility
    {
        private static string Hex(float c) => ((int)Mathf.Round(Mathf.Clamp01(c) * 255f)).ToString("X2");

        public static string ToHtmlStringRGB(Color color) => Hex(color.r) + Hex(color.g) + Hex(color.b);
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent
    {
        BeforeDepthTexture,
        AfterDepthTexture,
        BeforeForwardOpaque = 4,
        AfterForwardOpaque,
        BeforeImageEffectsOpaque,
        AfterImageEffectsOpaque,
        BeforeSkybox,
        AfterSkybox,
        BeforeForwardAlpha,
        AfterForwardAlpha,
        BeforeImageEffects,
        AfterImageEffects,
        AfterEverything,
    }

    public enum StencilOp
    {
        Keep,
        Zero,
        Replace,
        IncrementSaturate,
        DecrementSaturate,
        Invert,
        IncrementWrap,
        DecrementWrap,
    }

    // Records the commands given, in order, so a run or a test can read what would be drawn.
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; } = "";

        // Stand-in only: the recorded commands, each as its name and arguments.
        public List<(string Command, object[] Args)> Commands { get; } = new List<(string, object[])>();

        public void Clear() => Commands.Clear();
        public void Release() => Commands.Clear();
        /// <summary>
        /// Release and Dispose only empty the record here; in Unity they free the buffer's native
        /// resources.
        /// </summary>
        public void Dispose() => Commands.Clear();

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) =>
            Commands.Add((nameof(SetViewProjectionMatrices), new object[] { view, proj }));

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) =>
            Commands.Add((nameof(DrawMesh), new object[] { mesh, matrix, material }));

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) =>
            Commands.Add((nameof(DrawMesh), new object[] { mesh, matrix, material, submeshIndex, shaderPass }));

        /// <summary>
        /// Unity defaults shaderPass to -1 (all passes); this overload records three arguments and
        /// no pass at all.
        /// </summary>
        public void DrawRenderer(Renderer renderer, Material material) =>
            Commands.Add((nameof(DrawRenderer), new object[] { renderer, material, 0 }));

        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex) =>
            Commands.Add((nameof(DrawRenderer), new object[] { renderer, material, submeshIndex }));

        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) =>
            Commands.Add((nameof(DrawRenderer), new object[] { renderer, material, submeshIndex, shaderPass }));
    }
}
