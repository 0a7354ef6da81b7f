/*
 * Holds the carriage's box zone and spawn points; Contains tests whether a world point lies inside
 * that box.
 */
using Unity.Netcode;
using UnityEngine;

namespace LorlaRia
{
    /// <summary>
    /// Zona da carroça e os pontos de nascimento.
    /// </summary>
    public class Carriage : MonoBehaviour
    {
        public BoxCollider zone;
        public Transform[] spawns;

        public bool Contains(Vector3 worldPos)
        {
            // The point is moved into the collider's local space and compared against half the
            // size on each axis, with faces counting as inside.
            Vector3 l = zone.transform.InverseTransformPoint(worldPos) - zone.center;
            Vector3 h = zone.size * 0.5f;
            return Mathf.Abs(l.x) <= h.x && Mathf.Abs(l.y) <= h.y && Mathf.Abs(l.z) <= h.z;
        }
    }
}
