/*
 * Builds procedural town scenery (fountain, street drains, a gate banner, shop interiors, terrain
 * planes and chunked painted-ground meshes) under environmentParent, and handles the shift-click
 * tile readout, the temple respawn service and the bottom utility toolbar. Meshes built here go
 * into architectureMeshes and materials made with new Material go into materials.
 * ConfigureUnityPaintedWorld fills paintedWorld, paintedWorldChunks and paintedWorldMaterial,
 * which BuildUnityPaintedChunk then reads per chunk. BuildUtilityToolbar creates utilityToolbar
 * and utilityButtons; TickUtilityToolbar attaches the desktop window on its first call after that
 * and recolours the buttons every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.XR.ARFoundation;

namespace Quarador.Town
{
public sealed partial class TownPrototype : MonoBehaviour
{
    void ModernFountain(int x,int z)
    {
        // When PlaceMeshyTest returns true, none of the primitive fountain below is built.
        if (PlaceMeshyTest("Fountain", x, z, 0f, 1f)) return;
        var water=Mat("Deep fountain water",new Color(.06f,.16f,.16f));water.SetFloat("_Glossiness",.8f);
        // Unity's cylinder primitive is two units tall, so a Y scale of .18 gives a .36 basin
        // whose centre at .18 puts its bottom on the ground.
        Shape("Fountain basin",PrimitiveType.Cylinder,new Vector3(x,.18f,z),new Vector3(2.55f,.18f,2.55f),darkStone);
        // The water disc (.03 thick at .39) sits just above the basin top at .36. The rim ring
        // that follows places a block every 18 degrees (PI/10) at radius 1.15; the Euler angle is
        // -a converted to degrees, which turns each block's local X along the radius, so blocks
        // are .4 deep and .28 wide with roughly .08 gaps (circumference about 7.23 split twenty
        // ways).
        Shape("Fountain water",PrimitiveType.Cylinder,new Vector3(x,.39f,z),new Vector3(2.17f,.015f,2.17f),water);
        // Dressed stone rim: a ring of twenty blocks instead of a featureless cylinder.
        for(int i=0;i<20;i++){float a=i*Mathf.PI/10f;var stone=Shape("Fountain dressed rim",PrimitiveType.Cube,new Vector3(x+Mathf.Cos(a)*1.15f,.38f,z+Mathf.Sin(a)*1.15f),new Vector3(.4f,.39f,.28f),curb);stone.transform.rotation=Quaternion.Euler(0f,-a*57.2957795f,0f);}
        // Column: square foot, round shaft, and capital block.
        Shape("Fountain column foot",PrimitiveType.Cube,new Vector3(x,.52f,z),new Vector3(.7f,.3f,.7f),stone);Shape("Fountain column",PrimitiveType.Cylinder,new Vector3(x,.9f,z),new Vector3(.42f,.32f,.42f),stone);Shape("Fountain capital",PrimitiveType.Cube,new Vector3(x,1.26f,z),new Vector3(.6f,.17f,.6f),curb);
        // The upper bowl overlaps the capital top, and its water disc sits just above the bowl rim
        // at 1.46.
        Shape("Fountain upper bowl",PrimitiveType.Cylinder,new Vector3(x,1.38f,z),new Vector3(.9f,.08f,.9f),stone);Shape("Fountain upper water",PrimitiveType.Cylinder,new Vector3(x,1.48f,z),new Vector3(.74f,.01f,.74f),water);
        // Four glossy streams falling from the upper bowl into the basin.
        var silver=Mat("Fountain silver streams",new Color(.36f,.58f,.58f));silver.SetFloat("_Glossiness",.9f);
        // Each stream runs from radius .36 at the upper water level down to radius .65 at .43,
        // just above the basin water surface and well inside its 1.085 radius.
        for(int s=0;s<4;s++){float a=s*Mathf.PI*.5f;Beam("Fountain water stream",new Vector3(x+Mathf.Cos(a)*.36f,1.46f,z+Mathf.Sin(a)*.36f),new Vector3(x+Mathf.Cos(a)*.65f,.43f,z+Mathf.Sin(a)*.65f),.018f,silver);}
    }

    void StreetDrain(int x,int z)
    {
        var iron=WroughtIron();
        // A thin iron plate fills the tile centre; the dressed rim and grille bars below sit on
        // and around it.
        Shape("Recessed storm drain",PrimitiveType.Cube,new Vector3(x,.03f,z),new Vector3(.64f,.012f,.64f),iron);
        // For side -1 and +1 this lays one bar along each X edge and one along each Z edge; the .8
        // X-edge bars overhang the .66 Z-edge bars, so the corners close.
        for(int side=-1;side<=1;side+=2){
            Shape("Drain dressed rim",PrimitiveType.Cube,new Vector3(x+side*.36f,.039f,z),new Vector3(.09f,.055f,.8f),curb);
            Shape("Drain dressed rim",PrimitiveType.Cube,new Vector3(x,.039f,z+side*.36f),new Vector3(.66f,.055f,.09f),curb);
        }
        // Five bars .115 apart along X, each spanning .6 in Z, form the grille.
        for(int i=-2;i<=2;i++)Shape("Drain wrought iron grille",PrimitiveType.Cube,new Vector3(x+i*.115f,.046f,z),new Vector3(.026f,.024f,.6f),iron);
        // Two cross straps at Z ±.22 lie across the grille bars.
        for(int bar=-1;bar<=1;bar+=2)Shape("Grille fastening",PrimitiveType.Cube,new Vector3(x,.047f,z+bar*.22f),new Vector3(.56f,.017f,.03f),iron);
    }

    void StreetFinishing(AuthoredWorld definition)
    {
        // A negative floor gets no street finishing at all.
        if (definition.floor<0) return;
        // Drains are placed only at these four fixed tiles, and only where the tile is also in
        // authoredRoads.
        foreach(var gate in new[]{new Vector2Int(-1,-4),new Vector2Int(1,1),new Vector2Int(-2,8),new Vector2Int(8,-1)})
            if(authoredRoads.Contains(gate)) StreetDrain(gate.x,gate.y);
    }

    void PopulateTempleService(TownNpc keeper)
    {
        // A null region yields an empty temple list, so a temple found here also means
        // currentRegion is non-null for the lines below.
        var temple=Array.Find(currentRegion?.temples??Array.Empty<TownTemple>(),t=>t.npc_id==keeper.id);if(temple==null)return;
        // The sanctuary card falls back to a fixed name when no respawn is known and adds
        // "(default)" only when the current home is flagged default.
        var home=townProfile?.respawn;Card("RESPAWN SANCTUARY",temple.name+"\nAfter defeat, return here with full health and mana.\nCurrent home: "+(home?.name??"Dunmere sanctuary")+(home!=null&&home.is_default?" (default)":""));
        // The map id is captured now so the click handler can check that the keeper is still
        // present on the same map later.
        string map=currentRegion.id;
        // Everything is revalidated at click time, because the region can change after the card is
        // built: the keeper must still be present and the temple id must still be listed.
        // ApproachInteraction then gets the keeper's tile, the same presence check and the
        // temple_bind request carrying the temple id as JSON.
        Setting("Set respawn · "+temple.name,()=>{if(!LocalServiceStillPresent(map,keeper)||!Array.Exists(currentRegion.temples??Array.Empty<TownTemple>(),t=>t.id==temple.id)){ShowCastNotice("This temple is no longer available here.",true);return;}ApproachInteraction(new Vector2Int(keeper.x,keeper.z),()=>LocalServiceStillPresent(map,keeper),()=>AlphaAction("temple_bind",JsonUtility.ToJson(new TempleBindingRequest{temple_id=temple.id})));});
        AlphaRetryControl();
    }

    void TerrainGround(string name,Vector3 position,Vector2 size,bool rock=false)
    {
        // The terrain material is loaded and copied once, then cached; a missing resource throws
        // instead of drawing untextured ground.
        if(terrainMaterial==null){var source=Resources.Load<Material>("TownArt/MelbetecTerrain");if(source==null)throw new InvalidOperationException("Terrain material missing");terrainMaterial=new Material(source);materials.Add(terrainMaterial);}
        // Rock ground gets its own copy with _RockOnly set, made afresh on every rock call so the
        // shared terrain material stays unchanged.
        var material=terrainMaterial;if(rock){material=new Material(terrainMaterial);material.SetFloat("_RockOnly",1f);materials.Add(material);}
        // The quad is centred on its local origin at height 0; for example, a size of (10, 6)
        // gives corners at x ±5 and z ±3.
        var mesh=new Mesh{name="Terrain plane"};float hx=size.x/2,hz=size.y/2;
        // Vertex order (-x,-z), (-x,+z), (+x,+z) is clockwise seen from above, so both triangles
        // face up, matching the up normals. The UVs stretch 0..1 over the whole plane whatever its
        // size.
        mesh.vertices=new[]{new Vector3(-hx,0,-hz),new Vector3(-hx,0,hz),new Vector3(hx,0,hz),new Vector3(hx,0,-hz)};mesh.triangles=new[]{0,1,2,0,2,3};mesh.normals=new[]{Vector3.up,Vector3.up,Vector3.up,Vector3.up};mesh.uv=new[]{Vector2.zero,Vector2.up,Vector2.one,Vector2.right};mesh.tangents=new[]{new Vector4(1,0,0,-1),new Vector4(1,0,0,-1),new Vector4(1,0,0,-1),new Vector4(1,0,0,-1)};mesh.RecalculateBounds();architectureMeshes.Add(mesh);
        var go=new GameObject(name,typeof(MeshFilter),typeof(MeshRenderer));go.transform.SetParent(environmentParent,false);go.transform.localPosition=position;go.GetComponent<MeshFilter>().sharedMesh=mesh;go.GetComponent<MeshRenderer>().sharedMaterial=material;
    }

    /// <summary>
    /// The flag stays true through the frame in which the button was released, so other input
    /// checked on that frame still treats the click as handled.
    /// </summary>
    public bool TileCoordinateClickActive=>tileCoordinateClickHeld||tileCoordinateReleaseFrame==Time.frameCount||(Keyboard.current?.shiftKey.isPressed??false);

    bool TickTileCoordinateClick()
    {
        // With no mouse device, any held state is dropped so the flag cannot stay stuck on.
        var mouse=Mouse.current;if(mouse==null){tileCoordinateClickHeld=false;return false;}
        return UpdateTileCoordinateClick(mouse.leftButton.wasPressedThisFrame,mouse.leftButton.isPressed,mouse.leftButton.wasReleasedThisFrame,Keyboard.current?.shiftKey.isPressed??false,mouse.position.ReadValue());
    }
    /// <summary>
    /// While a click is held, every frame returns true (consumed) until the button is released or
    /// no longer pressed, and that frame is recorded. A new click needs a press this frame with
    /// Shift, no binding block and no UI under the pointer.
    /// </summary>
    bool UpdateTileCoordinateClick(bool pressed,bool held,bool released,bool shift,Vector2 screen)
    {
        if(tileCoordinateClickHeld){if(released||!held){tileCoordinateClickHeld=false;tileCoordinateReleaseFrame=Time.frameCount;}return true;}
        if(!pressed||!shift||BlocksBindingActions||PointerOverUi(screen))return false;
        // Pointer walking and corpse dragging are cancelled before reporting so the same click
        // does not also start world actions.
        tileCoordinateClickHeld=true;CancelPointerWalk();CancelCorpseDrag();ReportTileCoordinates(screen);return true;
    }
    bool ReportTileCoordinates(Vector2 screen)
    {
        if(View==null||currentRegion?.bounds==null)return false;
        // The ray is cast against the y = 0 plane whatever the floor's elevation.
        var ray=View.ScreenPointToRay(screen);var plane=new Plane(Vector3.up,Vector3.zero);
        // A ray parallel to or pointing away from the plane has no hit and reports nothing.
        if(!plane.Raycast(ray,out float enter))return false;
        // The hit is rounded to the nearest tile; for example, a hit at (3.6, -2.4) reports X=4,
        // Z=-2.
        var hit=ray.GetPoint(enter);int x=Mathf.RoundToInt(hit.x),z=Mathf.RoundToInt(hit.z);var bounds=currentRegion.bounds;
        // Bounds are inclusive on both ends; points outside them post nothing.
        if(x<bounds.min_x||x>bounds.max_x||z<bounds.min_z||z>bounds.max_z)return false;
        string text=$"Tile X={x}, Z={z}, Floor={currentRegion.floor}, Map={currentRegion.id}";
        // The chat dock is built on first use, so the readout works before chat has ever been
        // opened.
        if(chatDock==null)BuildChatDock();
        // The line goes to the local channel, and the dock is ticked at once so the new line shows
        // scrolled into view this frame.
        ChooseChatChannel("local");OpenChatDock(false);AddChatLine("local","",text);chatFollowBottom=true;TickChatDock();
        chatHint.text="Shift-click: tile coordinates  ·  Copy: copy channel history";return true;
    }

    void HouseHeraldry(float x,float z)
    {
        var weave=Mat("Westmere woven indigo",new Color(.12f,.2f,.28f));weave.SetFloat("_Glossiness",.08f);
        var brass=Mat("Heraldic antique brass",new Color(.52f,.37f,.15f));brass.SetFloat("_Metallic",.55f);brass.SetFloat("_Glossiness",.25f);
        Shape("Banner crossbar",PrimitiveType.Cube,new Vector3(x,2.85f,z),new Vector3(.72f,.05f,.055f),wood);
        var vertices=new List<Vector3>();var uvs=new List<Vector2>();var triangles=new List<int>();
        // The banner is a 7 by 13 vertex grid .6 wide. The pinch grows from 0 at the centre to .08
        // at the edges, so the middle hangs lowest (bottom at 1.77 against 1.85 at the edges). The
        // Z ripple is scaled by v, so the top row stays flat under the crossbar.
        for(int row=0;row<=12;row++)for(int col=0;col<=6;col++){float u=col/6f,v=row/12f;float pinch=.08f*Mathf.Abs(u-.5f)*2f;vertices.Add(new Vector3(x+(u-.5f)*.6f,2.82f-v*(1.05f-pinch),z-.035f-Mathf.Sin(u*12+v*3)*.035f*v));uvs.Add(new Vector2(u,v));}
        // Each row has seven vertices, so i+7 is the vertex below i; row 0, column 0 yields
        // triangles 0,1,7 and 1,8,7.
        for(int row=0;row<12;row++)for(int col=0;col<6;col++){int i=row*7+col;triangles.AddRange(new[]{i,i+1,i+7,i+1,i+8,i+7});}
        var mesh=new Mesh{name="Woven gate banner"};mesh.SetVertices(vertices);mesh.SetUVs(0,uvs);mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();mesh.RecalculateTangents();architectureMeshes.Add(mesh);
        var go=new GameObject("Westmere heraldry",typeof(MeshFilter),typeof(MeshRenderer));go.transform.SetParent(environmentParent,false);go.GetComponent<MeshFilter>().sharedMesh=mesh;go.GetComponent<MeshRenderer>().sharedMaterial=weave;
        // The brass crest pieces sit about .04 in front of the banner cloth so they read as
        // appliqué rather than clipping into it.
        for(int side=-1;side<=1;side+=2)Shape("Gate crest tower",PrimitiveType.Cube,new Vector3(x+side*.13f,2.28f,z-.075f),new Vector3(.08f,.36f,.012f),brass);
        Shape("Gate crest lintel",PrimitiveType.Cube,new Vector3(x,2.44f,z-.078f),new Vector3(.32f,.06f,.014f),brass);
        Shape("Banner lower embroidery",PrimitiveType.Cube,new Vector3(x,1.84f,z-.075f),new Vector3(.5f,.025f,.01f),brass);
    }

    void HouseInteriorDetails(string name,int x,int z,int w,int d)
    {
        // The shelf sits .64 inside the back wall; for example, a depth of 6 puts it at z+2.36.
        float backZ=z+d*.5f-.64f;Shape("Merchant wall shelf",PrimitiveType.Cube,new Vector3(x,1.7f,backZ),new Vector3(w*.58f,.09f,.32f),wood);
        var glaze=Mat("Glazed merchant vessels",new Color(.27f,.32f,.25f));glaze.SetFloat("_Glossiness",.32f);
        // Five jars are spaced .38 apart and centred on x, spanning x-.76 to x+.76.
        for(int i=0;i<5;i++){float ox=x+(i-2)*.38f;Shape("Merchant ceramic jar",PrimitiveType.Capsule,new Vector3(ox,1.86f,backZ),new Vector3(.16f,.25f,.16f),glaze);Shape("Jar rim",PrimitiveType.Cylinder,new Vector3(ox,1.99f,backZ),new Vector3(.11f,.018f,.11f),darkStone);}
        // Only names containing "Apothecary" get the green rug; every other interior gets the
        // red-brown one.
        var rug=Mat("Worn woven rug",name.Contains("Apothecary")?new Color(.2f,.28f,.2f):new Color(.31f,.17f,.12f));rug.SetFloat("_Glossiness",.03f);
        Shape("Interior woven runner",PrimitiveType.Cube,new Vector3(x,.135f,z),new Vector3(w*.38f,.012f,d*.52f),rug);
        // The four legs sit at x-.4 ±.48 and z+.1 ±.25, under the dishes and cups placed next.
        foreach(int sx in new[]{-1,1})foreach(int sz in new[]{-1,1})Shape("Trestle table leg",PrimitiveType.Cube,new Vector3(x-.4f+sx*.48f,.3f,z+.1f+sz*.25f),new Vector3(.1f,.5f,.1f),wood);
        var pewter=Mat("Tavern pewter",new Color(.35f,.38f,.39f));pewter.SetFloat("_Metallic",.48f);pewter.SetFloat("_Glossiness",.24f);
        for(int i=0;i<2;i++){Shape("Table dish",PrimitiveType.Cylinder,new Vector3(x-.7f+i*.62f,.655f,z+.05f),new Vector3(.26f,.012f,.26f),pewter);Shape("Ceramic cup",PrimitiveType.Cylinder,new Vector3(x-.7f+i*.62f,.72f,z+.33f),new Vector3(.1f,.055f,.1f),glaze);}
        // The flame and the point light below share the hearth position at x+1.1; the light casts
        // no shadows.
        WorldFlame(new Vector3(x+1.1f,.73f,z+.52f),null,.75f);
        var hearthLight=new GameObject("Hearth ember glow").AddComponent<Light>();hearthLight.transform.SetParent(environmentParent,false);hearthLight.transform.position=new Vector3(x+1.1f,1.1f,z+.4f);hearthLight.type=LightType.Point;hearthLight.color=new Color(1f,.43f,.16f);hearthLight.range=3.5f;hearthLight.intensity=1.3f;hearthLight.shadows=LightShadows.None;
    }

    void ConfigureUnityPaintedWorld(AuthoredWorld definition)
    {
        // Earlier painted-world state is cleared and its material destroyed first, so
        // reconfiguring for another world leaves no stale chunks or material behind.
        paintedWorldChunks.Clear();paintedWorld=null;if(paintedWorldMaterial){materials.Remove(paintedWorldMaterial);UnityEngine.Object.Destroy(paintedWorldMaterial);paintedWorldMaterial=null;}
        // A world with no paint asset has no painted ground; paintedWorld stays null and
        // BuildUnityPaintedChunk does nothing.
        var asset=Resources.Load<TextAsset>("WorldPaint/"+definition.id);if(asset==null)return;
        // A schema other than 1, or an asset naming a different world id, throws rather than
        // drawing the wrong ground.
        paintedWorld=JsonUtility.FromJson<PaintedWorld>(asset.text);if(paintedWorld.schema!=1||paintedWorld.world_id!=definition.id)throw new InvalidOperationException("Painted world identity mismatch");
        var texture=Resources.Load<Texture2D>(paintedWorld.atlas);if(texture==null)throw new InvalidOperationException("Painted world atlas missing");
        paintedWorldMaterial=new Material(Surface()){name="Authored painted surfaces",mainTexture=texture,color=Color.white};
        // Mode 1, the alpha-test keyword, the TransparentCutout tag and queue 2450 together select
        // cutout rendering; texels with alpha below .1 are discarded.
        paintedWorldMaterial.SetFloat("_Mode",1f);
        paintedWorldMaterial.SetFloat("_Cutoff",.1f);paintedWorldMaterial.SetFloat("_Glossiness",.08f);
        paintedWorldMaterial.EnableKeyword("_ALPHATEST_ON");paintedWorldMaterial.SetOverrideTag("RenderType","TransparentCutout");paintedWorldMaterial.renderQueue=2450;
        materials.Add(paintedWorldMaterial);
        // Runs are split into spans at chunk boundaries so each chunk can later build its mesh
        // from its own spans alone.
        foreach(var layer in paintedWorld.layers)foreach(var run in layer.runs)
            for(int x=run.x;x<run.x+run.count;){
                // next is the smaller of the run's end and (key.x+1) times ChunkSize, so a span
                // never crosses that boundary, and x resumes from it in the next pass.
                var key=KingdomKey(x,run.z);int next=Math.Min(run.x+run.count,(key.x+1)*TownViewStreaming.ChunkSize);
                if(!paintedWorldChunks.TryGetValue(key,out var spans))paintedWorldChunks[key]=spans=new List<PaintedSpan>();
                spans.Add(new PaintedSpan{x=x,z=run.z,count=next-x,tile=run.tile,y=layer.elevation});
                KingdomBucket(x,run.z);x=next;
            }
    }

    void BuildUnityPaintedChunk(Vector2Int key)
    {
        if(paintedWorld==null||!paintedWorldChunks.TryGetValue(key,out var spans))return;
        var vertices=new List<Vector3>();var uvs=new List<Vector2>();var triangles=new List<int>();
        // Each atlas cell is the tile plus padding on both sides. For example, tileSize 64,
        // padding 2 and 8 columns give a cell of 68 and a width of 544; tile 10 is column 2, row
        // 1, so its U runs from 138.05/544 ≈ .254 to 201.95/544 ≈ .371.
        float cell=paintedWorld.tileSize+paintedWorld.padding*2f;
        float atlasWidth=paintedWorld.columns*cell,atlasHeight=paintedWorld.rows*cell;
        foreach(var span in spans)
        {
            // Inset the UVs slightly inside the tile image on every side so the
            // padding gutters never enter the UV span.
            float left=((span.tile%paintedWorld.columns)*cell+paintedWorld.padding+.05f)/atlasWidth;
            float right=((span.tile%paintedWorld.columns)*cell+paintedWorld.padding+paintedWorld.tileSize-.05f)/atlasWidth;
            // V is flipped with 1 minus, because texture V starts at the bottom while atlas rows
            // are counted from the top.
            float top=1f-((span.tile/paintedWorld.columns)*cell+paintedWorld.padding+.05f)/atlasHeight;
            float bottom=1f-((span.tile/paintedWorld.columns)*cell+paintedWorld.padding+paintedWorld.tileSize-.05f)/atlasHeight;
            for(int x=span.x;x<span.x+span.count;x++){
                int i=vertices.Count;
                float z=span.z,y=span.y;
                // Each tile becomes a unit quad centred on its integer coordinates at the layer's
                // elevation, using the same winding as the terrain plane.
                vertices.Add(new Vector3(x-.5f,y,z-.5f));vertices.Add(new Vector3(x-.5f,y,z+.5f));vertices.Add(new Vector3(x+.5f,y,z+.5f));vertices.Add(new Vector3(x+.5f,y,z-.5f));
                uvs.Add(new Vector2(left,bottom));uvs.Add(new Vector2(left,top));uvs.Add(new Vector2(right,top));uvs.Add(new Vector2(right,bottom));
                triangles.AddRange(new[]{i,i+1,i+2,i,i+2,i+3});
            }
        }
        // 32-bit indices keep chunks with more than 65,535 vertices (over 16,384 tiles) valid.
        var mesh=new Mesh{name="Unity authored painted world "+key,indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};mesh.SetVertices(vertices);mesh.SetUVs(0,uvs);mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();mesh.RecalculateTangents();mesh.RecalculateBounds();architectureMeshes.Add(mesh);
        var go=new GameObject("Authored ground, banks and paving",typeof(MeshFilter),typeof(MeshRenderer));go.transform.SetParent(environmentParent,false);go.GetComponent<MeshFilter>().sharedMesh=mesh;
        // The painted ground casts no shadows.
        var renderer=go.GetComponent<MeshRenderer>();renderer.sharedMaterial=paintedWorldMaterial;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    void BuildUtilityToolbar()
    {
        Canvas.ForceUpdateCanvases();
        var window=UIRect(mmoRoot,"Adventure toolbar window",Vector2.zero,Vector2.zero,Vector2.zero,new Vector2(428,48));
        utilityToolbar=UIRect(window,"Adventure tools",Vector2.zero,Vector2.zero,Vector2.zero,new Vector2(428,48));
        var frame=utilityToolbar.gameObject.AddComponent<TownStoneFrame>();frame.modern=true;frame.slim=true;frame.raycastTarget=false;
        // Seven 60-wide buttons start at x 4, so the last one ends at 424 inside the 428 toolbar.
        var pages=new[]{"Inventory","Skills","Journal","Social","More","Chat","Battle"};
        for(int i=0;i<pages.Length;i++)
        {
            string page=pages[i];
            // A click sets suppressWorldUntil two frames ahead. Battle toggles the battle dock,
            // Chat minimises an open chat dock, and every other case, including opening chat, goes
            // to ToggleInterface.
            var button=HudNavButton(utilityToolbar,"",Vector2.zero,Vector2.zero,new Vector2(4+i*60,2),new Vector2(60,44),()=>{suppressWorldUntil=Time.frameCount+2;if(page=="Battle")ToggleBattleDock();else if(page=="Chat"&&chatDock!=null&&chatDock.gameObject.activeSelf)MinimizeChatDock();else ToggleInterface(page);});
            button.name=page;
            var text=button.GetComponentInChildren<Text>();
            text.text=page=="Inventory"?"Bag":page=="More"?"Menu":page;text.fontSize=12;text.alignment=TextAnchor.MiddleCenter;text.resizeTextForBestFit=true;text.resizeTextMinSize=11;text.resizeTextMaxSize=12;
            // The label fills an 18-pixel strip at the bottom of the button, leaving the top for
            // the 20-pixel icon.
            var label=text.GetComponent<RectTransform>();label.anchorMin=Vector2.zero;label.anchorMax=Vector2.right;label.offsetMin=new Vector2(1,1);label.offsetMax=new Vector2(-1,19);
            var iconRect=UIRect(button.transform,page+" icon",new Vector2(.5f,1),new Vector2(.5f,1),new Vector2(0,-3),new Vector2(20,20));
            var icon=iconRect.gameObject.AddComponent<TownUtilityIcon>();icon.Page=page;icon.color=Paper;icon.raycastTarget=false;
            var tip=button.gameObject.AddComponent<TownInterfaceHint>();tip.Owner=this;tip.Page=page;
            // Buttons are keyed by page so TickUtilityToolbar can recolour them.
            utilityButtons[page]=button;
        }
    }

    void InitializeUtilityToolbarWindow()
    {
        utilityToolbarWindow=utilityToolbar.parent.gameObject.AddComponent<TownDesktopWindow>();
        // The minimum size is exactly half the default, and UniformResize keeps the 428:48 ratio.
        utilityToolbarWindow.Minimum=new Vector2(214,24);
        utilityToolbarWindow.Maximum=utilityToolbarWindow.DefaultSize=new Vector2(428,48);
        // The default position centres the toolbar horizontally, clamped to 0 when the root is
        // narrower than 428; a 1000-wide root gives 286.
        utilityToolbarWindow.DefaultPosition=new Vector2(Mathf.Max(0f,(mmoRoot.rect.width-428)/2f),140);
        utilityToolbarWindow.UniformResize=true;
        utilityToolbarWindow.ScaledContent=utilityToolbar;
        utilityToolbarWindow.TitleDragHeight=0;utilityToolbarWindow.GripSize=14;utilityToolbarWindow.ControlSize=18;utilityToolbarWindow.LockButtonPosition=new Vector2(-2,20);
        utilityToolbarWindow.Initialize("quarador.window.toolbar.v1",()=>suppressWorldUntil=Time.frameCount+2);
    }

    void TickUtilityToolbar()
    {
        // The window is attached lazily on the first tick after the toolbar exists, and only once.
        if(utilityToolbar!=null&&utilityToolbarWindow==null)InitializeUtilityToolbarWindow();
        foreach(var item in utilityButtons)
        {
            // Bag is lit whenever an inventory dock exists, Battle follows battleVisible, Chat
            // follows the dock's active state, and the other pages light only when the menu is
            // showing that page.
            bool active=item.Key=="Inventory"?inventoryDock!=null:item.Key=="Battle"?battleVisible:item.Key=="Chat"?chatDock!=null&&chatDock.gameObject.activeSelf:menuVisible&&townPage==item.Key;
            item.Value.GetComponent<Image>().color=active?BattleRowSelected:HudFace;
            // The icon colour is assigned only when it changes.
            var icon=item.Value.GetComponentInChildren<TownUtilityIcon>();var color=active?new Color(.77f,.72f,.52f):new Color(.58f,.62f,.65f);if(icon.color!=color)icon.color=color;
        }
    }
    void ToggleBattleDock() { SetBattleVisible(!battleVisible); }
}

}
