// Stand-in for Unity's camera, light and renderer components (plain holders; nothing is drawn); not the real engine.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public Color backgroundColor { get; set; }

        public CameraClearFlags clearFlags { get; set; }

        public int cullingMask { get; set; } = -1;

        public float farClipPlane { get; set; } = 1000f;

        public float fieldOfView { get; set; } = 60f;

        public RenderTexture targetTexture { get; set; }

        /// <summary>There is no renderer here, so nothing is drawn.</summary>
        public void Render()
        {
        }
    }

    public class Light : Behaviour
    {
        public int cullingMask { get; set; } = -1;

        public LightType type { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials { get; set; } = new Material[0];

        /// <summary>Meshes hold no vertices here, so the box is an empty one at the object's position.</summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>Meshes hold no vertices here, so there is nothing to bake.</summary>
        public void BakeMesh(Mesh m)
        {
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum CameraClearFlags
    {
        SolidColor = 2
    }

    public enum LightType
    {
        Directional = 1
    }
}
