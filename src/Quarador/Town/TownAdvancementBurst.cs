/*
 * Draws a radial burst of 32 streaks, each with a small mote beyond it, as a UI graphic driven by
 * the externally set Elapsed time. The burst spreads outward and fades over 1.4 seconds, after
 * which the mesh is left empty. Level switches the tint from teal to warm orange.
 */
using UnityEngine;
using UnityEngine.UI;
namespace Quarador.Town{[RequireComponent(typeof(CanvasRenderer))]public sealed class TownAdvancementBurst:MaskableGraphic{public float Elapsed;public bool Level;
/// <summary>
/// Reach grows at one of five speeds picked by i%5: for ray 3 at t=0.5 it is 38+0.5*(90+3*20)=113
/// units. Streak alpha falls with fade squared, and even rays are brighter than odd ones.
/// </summary>
protected override void OnPopulateMesh(VertexHelper v){void Quad(Vector2 pos,Vector2 direction,float length,float width,Color tint){var perpendicular=new Vector2(-direction.y,direction.x)*width;int b=v.currentVertCount;v.AddVert(pos-perpendicular,tint,Vector2.zero);v.AddVert(pos+perpendicular,tint,Vector2.zero);v.AddVert(pos+direction*length+perpendicular,tint,Vector2.zero);v.AddVert(pos+direction*length-perpendicular,tint,Vector2.zero);v.AddTriangle(b,b+1,b+2);v.AddTriangle(b,b+2,b+3);}v.Clear();float t=Elapsed;if(t>1.4f)return;var center=rectTransform.rect.center;float fade=Mathf.Clamp01(1f-t/1.4f);var baseColor=Level?new Color(1f,.72f,.30f):new Color(.46f,.86f,.81f);for(int i=0;i<32;i++){float angle=i*Mathf.PI*2f/32+.08f*Mathf.Sin(i*3);var direction=new Vector2(Mathf.Cos(angle),Mathf.Sin(angle));float reach=38f+t*(90+i%5*20);var color=baseColor;color.a=fade*fade*(i%2==0?.9f:.5f);Quad(center+direction*reach,direction,24+i%4*12,1.2f,color);var mote=baseColor;mote.a=fade*.7f;Quad(center+direction*(reach+55),new Vector2(0,1),3,1.4f,mote);}}}}
