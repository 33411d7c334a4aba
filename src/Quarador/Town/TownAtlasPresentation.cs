/*
 * Static helpers for a town map drawn into a UI mesh. They pick tile colours, fit inclusive tile
 * bounds into a screen rect with square cells, and convert between tile coordinates and map
 * points. They also append quads and triangles for markers and outlined regions to a VertexHelper
 * the caller supplies.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
namespace Quarador.Town{public static class TownAtlasPresentation{public static readonly Color Fog=new Color(.035f,.045f,.065f,1),Land=new Color(.22f,.31f,.23f,1),Road=new Color(.74f,.67f,.46f,1),Obstacle=new Color(.14f,.17f,.19f,1),Water=new Color(.12f,.37f,.51f,1),Bridge=new Color(.94f,.82f,.57f,1);public const int TileAxisBudget=96;public const int LabelBudget=32;
/// <summary>
/// Bridge wins over water, and water over walkable. An unexplored tile is Fog whatever its terrain.
/// </summary>
public static Color Terrain(bool walkable,bool water,bool bridge,bool road)=>bridge?Bridge:water?Water:walkable?(road?Road:Land):Obstacle;public static Color Tile(bool explored,bool walkable,bool water,bool bridge,bool road)=>explored?Terrain(walkable,water,bridge,road):Fog;
/// <summary>
/// Bounds are inclusive, hence +1, and the smaller per-axis scale keeps cells square. For area
/// 300x200 and tiles 0..9 by 0..4, the scale is min(30,40)=30, giving a 300x150 rect centred with
/// 25 units spare above and below.
/// </summary>
public static Rect Fit(Rect area,TownPrototype.TownBounds b){float width=Mathf.Max(1,b.max_x-b.min_x+1),height=Mathf.Max(1,b.max_z-b.min_z+1),scale=Mathf.Min(area.width/width,area.height/height);return new Rect(area.center.x-width*scale*.5f,area.center.y-height*scale*.5f,width*scale,height*scale);}
/// <summary>
/// The +.5 places a tile at its centre, so min_x lands half a tile in from the left edge.
/// </summary>
public static Vector2 Point(Rect rect,TownPrototype.TownBounds b,float x,float z)=>new Vector2(rect.xMin+(x+.5f-b.min_x)/Mathf.Max(1,b.max_x-b.min_x+1)*rect.width,rect.yMin+(z+.5f-b.min_z)/Mathf.Max(1,b.max_z-b.min_z+1)*rect.height);
/// <summary>
/// The inverse of Point, returning false for points outside the rect. The clamp stops a point
/// exactly on the far edge from flooring to max+1.
/// </summary>
public static bool Cell(Rect rect,TownPrototype.TownBounds b,Vector2 point,out Vector2Int cell){cell=default;if(!rect.Contains(point))return false;cell=new Vector2Int(Mathf.Clamp(b.min_x+Mathf.FloorToInt((point.x-rect.xMin)/rect.width*(b.max_x-b.min_x+1)),b.min_x,b.max_x),Mathf.Clamp(b.min_z+Mathf.FloorToInt((point.y-rect.yMin)/rect.height*(b.max_z-b.min_z+1)),b.min_z,b.max_z));return true;}
/// <summary>
/// Converts a screen drag into tiles by undoing zoom and rect size. The floors of .01 and 1 keep
/// both divisors above zero.
/// </summary>
public static Vector2 Pan(Vector2 delta,float scale,Rect rect,TownPrototype.TownBounds b)=>new Vector2(delta.x/Mathf.Max(.01f,scale)*(b.max_x-b.min_x+1)/Mathf.Max(1,rect.width),delta.y/Mathf.Max(.01f,scale)*(b.max_z-b.min_z+1)/Mathf.Max(1,rect.height));
/// <summary>
/// The text symbol for each marker kind. Unknown kinds get an open diamond.
/// </summary>
public static string Glyph(string kind)=>kind=="sanctuary"?"+":kind=="supplies"?"◆":kind=="training"?"▲":kind=="depot"?"□":kind=="quest"?"!":kind=="exit"?"≡":"◇";
/// <summary>
/// Indices are taken relative to the current vertex count, so the quad can follow any geometry
/// already in the helper.
/// </summary>
static void Quad(VertexHelper vh,Vector2 c,float w,float h,Color tint){int i=vh.currentVertCount;vh.AddVert(c+new Vector2(-w/2,-h/2),tint,Vector2.zero);vh.AddVert(c+new Vector2(-w/2,h/2),tint,Vector2.zero);vh.AddVert(c+new Vector2(w/2,h/2),tint,Vector2.zero);vh.AddVert(c+new Vector2(w/2,-h/2),tint,Vector2.zero);vh.AddTriangle(i,i+1,i+2);vh.AddTriangle(i,i+2,i+3);}
static void Triangle(VertexHelper vh,Vector2 a,Vector2 b,Vector2 c,Color tint){int i=vh.currentVertCount;vh.AddVert(a,tint,Vector2.zero);vh.AddVert(b,tint,Vector2.zero);vh.AddVert(c,tint,Vector2.zero);vh.AddTriangle(i,i+1,i+2);}
/// <summary>
/// A square outline built from four bars two units thick, each offset half of size from p.
/// </summary>
public static void Ring(VertexHelper vh,Vector2 p,Color tint,float size){float h=size/2;Quad(vh,p+new Vector2(0,h),size,2,tint);Quad(vh,p-new Vector2(0,h),size,2,tint);Quad(vh,p+new Vector2(h,0),2,size,tint);Quad(vh,p-new Vector2(h,0),2,size,tint);}
/// <summary>
/// Clips the lead bounds to the view and returns false when they do not overlap. right+1 and high+1
/// extend the rect over the whole last tile.
/// </summary>
public static bool LeadRect(Rect map,TownPrototype.TownBounds view,TownPrototype.TownBounds lead,out Rect result){int left=Mathf.Max(view.min_x,lead.min_x),right=Mathf.Min(view.max_x,lead.max_x),low=Mathf.Max(view.min_z,lead.min_z),high=Mathf.Min(view.max_z,lead.max_z);result=default;if(left>right||low>high)return false;float width=Mathf.Max(1,view.max_x-view.min_x+1),height=Mathf.Max(1,view.max_z-view.min_z+1);result=Rect.MinMaxRect(map.xMin+(left-view.min_x)/width*map.width,map.yMin+(low-view.min_z)/height*map.height,map.xMin+(right+1-view.min_x)/width*map.width,map.yMin+(high+1-view.min_z)/height*map.height);return true;}
/// <summary>
/// Draws ten dashes per side, each 1/16 of that side long, centred at the fractions 0.05, 0.15 …
/// 0.95.
/// </summary>
public static void DrawLead(VertexHelper vh,Rect region,Color tint){const int n=10;for(int i=0;i<n;i++){float t=(i+.5f)/n;Quad(vh,new Vector2(Mathf.Lerp(region.xMin,region.xMax,t),region.yMin),region.width/16,2,tint);Quad(vh,new Vector2(Mathf.Lerp(region.xMin,region.xMax,t),region.yMax),region.width/16,2,tint);Quad(vh,new Vector2(region.xMin,Mathf.Lerp(region.yMin,region.yMax,t)),2,region.height/16,tint);Quad(vh,new Vector2(region.xMax,Mathf.Lerp(region.yMin,region.yMax,t)),2,region.height/16,tint);}}
/// <summary>
/// Each kind sits on a dark 17x17 backing. The default case draws a diamond from two triangles and
/// punches a dark 3x3 centre for every kind except "supplies", which keeps a solid diamond.
/// </summary>
public static void DrawGlyph(VertexHelper vh,Vector2 p,string kind,Color tint){Quad(vh,p,17,17,new Color(.025f,.035f,.045f,.97f));switch(kind){case "sanctuary":Quad(vh,p,11,3,tint);Quad(vh,p,3,11,tint);break;case "quest":Quad(vh,p+new Vector2(0,2),3,7,tint);Quad(vh,p-new Vector2(0,5),3,3,tint);break;case "depot":Ring(vh,p,tint,10);break;case "training":Triangle(vh,p+new Vector2(0,6),p+new Vector2(-6,-5),p+new Vector2(6,-5),tint);break;case "exit":for(int i=0;i<3;i++)Quad(vh,p+new Vector2(0,i*4-4),11,2,tint);break;default:Triangle(vh,p+new Vector2(0,6),p+new Vector2(-6,0),p+new Vector2(0,-6),tint);Triangle(vh,p+new Vector2(0,6),p+new Vector2(0,-6),p+new Vector2(6,0),tint);if(kind!="supplies")Quad(vh,p,3,3,new Color(.025f,.035f,.045f));break;}}}}
