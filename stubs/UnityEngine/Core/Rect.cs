// Stand-in for Unity's UnityEngine.Rect and Bounds (plain maths); not the real engine.
namespace UnityEngine
{
    /// <summary>
    /// Rect holds a corner and a size, and Bounds holds a center and a size; Encapsulate rebuilds
    /// the box from the min and max corners of both boxes.
    /// </summary>
    public struct Rect
    {
        public Rect(float x, float y, float w, float h)
        {
            this.x = x;
            this.y = y;
            width = w;
            height = h;
        }

        public float x { get; set; }

        public float y { get; set; }

        public float width { get; set; }

        public float height { get; set; }

        public float xMin => x;

        public float xMax => x + width;

        public float yMin => y;

        public float yMax => y + height;

        public Vector2 size => new Vector2(width, height);

        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
    }

    /// <summary>An axis-aligned box.</summary>
    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; set; }

        public Vector3 size { get; set; }

        /// <summary>Grows this box to hold b too.</summary>
        public void Encapsulate(Bounds b)
        {
            Vector3 h = size * 0.5f, bh = b.size * 0.5f;
            Vector3 min = new Vector3(Mathf.Min(center.x - h.x, b.center.x - bh.x), Mathf.Min(center.y - h.y, b.center.y - bh.y), Mathf.Min(center.z - h.z, b.center.z - bh.z));
            Vector3 max = new Vector3(Mathf.Max(center.x + h.x, b.center.x + bh.x), Mathf.Max(center.y + h.y, b.center.y + bh.y), Mathf.Max(center.z + h.z, b.center.z + bh.z));
            center = (min + max) * 0.5f;
            size = max - min;
        }
    }
}
