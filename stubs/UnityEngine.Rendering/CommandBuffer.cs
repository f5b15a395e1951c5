// Stand-in for the Unity engine's scriptable rendering types (UnityEngine.Rendering): a command buffer that draws nothing, and the render target and texture enums.
namespace UnityEngine.Rendering
{
    public enum BuiltinRenderTextureType
    {
        None,
        CameraTarget,
    }

    public enum TextureDimension
    {
        None,
        Tex2D,
    }

    /// <summary>Names a render target: a built-in one or a shader property id.</summary>
    public readonly struct RenderTargetIdentifier
    {
        readonly BuiltinRenderTextureType m_type;
        readonly int m_nameID;

        public RenderTargetIdentifier(BuiltinRenderTextureType type)
        {
            m_type = type;
            m_nameID = -1;
        }

        public RenderTargetIdentifier(int nameID)
        {
            m_type = BuiltinRenderTextureType.None;
            m_nameID = nameID;
        }

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);

        public override string ToString() => m_nameID >= 0 ? "NameID " + m_nameID : m_type.ToString();
    }

    /// <summary>A list of rendering commands; nothing is drawn, so each command is accepted and dropped.</summary>
    public class CommandBuffer : System.IDisposable
    {
        public string name { get; set; } = "";

        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter) { }
        public void ReleaseTemporaryRT(int nameID) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void SetGlobalTexture(string name, RenderTargetIdentifier value) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material) { }
        public void Dispose() { }
    }
}
