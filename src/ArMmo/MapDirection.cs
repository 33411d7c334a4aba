/*
 * Turns coordinates and headings into navigation cues: the initial great-circle bearing between
 * two latitude/longitude points, wrapped to 0–360°, plus helpers that ease a heading toward a
 * target, name its compass sector and phrase the turn needed.
 */
using UnityEngine;
namespace ArMmo { public static class MapDirection { public static float Bearing(double lat,double lon,double targetLat,double targetLon) { double a=lat*System.Math.PI/180,b=targetLat*System.Math.PI/180,c=(targetLon-lon)*System.Math.PI/180; return Mathf.Repeat((float)(System.Math.Atan2(System.Math.Sin(c)*System.Math.Cos(b),System.Math.Cos(a)*System.Math.Sin(b)-System.Math.Sin(a)*System.Math.Cos(b)*System.Math.Cos(c))*180/System.Math.PI),360f); }
    /// <summary>
    /// Rounds to the nearest 45° sector, so 350° gives 7.78, which rounds to 8, and %8 wraps it
    /// back to N.
    /// </summary>
    public static string Cardinal(float degrees) { string[] names={"N","NE","E","SE","S","SW","W","NW"}; return names[Mathf.RoundToInt(Mathf.Repeat(degrees,360f)/45f)%8]; }
    public static float Smooth(float from,float to,float dt) { float weight=1f-Mathf.Exp(-6f*Mathf.Max(0,dt)); return Mathf.Repeat(from+Mathf.DeltaAngle(from,to)*weight,360f); }
    public static string Turn(float heading,float bearing) { float a=Mathf.DeltaAngle(heading,bearing); if(Mathf.Abs(a)<=15f)return "Ahead"; if(Mathf.Abs(a)>=165f)return "Behind you"; return (a>0?"Right ":"Left ")+Mathf.Abs(a).ToString("0")+"°"; } } }
