/*
 * Maps latitude and longitude differences to local metres along a given north, derives a
 * horizontal true-north vector from camera and magnetometer data, and steps positions toward a
 * player.
 */
using UnityEngine;
namespace ArMmo {
public static class GeoEncounterMath {
    const double EarthRadius=6371000.0;
    public static Vector3 Offset(double originLat,double originLon,double targetLat,double targetLon,Vector3 north){
        const double radians=System.Math.PI/180d;
        // Wraps the longitude difference into [-180,180): origin 179 and target -179 give 2, not
        // -358.
        double dLon=(targetLon-originLon+540d)%360d-180d;
        float east=(float)(EarthRadius*dLon*radians*System.Math.Cos((originLat+targetLat)*.5d*radians));
        float northward=(float)(EarthRadius*(targetLat-originLat)*radians);
        north=Vector3.ProjectOnPlane(north,Vector3.up).normalized;
        // Cross(up, north) is the east axis; a vertical north normalizes to zero, giving a zero
        // offset.
        return north*northward+Vector3.Cross(Vector3.up,north)*east;
    }
    public static Vector3 TrueNorth(Quaternion cameraRotation,Vector3 deviceField,float declination){
        var cameraField=Vector3.ProjectOnPlane(cameraRotation*new Vector3(deviceField.x,deviceField.y,-deviceField.z),Vector3.up);
        return Quaternion.AngleAxis(-declination,Vector3.up)*cameraField.normalized;
    }
    public static Vector3 Approach(Vector3 position,Vector3 player,float stopDistance,float speed,float dt){
        var flat=Vector3.ProjectOnPlane(player-position,Vector3.up);
        float distance=flat.magnitude;
        if(distance<=stopDistance)return position;
        // The step is capped at the distance left past stopDistance, and a negative dt moves
        // nothing.
        return position+flat.normalized*Mathf.Min(distance-stopDistance,speed*Mathf.Max(0,dt));
    }
}
}
