/*
 * Renders a piece's mesh parts into a 128×128 sprite. Each part's mesh and materials are copied
 * onto a new object under a temporary stage, posed as it sits relative to the piece root, while
 * world bounds are merged. A disabled camera is framed on those bounds and a directional light is
 * added, both culled to the icon layer. The camera renders once into a temporary render texture,
 * which is read back into a Texture2D wrapped in the returned Sprite. The finally block restores
 * the active render texture and frees the temporaries on every exit; the texture and sprite go to
 * the caller.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace TelneRex
{
    /// Icons that match our geometry. The visible parts are rendered offscreen instead: a throwaway
    /// camera and lamp, and a throwaway root at y=8000 on layer 31, which only that camera and lamp see.
    /// Parts are the renderers the builder hands over: rh_new and the leaf visuals.
    /// No graphics device: this returns null and the piece keeps its vanilla icon.
    internal static class Icon
    {
        private const int Layer = 31;
        private const int Size = 128;

        internal static Sprite Render(GameObject piece, string key, System.Collections.Generic.List<MeshRenderer> parts)
        {
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return null;
            GameObject stage = null; GameObject camGo = null; GameObject lightGo = null;
            RenderTexture rt = null; RenderTexture prev = RenderTexture.active;
            try
            {
                stage = new GameObject("TelneRex_IconStage");
                stage.transform.position = new Vector3(0f, 8000f, 0f);

                Bounds? bounds = null;
                Matrix4x4 worldToRoot = piece.transform.worldToLocalMatrix;
                foreach (MeshRenderer mr in parts)
                {
                    MeshFilter mf = mr.GetComponent<MeshFilter>();
                    // A part is skipped if it has no MeshFilter, no shared mesh or no parent.
                    if (mf == null || mf.sharedMesh == null || mr.transform.parent == null) continue;
                    // the part's pose relative to the piece root
                    Matrix4x4 l2r = worldToRoot * mr.transform.localToWorldMatrix;
                    GameObject part = new GameObject("icon_part");
                    part.layer = Layer;
                    part.transform.SetParent(stage.transform, false);
                    // Column 3 of the matrix is its translation, so each copy keeps its offset
                    // from the piece root, now measured from the stage.
                    part.transform.localPosition = l2r.GetColumn(3);
                    part.transform.localRotation = l2r.rotation;
                    part.transform.localScale = l2r.lossyScale;
                    part.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    MeshRenderer r = part.AddComponent<MeshRenderer>();
                    r.sharedMaterials = mr.sharedMaterials;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    // Read after the pose is set, so these world bounds include the stage's y=8000
                    // offset.
                    Bounds b = r.bounds;
                    if (bounds.HasValue)
                    {
                        Bounds merged = bounds.Value;
                        merged.Encapsulate(b);
                        bounds = merged;
                    }
                    else bounds = b;
                }
                // With no usable part there is nothing to frame; the finally block still destroys
                // the stage.
                if (!bounds.HasValue) return null;
                Bounds ibounds = bounds.Value;

                camGo = new GameObject("TelneRex_IconCam");
                Camera cam = camGo.AddComponent<Camera>();
                // A disabled camera renders nothing by itself; it renders only through the
                // explicit Render() call below.
                cam.enabled = false;
                cam.cullingMask = 1 << Layer;
                cam.clearFlags = CameraClearFlags.SolidColor;
                // Zero alpha leaves the area around the piece transparent.
                cam.backgroundColor = new Color(0, 0, 0, 0);
                cam.fieldOfView = 30f;
                cam.allowHDR = false;
                cam.allowMSAA = false;

                // standard box framing around the bounds
                Vector3 dir = new Vector3(0.45f, 0.25f, 1f).normalized;
                float ext = ibounds.extents.magnitude;
                // The extents magnitude is the radius of a sphere around the box; dividing by sin
                // of half the field of view gives the distance at which it fits, with 2% margin.
                // For ext = 1: 1 / sin 15° ≈ 3.86, ×1.02 ≈ 3.94.
                float rad = ext / Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.02f;
                cam.transform.position = ibounds.center + dir * rad;
                cam.transform.LookAt(ibounds.center);
                // The clip planes bracket that sphere with margin, e.g. near 1.94 and far 5.94 for
                // the numbers above.
                cam.nearClipPlane = Mathf.Max(0.05f, rad - ext * 2f);
                cam.farClipPlane = rad + ext * 2f;

                lightGo = new GameObject("TelneRex_IconLight");
                Light light = lightGo.AddComponent<Light>();
                light.type = LightType.Directional;
                light.cullingMask = 1 << Layer;
                light.intensity = 1.3f;
                light.color = new Color(1f, 0.97f, 0.92f);
                lightGo.transform.rotation = Quaternion.LookRotation(-new Vector3(-0.4f, 0.8f, 0.6f).normalized);

                rt = RenderTexture.GetTemporary(Size, Size, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                cam.targetTexture = rt;
                cam.Render();

                // ReadPixels reads from the active render texture, so it must be set first.
                RenderTexture.active = rt;
                Texture2D t = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                t.ReadPixels(new Rect(0, 0, Size, Size), 0, 0, false);
                t.Apply(false, false);
                t.name = "vrh_icon_" + key;
                // Detaches the texture before it is released in the finally block.
                cam.targetTexture = null;
                // Centre pivot, 100 pixels per unit.
                Sprite s = Sprite.Create(t, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
                s.name = "vrh_icon_" + key;
                return s;
            }
            catch (System.Exception e)
            {
                Plugin.Warn("icon for " + key + " could not be rendered (" + e.GetType().Name + "); it keeps the vanilla icon.");
                return null;
            }
            finally
            {
                RenderTexture.active = prev;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                if (stage != null) Object.DestroyImmediate(stage);
                if (camGo != null) Object.DestroyImmediate(camGo);
                if (lightGo != null) Object.DestroyImmediate(lightGo);
            }
        }
    }
}
