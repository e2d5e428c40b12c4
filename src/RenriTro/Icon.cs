/*
 * Renders a statue prefab's "statue_" meshes into a 128-pixel transparent sprite. Copies of the
 * meshes go under a temporary stage far above the world on layer 31. A disabled camera and a
 * directional light are both culled to that layer, and the camera is framed on the copies'
 * combined bounds. One manual render goes to a temporary RenderTexture and is read back into a
 * Texture2D. The finally block restores the active render target and destroys the stage, camera
 * and light on every exit path, including the early null returns.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace RenriTro
{
    /// <summary>Renders statue build-menu icons from the statue mesh.</summary>
    /// <remarks>
    /// Only child meshes named "statue_" are copied, each under its transform relative to the
    /// piece root, so the icon remains model-only.
    /// </remarks>
    internal static class Icon
    {
        const int Layer = 31;
        const int Size = 128;

        /// <summary>Render one statue to a transparent sprite, or null when there is no graphics device. The caller keeps the stone icon then.</summary>
        internal static Sprite Render(GameObject piece, string key)
        {
            // A Null device type means there is no GPU to render with, for example in a run
            // without graphics.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                return null;
            }
            GameObject stage = null, camera = null, lamp = null;
            RenderTexture target = null;
            RenderTexture oldActive = RenderTexture.active;
            try
            {
                // Every copy is parented here, so destroying the stage in the finally block also
                // removes all copies.
                stage = new GameObject("RenriTro_IconStage");
                // Far above the world, away from everything else.
                stage.transform.position = new Vector3(0f, 8000f, 0f);

                // One copy per statue mesh, under its transform relative to the piece root;
                // inactive children are included.
                Bounds? bounds = null;
                // Multiplying the root's inverse by each child's world matrix gives the child
                // relative to the piece root. The piece's own world position and rotation
                // therefore drop out.
                Matrix4x4 rootInverse = piece.transform.worldToLocalMatrix;
                foreach (MeshRenderer source in piece.GetComponentsInChildren<MeshRenderer>(true))
                {
                    MeshFilter sourceFilter = source.GetComponent<MeshFilter>();
                    if (sourceFilter == null || sourceFilter.sharedMesh == null
                        || !source.gameObject.name.StartsWith("statue_", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    Matrix4x4 statueLocal = rootInverse * source.transform.localToWorldMatrix;
                    GameObject part = new GameObject("icon_part") { layer = Layer };
                    part.transform.SetParent(stage.transform, false);
                    // Column 3 of an affine matrix holds its translation.
                    part.transform.localPosition = statueLocal.GetColumn(3);
                    part.transform.localRotation = statueLocal.rotation;
                    part.transform.localScale = statueLocal.lossyScale;

                    MeshFilter filter = part.AddComponent<MeshFilter>();
                    filter.sharedMesh = sourceFilter.sharedMesh;
                    MeshRenderer renderer = part.AddComponent<MeshRenderer>();
                    renderer.sharedMaterials = source.sharedMaterials;
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                    // The copy is already placed under the stage, so these are world-space bounds
                    // near the stage's height. The camera below is positioned relative to them.
                    Bounds b = renderer.bounds;
                    if (!bounds.HasValue)
                    {
                        bounds = b;
                    }
                    else
                    {
                        Bounds grown = bounds.Value;
                        grown.Encapsulate(b);
                        bounds = grown;
                    }
                }
                if (!bounds.HasValue)
                {
                    // No mesh matched, so there is nothing to frame. The finally block still
                    // destroys the stage.
                    return null;
                }
                Bounds content = bounds.Value;

                camera = new GameObject("RenriTro_IconCam");
                Camera cam = camera.AddComponent<Camera>();
                // Disabled so the camera draws only during the explicit Render call, not every
                // frame.
                cam.enabled = false;
                cam.cullingMask = 1 << Layer;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                cam.fieldOfView = 30f;
                cam.allowHDR = false;
                cam.allowMSAA = false;
                Vector3 direction = new Vector3(0.45f, 0.25f, 1f).normalized;
                float radius = content.extents.magnitude;
                // This distance fits the bounding sphere inside the 15° half-angle, with 2%
                // margin. For a radius of 1 m: 1 / sin(15°) ≈ 3.86, times 1.02 ≈ 3.94 m. The clip
                // planes then become max(0.05, 3.94 − 2) = 1.94 and 3.94 + 2 = 5.94.
                float distance = radius / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.02f;
                camera.transform.position = content.center + direction * distance;
                camera.transform.LookAt(content.center);
                cam.nearClipPlane = Mathf.Max(0.05f, distance - radius * 2f);
                cam.farClipPlane = distance + radius * 2f;

                lamp = new GameObject("RenriTro_IconLight");
                Light sun = lamp.AddComponent<Light>();
                sun.type = LightType.Directional;
                sun.cullingMask = 1 << Layer;
                sun.intensity = 1.3f;
                sun.color = new Color(1f, 0.97f, 0.92f);
                // The light faces (0.4, −0.8, −0.6), so it shines down onto the statue.
                lamp.transform.rotation = Quaternion.LookRotation(-new Vector3(-0.4f, 0.8f, 0.6f).normalized);

                // The 24-bit depth buffer makes the mesh copies occlude each other correctly.
                target = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                cam.targetTexture = target;
                cam.Render();
                // ReadPixels copies from RenderTexture.active, so the target must be active first.
                RenderTexture.active = target;
                Texture2D texture = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                texture.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0, false);
                // The second argument discards the CPU-side pixel copy after upload, and no
                // mipmaps are built.
                texture.Apply(false, true);
                texture.name = "statue_icon_" + key;
                // Detaches the camera before the finally block releases the temporary texture.
                cam.targetTexture = null;

                // Pivot at the centre, 100 pixels per unit.
                Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f), 100f);
                sprite.name = "statue_icon_" + key;
                return sprite;
            }
            catch (Exception e)
            {
                Plugin.Warn("icon for " + key + " could not be rendered (" + e.GetType().Name + "); it keeps the stone icon.");
                return null;
            }
            finally
            {
                // Puts back whatever render target was active on entry, before the temporary one
                // is released.
                RenderTexture.active = oldActive;
                if (target != null)
                {
                    RenderTexture.ReleaseTemporary(target);
                }
                if (stage != null)
                {
                    UnityEngine.Object.DestroyImmediate(stage);
                }
                if (camera != null)
                {
                    UnityEngine.Object.DestroyImmediate(camera);
                }
                if (lamp != null)
                {
                    UnityEngine.Object.DestroyImmediate(lamp);
                }
            }
        }
    }
}
