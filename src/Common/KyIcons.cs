using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using FenriRo.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace FenriRo.Common
{
    // What to draw and how.
    public sealed class KyIconRequest
    {
        // The object to draw. The whole of it - every MeshFilter with a
        // MeshRenderer, or SkinnedMeshRenderer, in it, children included.
        public GameObject Target;

        // Scales the camera's distance from the object. 1 fits it exactly;
        // more leaves room beside the object.
        public float DistanceMultiplier = 1f;

        // The camera's field of view.
        public float FieldOfView = 0.5f;

        // The size of the picture, in pixels.
        public int Height = 128;

        // The rotation the object is drawn in. The default is no rotation.
        public Quaternion Rotation = Quaternion.identity;
        /// <summary>
        /// The width of the picture, in pixels; with Height it sizes both the render texture and
        /// the sprite.
        /// </summary>
        public int Width = 128;

        public KyIconRequest(GameObject target)
        {
            ModLog.Every($"{nameof(KyIconRequest)}.{nameof(KyIconRequest)}:30", 2.0,
                $"{nameof(KyIconRequest)}.{nameof(KyIconRequest)}");
            Target = target;
        }
    }

    // Icon rendering. Draws an object's meshes on a
    // transparent background and returns the result as a sprite.
    //
    // Only the meshes of the object are copied, everything else is dropped.
    // That keeps the request's own GameObject untouched and leaves no
    // components behind. The copy is built in its own layer and only that
    // layer is drawn and lit, so nothing else in the game shows in the icon.
    //
    // Re-drawing does not mutate the previously-returned Sprite: the new
    // RenderTexture and Texture2D get fresh allocations each call, the old
    // sprite stays whatever it was when it was handed out, and a caller that
    // caches the sprite must replace the cache slot.
    public static class KyIcons
    {
        // An isometric rotation for a request.
        public static readonly Quaternion Isometric = Quaternion.Euler(23, 51, 25.8f);

        // Off-screen pieces are drawn in this layer.
        private const int Layer = 31;

        // The icon of an object in its own orientation.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Sprite Render(GameObject target)
        {
            ModLog.Every($"{nameof(KyIcons)}.Render:27", 2.0, $"{nameof(KyIcons)}.Render returns");
            return Draw(ModContexts.For(Assembly.GetCallingAssembly()), new KyIconRequest(target));
        }

        // The icon of a request - another rotation, or a picture of another
        // size.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Sprite Render(KyIconRequest request)
        {
            ModLog.Every($"{nameof(KyIcons)}.Render:36", 2.0, $"{nameof(KyIcons)}.Render returns");
            return Draw(ModContexts.For(Assembly.GetCallingAssembly()), request);
        }

        private static Sprite Draw(ModContext ctx, KyIconRequest request)
        {
            if (request == null || request.Target == null)
            {
                ModLog.Warn(ctx, $"{nameof(KyIcons)}.Render: no target - no icon");
                return null;
            }

            // The bounds from MeshCopy are not used past the mesh check. They are taken again
            // below, after the rotation.
            GameObject copy = MeshCopy(request.Target, out Bounds bounds, out int meshes);
            if (meshes == 0)
            {
                // The empty copy is destroyed too, so a failed request leaves nothing in the
                // scene.
                Object.Destroy(copy);
                ModLog.Warn(ctx,
                    $"{nameof(KyIcons)}.Render: '{request.Target.name}' has no mesh to draw - no icon");
                return null;
            }

            // Rotate first, then centre: rotating moves the box's centre, so the box must be
            // measured afterwards.
            copy.transform.rotation = request.Rotation;
            bounds = WorldBounds(copy);
            // Centred on what will be seen.
            copy.transform.position -= bounds.center;

            // The camera and the light are created around the draw and gone
            // afterwards.
            Camera cam = new GameObject("FenriRo_IconCamera").AddComponent<Camera>();
            Light light = new GameObject("FenriRo_IconLight").AddComponent<Light>();
            Sprite sprite;
            try
            {
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.clearFlags = CameraClearFlags.SolidColor;
                // int.MinValue is bit 31 alone, the same as Layer, so the camera sees only the
                // copy.
                cam.cullingMask = int.MinValue;
                // A narrow field of view puts the camera far away, so the far plane must reach
                // well past it.
                cam.farClipPlane = 100000f;
                cam.fieldOfView = request.FieldOfView;
                // Turned 180 degrees about y, the camera looks down -z towards the copy at the
                // origin from its +z position.
                cam.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
                // The field of view sets the distance at which the object fits
                // the frame.
                float frame = Mathf.Max(bounds.size.x, bounds.size.y) + 0.1f;
                cam.transform.position = new Vector3(
                    0f, 0f, frame * 0.5f / Mathf.Tan(request.FieldOfView * 0.5f * Mathf.Deg2Rad) * request.DistanceMultiplier);

                light.type = LightType.Directional;
                // The same single-layer mask, so the light falls only on the copy.
                light.cullingMask = int.MinValue;
                light.transform.rotation = Quaternion.Euler(5f, 180f, 5f);

                RenderTexture target = RenderTexture.GetTemporary(
                    request.Width, request.Height, 24, RenderTextureFormat.ARGB32);
                // The active target is saved and put back below, so nothing drawn later lands in
                // this texture.
                RenderTexture previous = RenderTexture.active;
                cam.targetTexture = target;
                // ReadPixels reads from RenderTexture.active, so the target must be active before
                // the read.
                RenderTexture.active = target;
                cam.Render();

                Texture2D icon = new Texture2D(request.Width, request.Height, TextureFormat.RGBA32, false);
                icon.ReadPixels(new Rect(0f, 0f, request.Width, request.Height), 0, 0);
                // Apply uploads the read pixels so the sprite shows them.
                icon.Apply();

                RenderTexture.active = previous;
                cam.targetTexture = null;
                // The pixels are already in the Texture2D, so the temporary texture can go back to
                // the pool.
                RenderTexture.ReleaseTemporary(target);

                sprite = Sprite.Create(
                    icon, new Rect(0f, 0f, request.Width, request.Height), Vector2.one / 2f);
                sprite.name = request.Target.name + "_icon";
            }
            finally
            {
                // The camera, the light, and the copy - left behind they would
                // keep drawing.
                Object.Destroy(cam.gameObject);
                Object.Destroy(light.gameObject);
                Object.Destroy(copy);
            }

            ModLog.Verbose(ctx,
                $"{nameof(KyIcons)}: '{request.Target.name}' drawn {request.Width}x{request.Height} - {meshes} mesh(es), "
                + $"size {bounds.size}, fov {request.FieldOfView}");
            return sprite;
        }

        // Only the meshes and their renderers' materials survive, with the
        // same transforms.
        private static GameObject MeshCopy(GameObject source, out Bounds bounds, out int meshes)
        {
            int count = 0;
            GameObject copy = CopyNode(source.transform, null, ref count);
            // Everything is drawn around the copy's own position, not the
            // original's.
            copy.transform.position = Vector3.zero;
            bounds = WorldBounds(copy);
            meshes = count;
            if (CoreLog.On)
            {
                ModLog.Verbose(
                    $"{nameof(KyIcons)}.MeshCopy: '{source.name}' -> {count} mesh(es)");
            }
            return copy;
        }

        private static GameObject CopyNode(Transform from, Transform parent, ref int meshes)
        {
            // Every copied node goes in the icon layer, or the camera's mask would skip it.
            GameObject copy = new GameObject(from.name) { layer = Layer };
            copy.transform.SetParent(parent, false);
            // Only the root drops its position and rotation. A request's Rotation therefore starts
            // from no rotation, not from the target's own.
            copy.transform.localPosition = parent == null ? Vector3.zero : from.localPosition;
            copy.transform.localRotation = parent == null ? Quaternion.identity : from.localRotation;
            copy.transform.localScale = from.localScale;
            // A child that was off still counts as off in the copy - except at
            // the top, which always draws.
            copy.SetActive(from.gameObject.activeSelf || parent == null);

            MeshFilter filter = from.GetComponent<MeshFilter>();
            MeshRenderer renderer = from.GetComponent<MeshRenderer>();
            SkinnedMeshRenderer skinned = from.GetComponent<SkinnedMeshRenderer>();
            // A disabled MeshRenderer yields no mesh. The mesh is shared with the original, not
            // duplicated.
            Mesh mesh = filter != null && renderer != null && renderer.enabled ? filter.sharedMesh : null;
            Material[] materials = renderer != null ? renderer.sharedMaterials : null;
            // A skinned mesh is drawn in the pose its renderer is in, so the
            // copy takes the bones' current positions.
            if (mesh == null && skinned != null && skinned.enabled && skinned.sharedMesh != null)
            {
                // Baked into a new Mesh, so the original skinned mesh is left as it is.
                mesh = new Mesh();
                skinned.BakeMesh(mesh);
                materials = skinned.sharedMaterials;
            }
            if (mesh != null)
            {
                copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                copy.AddComponent<MeshRenderer>().sharedMaterials = materials;
                meshes++;
            }

            foreach (Transform child in from)
            {
                CopyNode(child, copy.transform, ref meshes);
            }
            if (CoreLog.Due($"{nameof(KyIcons)}.{nameof(CopyNode)}", 5.0))
            {
                ModLog.Every($"{nameof(KyIcons)}.{nameof(CopyNode)}", 5.0,
                    $"{nameof(KyIcons)}.{nameof(CopyNode)}: '{from.name}' mesh={mesh != null}, meshes so far {meshes}");
            }

            return copy;
        }

        // The box every active renderer in the copy is inside of, in world
        // space.
        private static Bounds WorldBounds(GameObject root)
        {
            List<Renderer> renderers = new List<Renderer>(
                root.GetComponentsInChildren<Renderer>(false));
            // Starting from the first renderer keeps the origin out of the box. With no renderers
            // the box has zero size at the root.
            Bounds bounds = renderers.Count > 0
                ? renderers[0].bounds : new Bounds(root.transform.position, Vector3.zero);
            foreach (Renderer renderer in renderers)
            {
                bounds.Encapsulate(renderer.bounds);
            }
            if (CoreLog.On)
            {
                ModLog.Verbose(
                    $"{nameof(KyIcons)}.WorldBounds: {renderers.Count} renderer(s) - centre {bounds.center}, size {bounds.size}");
            }
            return bounds;
        }
    }
}
