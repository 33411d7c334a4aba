/*
 * Computes the rectangle of 32-unit ground chunks, in chunk coordinates on x and z, that the
 * camera can see. The four viewport corners are cast against horizontal planes at heights -0.2 and
 * 8. The bounds of the hit points are then padded and floored to chunk indices.
 */
using UnityEngine;

namespace Quarador.Town {
/// <summary>Camera-driven chunk selection for the MMO settlement.</summary>
public static class TownViewStreaming {
    public const int ChunkSize = 32;
    public const int BuildsPerFrame = 2;

    public static RectInt Window(Camera camera, Vector3 player, float padding = 10f) {
        float minX = float.PositiveInfinity, minZ = float.PositiveInfinity,
              maxX = float.NegativeInfinity, maxZ = float.NegativeInfinity;
        Plane ground = new Plane(Vector3.up, Vector3.zero);
        if (camera && ground.Raycast(camera.ViewportPointToRay(new Vector3(.5f, .5f)), out float center)) {
            Vector3 aim = camera.ViewportPointToRay(new Vector3(.5f, .5f)).GetPoint(center);
            // When the view center lands more than 128 units from the player, every hit is shifted
            // by player minus aim, re-centering the window on the player.
            Vector3 desync = new Vector2(aim.x - player.x, aim.z - player.z).sqrMagnitude > 128f * 128f ? player - aim : Vector3.zero;
            for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++) for (int level = 0; level < 2; level++) {
                float height = level == 0 ? -.2f : 8f;
                Ray ray = camera.ViewportPointToRay(new Vector3(x, y));
                if (!new Plane(Vector3.up, new Vector3(0, height, 0)).Raycast(ray, out float d)) continue;
                Vector3 p = ray.GetPoint(d) + desync;
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
            }
        }
        // With no camera or no hits, a 48-unit square around the player is used.
        if (float.IsInfinity(minX)) { minX = player.x - 24; maxX = player.x + 24; minZ = player.z - 24; maxZ = player.z + 24; }
        int x0 = Mathf.FloorToInt((minX - padding) / ChunkSize), z0 = Mathf.FloorToInt((minZ - padding) / ChunkSize);
        int x1 = Mathf.FloorToInt((maxX + padding) / ChunkSize), z1 = Mathf.FloorToInt((maxZ + padding) / ChunkSize);
        return new RectInt(x0, z0, x1 - x0 + 1, z1 - z0 + 1);
    }
} }
