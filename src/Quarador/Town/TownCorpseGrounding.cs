/*
 * Lifts a posed corpse so its lowest visible point sits just above world height zero. Begin
 * collects the child renderers and runs Settle at once, then keeps the component enabled so
 * LateUpdate re-runs Settle every frame for two seconds of unscaled time, following a pose that is
 * still changing. Settle measures skinned meshes vertex by vertex from a baked copy, and plain
 * meshes by their bounds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Quarador.Town
{
    public sealed class TownCorpseGrounding : MonoBehaviour
    {
        private const float SurfaceClearance = 0.075f;
        /// <summary>
        /// Reused buffer and scratch mesh, so each Settle pass allocates no new vertex lists or
        /// meshes.
        /// </summary>
        private readonly List<Vector3> vertices = new List<Vector3>();
        private Mesh scratch;
        private Renderer[] bodies;
        private float until;

        public void Begin()
        {
            // Renderers are captured once here; children added later are not measured.
            bodies = GetComponentsInChildren<Renderer>();
            // The scratch mesh is created only on the first Begin, so repeated calls reuse it.
            if (!scratch)
            {
                scratch = new Mesh { name = "Corpse pose grounding" };
            }
            until = Time.unscaledTime + 2;
            enabled = true;
            Settle();
        }

        public void Settle()
        {
            if (bodies == null)
            {
                return;
            }
            // Stays infinite when no renderer is usable, for example all disabled or of another
            // renderer type, and then no move is made.
            float lowest = float.PositiveInfinity;
            foreach (Renderer body in bodies)
            {
                if (!body || !body.enabled || !body.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (body is SkinnedMeshRenderer skinned)
                {
                    // Baking without scale gives the posed local vertices; TransformPoint
                    // then applies scale and maps them to world space.
                    skinned.BakeMesh(scratch, false);
                    scratch.GetVertices(vertices);
                    foreach (Vector3 vertex in vertices)
                    {
                        lowest = Mathf.Min(lowest, skinned.transform.TransformPoint(vertex).y);
                    }
                }
                else if (body is MeshRenderer)
                {
                    lowest = Mathf.Min(lowest, body.bounds.min.y);
                }
            }
            if (!float.IsInfinity(lowest))
            {
                // Shifts by the gap between the clearance and the lowest point: a lowest y of -0.3
                // moves the object up 0.375, leaving that point at 0.075.
                transform.position += Vector3.up * (SurfaceClearance - lowest);
            }
        }

        private void LateUpdate()
        {
            Settle();
            if (Time.unscaledTime >= until)
            {
                enabled = false;
            }
        }

        private void OnDestroy()
        {
            if (scratch)
            {
                Destroy(scratch);
            }
        }
    }
}
