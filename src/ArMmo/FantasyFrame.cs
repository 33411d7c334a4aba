/*
 * Builds a decorative UI frame as a procedural mesh: beveled octagon fills stacked at growing
 * insets, plus thin lines and diamond studs. The modern path draws a flat, dark look and returns
 * early; otherwise layered walnut, gold and leather bands are drawn. Select changes the highlight
 * colours and triggers a rebuild. Attach places the frame as a stretched, first-drawn child of an
 * existing rect.
 */
using UnityEngine;
using UnityEngine.UI;
namespace ArMmo {
public sealed class FantasyFrame : MaskableGraphic {
    public enum Style { Panel, Button, Primary, Medallion }
    public Style style; public bool modern;
    bool selected;
    /// <summary>
    /// Returns early when unchanged, so SetVerticesDirty, which makes Unity rerun OnPopulateMesh,
    /// only fires when the highlight really flips.
    /// </summary>
    public void Select(bool value){ if(selected==value) return; selected=value; SetVerticesDirty(); }
    protected override void OnPopulateMesh(VertexHelper v){
        v.Clear(); Rect r=rectTransform.rect;
        // Fills at insets 0 and 1 leave a one-unit rim around a darker body; the ornate layers
        // below are skipped by the return.
        if(modern){ Fill(v,r,0,new Color(.085f,.095f,.11f),new Color(.16f,.18f,.21f)); Fill(v,r,1,new Color(.026f,.031f,.038f),new Color(.065f,.072f,.084f));
        if(selected){Fill(v,r,2,new Color(.05f,.11f,.12f),new Color(.09f,.18f,.17f)); Line(v,new Vector2(r.x+6,r.y+2),new Vector2(r.xMax-6,r.y+2),2,new Color(.42f,.68f,.62f)); Line(v,new Vector2(r.x+6,r.yMax-2),new Vector2(r.xMax-6,r.yMax-2),1,new Color(.55f,.46f,.3f,.65f));}
        if(style==Style.Panel){Line(v,new Vector2(r.x+12,r.yMax-1),new Vector2(r.xMax-12,r.yMax-1),1,new Color(.55f,.46f,.3f,.85f)); Line(v,new Vector2(r.x+12,r.y+1),new Vector2(r.xMax-12,r.y+1),1,new Color(.14f,.2f,.22f,.55f));}
        if(style==Style.Button&&!selected) Line(v,new Vector2(r.x+8,r.yMax-1),new Vector2(r.xMax-8,r.yMax-1),1,new Color(.48f,.4f,.26f,.45f));
        return; }
        // Fills at insets 0, 1, 2.4, 3.4 and 4.6 are added in order, so each later one covers the
        // middle of the one before and only a rim of each shows.
        var walnut=new Color(.45f,.32f,.14f); var gold=new Color(.87f,.69f,.36f);
        var leather=new Color(.04f,.04f,.043f);
        if(selected){walnut=new Color(.72f,.5f,.19f);gold=new Color(1,.84f,.46f);}
        Fill(v,r,0,new Color(0,0,0,.8f),new Color(.015f,.02f,.025f)); Fill(v,r,1,walnut,gold);
        Fill(v,r,2.4f,new Color(.12f,.12f,.09f),new Color(.32f,.28f,.18f));
        Fill(v,r,3.4f,new Color(.30f,.23f,.12f),new Color(.62f,.47f,.24f));
        Color leatherC=style==Style.Primary?new Color(.14f,.36f,.34f):(style==Style.Button?new Color(.12f,.105f,.09f):new Color(.085f,.084f,.083f));
        if(selected) leatherC=new Color(.30f,.27f,.16f);
        Fill(v,r,4.6f,leather,leatherC);
        if(style!=Style.Medallion) {
            Line(v,new Vector2(r.xMin+12,r.yMax-7),new Vector2(r.xMax-12,r.yMax-7),.65f,new Color(.85f,.73f,.44f,.42f));
            // i%2 picks left or right and i<2 picks bottom or top, so i=0..3 give bottom-left,
            // bottom-right, top-left and top-right, 8 units in.
            for(int i=0;i<4;i++){Vector2 p=new Vector2((i%2==0)?r.xMin+8:r.xMax-8,(i<2)?r.yMin+8:r.yMax-8);Diamond(v,p,2.4f,walnut);Diamond(v,p+Vector2.up*.5f,1.2f,gold);}
            if(style==Style.Panel){float y=r.yMax-4;Diamond(v,new Vector2(r.center.x,y),4,gold);Line(v,new Vector2(r.center.x-34,y),new Vector2(r.center.x-8,y),1,gold);Line(v,new Vector2(r.center.x+8,y),new Vector2(r.center.x+34,y),1,gold);}
        } else {
            Diamond(v,new Vector2(r.center.x,r.yMax-2),3.5f,gold); Diamond(v,new Vector2(r.center.x,r.yMin+2),3.5f,gold);
        }
    }
    /// <summary>
    /// Shrinks r by inset on every side and draws nothing if no area is left. Bevel e is 27% of the
    /// shorter side for Medallion, else 15% capped at 8: 100x40 gives 6, 200x100 gives 8.
    /// </summary>
    void Fill(VertexHelper v,Rect r,float inset,Color bottom,Color top){r=new Rect(r.x+inset,r.y+inset,r.width-inset*2,r.height-inset*2);if(r.width<=0||r.height<=0)return;float e=style==Style.Medallion?Mathf.Min(r.width,r.height)*.27f:Mathf.Min(8,Mathf.Min(r.width,r.height)*.15f);
        Vector2[] q={new(r.xMin+e,r.yMin),new(r.xMax-e,r.yMin),new(r.xMax,r.yMin+e),new(r.xMax,r.yMax-e),new(r.xMax-e,r.yMax),new(r.xMin+e,r.yMax),new(r.xMin,r.yMax-e),new(r.xMin,r.yMin+e)};int b=v.currentVertCount;
        v.AddVert(r.center,Color.Lerp(bottom,top,.5f)*color,Vector2.zero);
        // Vertex tint follows height in the rect for a bottom-to-top gradient; the eight triangles
        // fan from the centre vertex, with (i+1)%8 closing back to the first corner.
        foreach(Vector2 p in q)v.AddVert(p,Color.Lerp(bottom,top,(p.y-r.yMin)/r.height)*color,Vector2.zero);for(int i=0;i<8;i++)v.AddTriangle(b,b+1+i,b+1+(i+1)%8);}
    void Diamond(VertexHelper v,Vector2 p,float s,Color c){Triangle(v,p+Vector2.up*s,p+Vector2.right*s,p+Vector2.down*s,c);Triangle(v,p+Vector2.down*s,p+Vector2.left*s,p+Vector2.up*s,c);}
    void Triangle(VertexHelper v,Vector2 a,Vector2 b,Vector2 c,Color tint){int i=v.currentVertCount;v.AddVert(a,tint*color,Vector2.zero);v.AddVert(b,tint*color,Vector2.zero);v.AddVert(c,tint*color,Vector2.zero);v.AddTriangle(i,i+1,i+2);}
    /// <summary>
    /// n is the unit perpendicular scaled to half the width, so the two triangles form a quad
    /// centred on a-b.
    /// </summary>
    void Line(VertexHelper v,Vector2 a,Vector2 b,float width,Color c){var n=new Vector2(-(b-a).y,(b-a).x).normalized*width/2;Triangle(v,a-n,a+n,b+n,c);Triangle(v,a-n,b+n,b-n,c);}
    public static FantasyFrame Attach(RectTransform rect,Style style){
        // Clears the host Image so only the drawn frame shows. The child goes first among siblings
        // so it renders behind them, stretches to fill the rect, and ignores raycasts.
        rect.GetComponent<Image>().color=Color.clear;
        var caseGo=new GameObject("Forged frame",typeof(RectTransform),typeof(CanvasRenderer),typeof(FantasyFrame));
        var t=(RectTransform)caseGo.transform;t.SetParent(rect,false);t.SetAsFirstSibling();
        t.anchorMin=Vector2.zero;t.anchorMax=Vector2.one;t.offsetMin=t.offsetMax=Vector2.zero;
        var f=caseGo.GetComponent<FantasyFrame>();f.style=style;f.raycastTarget=false;
        return f;
    }
}
}
