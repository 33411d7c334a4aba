/*
 * Renders vector map tiles into one UI mesh and pans the view by dragging. Feature points go from
 * tile-local units to canvas pixels around a movable center. Layers are painted in a fixed order
 * so roads land on top, and filled areas are triangulated by ear clipping.
 */
using UnityEngine;using UnityEngine.EventSystems;using UnityEngine.UI;using System.Collections.Generic;
namespace ArMmo{public sealed class WorldMapGraphic:MaskableGraphic,IDragHandler{public readonly List<MapTile> tiles=new();public float scale=600f;public WorldMap owner;public Vector2 center;
 /// <summary>
 /// Points are divided by the feature extent, scale is pixels per tile, and y is negated. With
 /// center (10.5, 20.5), tile (10, 20) and a point at half the extent, the result is (0, 0).
 /// </summary>
 public Vector2 ScreenPoint(MapTile tile,MapTile.Feature f,Vector2 p)=> new Vector2((tile.x-center.x+p.x/f.extent)*scale,-(tile.y-center.y+p.y/f.extent)*scale);
 /// <summary>
 /// Dividing the screen delta by scale and the canvas scale factor gives tile units.
 /// </summary>
 public void OnDrag(PointerEventData e){var canvas=GetComponentInParent<Canvas>();center+=new Vector2(-e.delta.x,e.delta.y)/(scale*canvas.scaleFactor);
    // Keeps the view inside the tiles' bounding box. When the view is wider than the tiles, halfW
    // is half their span and the center is pinned to their midpoint.
    if(tiles.Count>0){float minX=float.MaxValue,minY=minX,maxX=float.MinValue,maxY=maxX;foreach(MapTile tile in tiles){minX=Mathf.Min(minX,tile.x);minY=Mathf.Min(minY,tile.y);maxX=Mathf.Max(maxX,tile.x+1);maxY=Mathf.Max(maxY,tile.y+1);}float halfW=Mathf.Min((maxX-minX)*.5f,rectTransform.rect.width/scale*.5f),halfH=Mathf.Min((maxY-minY)*.5f,rectTransform.rect.height/scale*.5f);center=new Vector2(Mathf.Clamp(center.x,minX+halfW,maxX-halfW),Mathf.Clamp(center.y,minY+halfH,maxY-halfH));}SetVerticesDirty();}
 protected override void OnPopulateMesh(VertexHelper vh){vh.Clear();Rect r=rectTransform.rect;Quad(vh,new Vector2(r.xMin,r.yMin),new Vector2(r.xMax,r.yMin),new Vector2(r.xMax,r.yMax),new Vector2(r.xMin,r.yMax),new Color(.37f,.47f,.34f));
    // Paths whose pixel bounds lie more than 15 beyond the rect are culled. Lines are drawn twice,
    // a wider dark casing and then the colored core, with width scaled by zoom between 0.7x and
    // 2x.
    foreach(string layer in new[]{"landcover","landuse","park","water","waterway","building","transportation"})foreach(MapTile tile in tiles)foreach(MapTile.Feature f in tile.features){if(f.layer!=layer)continue;Color c=layer=="water"||layer=="waterway"?new Color(.16f,.36f,.41f):layer=="building"?new Color(.53f,.43f,.3f):new Color(.26f,.4f,.29f);if(layer=="landuse")c=new Color(.46f,.52f,.36f);if(layer=="transportation"&&(f.Tag("class")=="rail"||f.Tag("class")=="aerialway"||f.Tag("class")=="ferry"))continue;foreach(List<Vector2> path in f.paths){if(path.Count<2||vh.currentVertCount>58000)continue;List<Vector2> p=new(path.Count);float minX=float.MaxValue,minY=minX,maxX=float.MinValue,maxY=maxX;foreach(Vector2 value in path){Vector2 screen=ScreenPoint(tile,f,value);p.Add(screen);minX=Mathf.Min(minX,screen.x);minY=Mathf.Min(minY,screen.y);maxX=Mathf.Max(maxX,screen.x);maxY=Mathf.Max(maxY,screen.y);}if(maxX<r.xMin-15||minX>r.xMax+15||maxY<r.yMin-15||minY>r.yMax+15)continue;if(f.type==3)Polygon(vh,p,c);else if(f.type==2){float width=layer=="waterway"?3:f.Tag("class")=="path"?2:f.Tag("class")=="motorway"?9:5;width*=Mathf.Clamp(scale/600,.7f,2);for(int i=1;i<p.Count;i++)Line(vh,p[i-1],p[i],width+2,new Color(.33f,.4f,.26f));for(int i=1;i<p.Count;i++)Line(vh,p[i-1],p[i],width,layer=="waterway"?c:new Color(.75f,.71f,.51f));}}}}
 static void Quad(VertexHelper v,Vector2 a,Vector2 b,Vector2 c,Vector2 d,Color color){if(v.currentVertCount>64000)return;int i=v.currentVertCount;v.AddVert(a,color,Vector2.zero);v.AddVert(b,color,Vector2.zero);v.AddVert(c,color,Vector2.zero);v.AddVert(d,color,Vector2.zero);v.AddTriangle(i,i+1,i+2);v.AddTriangle(i,i+2,i+3);}
 /// <summary>
 /// Offsets both ends by half the width along the segment's perpendicular.
 /// </summary>
 static void Line(VertexHelper v,Vector2 a,Vector2 b,float width,Color c){Vector2 n=new Vector2(-(b-a).y,(b-a).x).normalized*width*.5f;Quad(v,a-n,b-n,b+n,a+n,c);}
 static float Cross(Vector2 a,Vector2 b,Vector2 c)=>(b.x-a.x)*(c.y-a.y)-(b.y-a.y)*(c.x-a.x);
 /// <summary>
 /// Uses a shoelace sum. Rings with non-negative signed area are skipped, and the index order is
 /// reversed so that ears turn counter-clockwise.
 /// </summary>
 static void Polygon(VertexHelper vh,List<Vector2> p,Color color){if(p.Count>700)return;float area=0f;for(int a=0,b=p.Count-1;a<p.Count;b=a++)area+=p[b].x*p[a].y-p[a].x*p[b].y;if(area>=0)return;List<int> order=new();for(int i=p.Count-1;i>=0;i--)order.Add(i);int first=vh.currentVertCount;foreach(Vector2 value in p)vh.AddVert(value,color,Vector2.zero);
    // Caps the passes at n² to bound the work.
    int limit=p.Count*p.Count;
    while(order.Count>2 && limit-- > 0){
        bool clipped=false;
        for(int i=0;i<order.Count;i++){
            int a=order[(i+order.Count-1)%order.Count],b=order[i],c=order[(i+1)%order.Count];
            if(Cross(p[a],p[b],p[c])<=.001f)continue;
            bool empty=true;
            foreach(int candidate in order){
                if(candidate==a||candidate==b||candidate==c)continue;
                // Any remaining vertex inside or on the candidate triangle blocks the ear.
                if(Cross(p[a],p[b],p[candidate])>=0&&Cross(p[b],p[c],p[candidate])>=0&&Cross(p[c],p[a],p[candidate])>=0){empty=false;break;}
            }
            if(!empty)continue;
            vh.AddTriangle(first+a,first+b,first+c);order.RemoveAt(i);clipped=true;break;
        }
        // When no ear is found, the ring is degenerate or crosses itself, and the fill stays
        // partial.
        if(!clipped)break;
    }
}
}}
