/*
 * Keeps this object four units above Focus each LateUpdate while Focus exists.
 */
using UnityEngine;

namespace Quarador.Town
{
    public sealed class TownProvinceExplorerLight : MonoBehaviour
    {
        public Transform Focus;
        private void LateUpdate() { if (Focus) transform.position = Focus.position + Vector3.up * 4; }
    }
}
