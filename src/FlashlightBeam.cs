/*
 * Builds a fake volumetric light cone as a child of the spotlight on the same object, sized from
 * the spot angle. Each frame the cone is shown only while the spotlight is on and bright, and it
 * is tinted with the spotlight's color. Start creates the child object, the mesh, the renderer and
 * the property block that LateUpdate relies on. Cone generates the mesh once, and OnDestroy frees
 * it.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace LorlaRia
{
    /// Cone de luz volumétrica falsa, filho do spotlight:
    /// cone aberto cuja cor acompanha a do spotlight.
    [RequireComponent(typeof(Light))]
    public class FlashlightBeam : MonoBehaviour
    {
        static readonly int ColorId = Shader.PropertyToID("_Color");
        public float length = 9f;
        public Material beamMaterial;
        Light spot;
        MeshRenderer mr;
        MaterialPropertyBlock mpb;
        Mesh cone;

        void Start()
        {
            spot = GetComponent<Light>();
            var go = new GameObject("Beam");
            go.transform.SetParent(transform, false);
            // Layer 2 is Unity's built-in Ignore Raycast layer, so the beam is left out of default
            // raycasts.
            go.layer = 2;
            // The far radius is the spot cone's own radius at the given length, shrunk to 85%. For
            // example, a 60° spot with length 9 gives tan(30°) × 9 × 0.85 ≈ 4.42.
            var radius = Mathf.Tan(spot.spotAngle * 0.5f * Mathf.Deg2Rad) * length * 0.85f;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = cone = Cone(24, length, radius);
            mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = beamMaterial;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mpb = new MaterialPropertyBlock();
        }

        // The cone is made at run time, so it goes with the beam.
        void OnDestroy() { if (cone) Destroy(cone); }

        void LateUpdate()
        {
            // mr is only assigned in Start, so nothing runs before the beam exists.
            if (!mr) return;
            // A spotlight dimmed to intensity 4 or below hides the beam, even when the light is
            // still enabled.
            mr.enabled = spot.enabled && spot.intensity > 4f;
            // The property block recolors this renderer alone, so the shared beamMaterial is not
            // changed.
            mpb.SetColor(ColorId, spot.color);
            mr.SetPropertyBlock(mpb);
        }

        /// <summary>
        /// Builds an open cone with no caps. It has a near ring of seg vertices at radius 0.03 at
        /// the origin and a far ring of radius radius at z = len.
        /// </summary>
        static Mesh Cone(int seg, float len, float radius)
        {
            var v = new Vector3[seg * 2];
            var n = new Vector3[seg * 2];
            var uv = new Vector2[seg * 2];
            var tri = new int[seg * 6];
            for (int i = 0; i < seg; i++)
            {
                float a = (float)i / seg * Mathf.PI * 2f;
                var dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
                v[i] = dir * 0.03f;                        // base estreita
                v[i + seg] = dir * radius + Vector3.forward * len;
                // The normal leans back against +Z by the side's slope radius/len, so it is
                // perpendicular to the slanted surface.
                var nn = (dir - Vector3.forward * (radius / len)).normalized;
                n[i] = nn; n[i + seg] = nn;
                uv[i] = new Vector2((float)i / seg, 0);
                uv[i + seg] = new Vector2((float)i / seg, 1);
                int ni = (i + 1) % seg;
                int t = i * 6;
                // Each side quad is split into two triangles. The % seg step wraps the last
                // segment back to vertex 0, which closes the loop.
                tri[t] = i; tri[t + 1] = i + seg; tri[t + 2] = ni;
                tri[t + 3] = ni; tri[t + 4] = i + seg; tri[t + 5] = ni + seg;
            }
            var mesh = new Mesh { name = "BeamCone", vertices = v, normals = n, uv = uv, triangles = tri };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
