/*
 * Enables Light only while Focus is within 18 units horizontally, ignoring height.
 */
using UnityEngine;
namespace Quarador.Town{public sealed class TownCivicLightRange:MonoBehaviour{public Transform Focus;public Light Light;
void Update(){if(Focus&&Light){var delta=Focus.position-Light.transform.position;delta.y=0;Light.enabled=delta.sqrMagnitude<18*18;}}}}
