namespace FenriRo.Ui
{
    /// <summary>
    /// A 3-D scene that renders one model into a texture, for <see cref="ModelViewportView"/>.
    /// </summary>
    internal interface IModelScene : System.IDisposable
    {
        /// <summary>The texture the scene renders into.</summary>
        UnityEngine.Texture Texture { get; }

        /// <summary>Shows the model with this id; false when there is none.</summary>
        bool Show(string modelId);

        /// <summary>Sizes the texture in pixels; true when it changed.</summary>
        bool Resize(int width, int height);

        /// <summary>Renders the model from the orbit's angles, zoom and pan; false when nothing was drawn.</summary>
        bool Render(float yaw, float pitch, float zoom, float panX, float panY, float panZ);
    }
}
