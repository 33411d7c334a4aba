/*
 * Eases the door's local yaw toward 85 degrees while Open and back to 0 otherwise, over roughly
 * 0.12 seconds.
 */
using UnityEngine;
namespace Quarador.Town{public sealed class TownCivicDoorMotion:MonoBehaviour{public bool Open;float velocity;
void Update(){float angle=Mathf.SmoothDampAngle(transform.localEulerAngles.y,Open?85:0,ref velocity,.12f,400,Time.deltaTime);transform.localRotation=Quaternion.Euler(0,angle,0);}}}
