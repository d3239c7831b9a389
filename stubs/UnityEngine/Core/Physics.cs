// Stand-in for Unity's UnityEngine.Rigidbody and Physics (no simulation); not the real engine.
namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }

        /// <summary>Moves the transform at once (there is no simulation step to wait for).</summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }

        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    }

    public static class Physics
    {
        /// <summary>Transforms and bodies are one and the same here, so there is nothing to sync.</summary>
        public static void SyncTransforms()
        {
        }
    }
}
