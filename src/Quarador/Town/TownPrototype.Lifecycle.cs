/*
 * Sets up and runs the offline town scene: Awake applies quality settings, creates materials, the
 * sun and an orthographic camera, then builds the environment, player, UI, combat and MMO layers
 * and starts the world connection. Each frame, Update merges the virtual pad and keyboard into one
 * movement vector, or turns a ground tap into an A* route from FindRoute, which sits on a
 * hand-rolled binary heap. The player then walks that route one grid cell at a time. The route
 * queue, the walking flag, destination and Cell are the shared state between GoTo, Step and
 * Update. In network mode, GoTo and Update hand off to the network code instead, and LateUpdate
 * eases the camera after the player.
 */
using ArMmo;
using Quarador.Local;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Quarador.Town
{
public sealed partial class TownPrototype:MonoBehaviour
{
    void Awake()
    {
        // The same low-power preference picks both frame rate and shadows: a stored 1 gives 30 fps
        // and no shadow distance, and any other value gives 60 fps and 35 units.
        Application.targetFrameRate=LocalPreferences.GetInt("quarador.lowPower",0)==1?30:60;
        QualitySettings.shadowDistance=LocalPreferences.GetInt("quarador.lowPower",0)==1?0:35;
        Screen.orientation=ScreenOrientation.LandscapeLeft;
        grass=Mat("Sage grass",new Color(.22f,.32f,.22f));stone=Mat("Warm limestone",new Color(.48f,.47f,.39f));wood=Mat("Dark oak",new Color(.18f,.11f,.075f));plaster=Mat("Ivory plaster",new Color(.75f,.65f,.46f));
        roof=Mat("Slate teal",new Color(.12f,.27f,.28f));teal=Mat("Adventurer coat",new Color(.12f,.43f,.43f));gold=Mat("Brass",new Color(.8f,.57f,.24f));skin=Mat("Skin",new Color(.67f,.43f,.29f));steel=Mat("Armor",new Color(.38f,.45f,.49f));
        RenderSettings.ambientMode=UnityEngine.Rendering.AmbientMode.Flat;
        RenderSettings.ambientLight=new Color(.52f,.58f,.63f);
RenderSettings.fog=false;
        Light sun=new GameObject("Afternoon sun").AddComponent<Light>();sun.transform.SetParent(transform);
        sun.type=LightType.Directional;sun.transform.rotation=Quaternion.Euler(45,-30,0);sun.color=new Color(1,.89f,.72f);
        sun.intensity=1.2f;sun.shadows=LightShadows.Soft;
        View=new GameObject("Town camera").AddComponent<Camera>();View.transform.SetParent(transform);
        View.orthographic=true;View.orthographicSize=ClosestCameraSize;View.nearClipPlane=0.1f;View.farClipPlane=100;View.backgroundColor=new Color(.15f,.23f,.25f);View.clearFlags=CameraClearFlags.SolidColor;View.transform.rotation=Quaternion.Euler(52,25,0);
        // The order matters: the camera must exist before BuildUI, because the canvas renders
        // through it, and the camera can only be placed after BuildPlayer has created the player
        // transform it follows.
        View.gameObject.AddComponent<AudioListener>();ApplyModernLighting();PrepareTownPalette();BuildTown();BuildPlayer();BuildHeroVisual();BuildUI();BuildCombat();BuildMmoUI();StartWorldConnection();View.transform.position=player.position+WorldCameraOffset;
    }

    void BuildTown()
    {
        // environmentParent is set only while the town is built and is reset to null at the end of
        // this method.
        environmentParent=new GameObject("Lantern Town environment").transform;environmentParent.SetParent(transform,false);townEnvironment=environmentParent;
        TerrainGround("Meadow",new Vector3(0,-.055f,0),new Vector2(42,42),false);
        BuildAuthoredTown();

        // The marker starts hidden and is moved under the root transform with its world position
        // kept; GoTo later moves it to each goal and shows it.
        marker=Shape("Walk destination",PrimitiveType.Cylinder,new Vector3(0,.03f,0),new Vector3(.5f,.02f,.5f),gold,null).transform;marker.gameObject.SetActive(false);marker.SetParent(transform,true);
        environmentParent=null;
    }

    void House(string name,int x,int z,int w,int d,Material top)
    {
        DetailedHouse(name,x,z,w,d,top);
    }

    void Tree(int x,int z)
    {
        // The seed comes from the cell, so each cell always gets the same variation; for example,
        // (2,3) gives 2*127+3 = 257.
        ModernOak(x,z,x*127+z);
    }
    void BuildPlayer()
    {
        // Grid cells map x to world x and y to world z, on the ground plane.
        player=new GameObject("Player — town adventurer").transform;player.SetParent(transform);player.position=new Vector3(Cell.x,0,Cell.y);
        body=new GameObject("Animated body").transform;body.SetParent(player,false);
        Shape("Boot shadow",PrimitiveType.Cylinder,new Vector3(0,.02f,0),new Vector3(.8f,.015f,.8f),wood,player);
        Shape("Coat",PrimitiveType.Capsule,new Vector3(0,1,0),new Vector3(.65f,.48f,.43f),teal,body);
        Shape("Belt",PrimitiveType.Cube,new Vector3(0,.77f,0),new Vector3(.64f,.12f,.45f),wood,body);
        Shape("Buckle",PrimitiveType.Cube,new Vector3(0,.77f,.24f),new Vector3(.14f,.12f,.04f),gold,body);
        Shape("Head",PrimitiveType.Sphere,new Vector3(0,1.66f,0),new Vector3(.43f,.48f,.43f),skin,body);
        Shape("Hair",PrimitiveType.Sphere,new Vector3(0,1.82f,-.035f),new Vector3(.45f,.25f,.43f),wood,body);
        // sx takes only -1 and 1, and each pass adds a leg and then an arm, so limbs ends up as
        // left leg, left arm, right leg, right arm; Update's swing signs depend on this order.
        for(int sx=-1;sx<=1;sx+=2)
        {
            Transform leg=new GameObject("Leg").transform;leg.SetParent(body,false);leg.localPosition=new Vector3(sx*.18f,.72f,0);limbs.Add(leg);
            Shape("Trouser",PrimitiveType.Capsule,new Vector3(0,-.21f,0),new Vector3(.25f,.25f,.26f),steel,leg);Shape("Boot",PrimitiveType.Cube,new Vector3(0,-.54f,.06f),new Vector3(.27f,.23f,.4f),wood,leg);
            Transform arm=new GameObject("Arm").transform;arm.SetParent(body,false);arm.localPosition=new Vector3(sx*.4f,1.3f,0);limbs.Add(arm);
            Shape("Sleeve",PrimitiveType.Capsule,new Vector3(0,-.18f,0),new Vector3(.24f,.24f,.25f),teal,arm);Shape("Hand",PrimitiveType.Sphere,new Vector3(0,-.43f,0),new Vector3(.21f,.23f,.23f),skin,arm);
            Shape("Pauldron",PrimitiveType.Sphere,Vector3.zero,new Vector3(.34f,.25f,.35f),steel,arm);
        }
    }

    public bool GoTo(Vector2Int goal)
    {
        // In network mode the server's movement path takes over, and no local route is planned.
        if(networkMode)return NetworkGoTo(goal);
        if(!Walkable(goal))return false;
        // While a step is under way, planning starts from the cell being walked to, so the current
        // step ends cleanly before the new route is dequeued.
        Vector2Int start=walking?new Vector2Int(Mathf.RoundToInt(destination.x),Mathf.RoundToInt(destination.z)):Cell;
        var found=FindRoute(start,goal,true);
        if(found==null)return false;
        route.Clear();foreach(var cell in found)route.Enqueue(cell);
        // A goal equal to the start yields an empty route, but GoTo still shows the marker and
        // returns true.
        marker.transform.position=new Vector3(goal.x,.04f,goal.y);marker.gameObject.SetActive(true);return true;
    }

    static float RouteEstimate(Vector2Int from,Vector2Int goal)
    {
        int dx=Mathf.Abs(from.x-goal.x),dz=Mathf.Abs(from.y-goal.y);
        // Octile distance matches the step costs used in FindRoute, so it never overestimates; for
        // dx=3 and dz=1 it gives 3+0.414 = 3.414, which is one diagonal (1.414) plus two straight
        // steps.
        return Mathf.Max(dx,dz)+.41421356f*Mathf.Min(dx,dz);
    }

    /// <summary>
    /// A min-heap sift-up on priority: parents are shifted down into the hole until the new node
    /// fits. Equal priorities stop the climb, so older entries stay above newer ties.
    /// </summary>
    static void PushRoute(List<RouteCandidate>heap,RouteCandidate node)
    {
        heap.Add(node);
        int child=heap.Count-1;
        while(child>0)
        {
            int parent=(child-1)/2;
            if(heap[parent].priority<=node.priority)break;
            heap[child]=heap[parent];child=parent;
        }
        heap[child]=node;
    }

    /// <summary>
    /// Takes the root and sifts the last element down from the top, always following the smaller
    /// child. The heap must not be empty; FindRoute calls this only while open has items.
    /// </summary>
    static RouteCandidate PopRoute(List<RouteCandidate>heap)
    {
        var result=heap[0];var moved=heap[heap.Count-1];heap.RemoveAt(heap.Count-1);
        if(heap.Count==0)return result;
        int parent=0;
        while(true)
        {
            int left=parent*2+1;if(left>=heap.Count)break;
            int right=left+1,child=right<heap.Count&&heap[right].priority<heap[left].priority?right:left;
            if(heap[child].priority>=moved.priority)break;
            heap[parent]=heap[child];parent=child;
        }
        heap[parent]=moved;return result;
    }
    public List<Vector2Int>FindRoute(Vector2Int start,Vector2Int goal,bool avoidGoblin=false)
    {
        // An occupied goal is rejected only when avoiding monsters and only if it differs from the
        // start.
        if(!Walkable(goal)||avoidGoblin&&goal!=start&&Occupied(goal))return null;
        // The town is small; no player path needs to grow unbounded.
        if(Mathf.Max(Mathf.Abs(start.x-goal.x),Mathf.Abs(start.y-goal.y))>128)return null;
        var open=new List<RouteCandidate>();
        PushRoute(open,new RouteCandidate{cell=start,cost=0,priority=RouteEstimate(start,goal)});
        var parent=new Dictionary<Vector2Int,Vector2Int>{[start]=start};
        // cost keeps the best known distance from the start for each cell, and parent keeps the
        // cell it was reached from; together they rebuild the path below.
        var cost=new Dictionary<Vector2Int,float>{[start]=0};
        bool found=false;int settled=0;
        // At most 4096 cells are settled; past that the search ends without success and returns
        // null.
        while(open.Count>0&&settled<4096)
        {
            var current=PopRoute(open);
            var point=current.cell;
            // Improving a cell pushes a new heap entry instead of updating the old one, so stale
            // entries whose cost is worse than the recorded best are skipped here.
            if(current.cost>cost[point])continue;
            settled++;if(point==goal){found=true;break;}
            foreach(var d in directions)
            {
                var next=point+d;if(!CanStep(point,next))continue;
                // The player's own route honours monster cells.
                if(avoidGoblin&&!PlayerCanStep(point,next))continue;
                // Diagonal moves cost √2 and straight moves cost 1, which keeps the octile
                // estimate exact on open ground.
                float next_cost=current.cost+(d.x!=0&&d.y!=0?1.41421356f:1);
                if(cost.TryGetValue(next,out var old)&&next_cost>=old)continue;
                cost[next]=next_cost;parent[next]=point;
                PushRoute(open,new RouteCandidate{cell=next,cost=next_cost,priority=next_cost+RouteEstimate(next,goal)});
            }
        }
        if(!found)return null;
        var result=new List<Vector2Int>();var step=goal;
        // Walking the parents back from the goal leaves the start out, so the list holds only
        // cells still to enter, ending with the goal.
        while(step!=start){result.Add(step);step=parent[step];}
        result.Reverse();return result;
    }

    void Update()
    {
        TickPerformanceHud();
        TickHoverTile();
        ReadLocalEscape();
        ReadChatShortcut();
        ReadCameraZoomShortcuts(Time.unscaledTime);
        // Network and menu modes return early, so local movement, combat, the landmark labels and
        // the safe-area update do not run in those frames.
        if(networkMode){TickNetwork();return;}
        if(menuVisible){TickMmo();return;}
        Vector2 axis=stick.Axis;
        // The virtual pad and physical WASD/arrow keys produce the same input vector.
        var keyboard=Keyboard.current;
        if(keyboard!=null)
        {
            float x=((keyboard.dKey.isPressed||keyboard.rightArrowKey.isPressed)?1:0)-((keyboard.aKey.isPressed||keyboard.leftArrowKey.isPressed)?1:0);
            float y=((keyboard.wKey.isPressed||keyboard.upArrowKey.isPressed)?1:0)-((keyboard.sKey.isPressed||keyboard.downArrowKey.isPressed)?1:0);
            axis+=new Vector2(x,y);
        }
        // A slain hero cannot move.
        if(PlayerHealth<=0)axis=Vector2.zero;
        // The threshold of 0.1 on the squared length means a magnitude of about 0.32. Keyboard and
        // pad add together, so holding D with the pad pushed right gives an x of up to 2; manual
        // input cancels pursuit and any tapped route.
        if(axis.sqrMagnitude>.1f)
        {
            pursuing=false;
            route.Clear();marker.gameObject.SetActive(false);
            // A new cell is chosen only after the previous step has finished, which keeps the
            // player on the grid.
            if(!walking)Step(Cell+MovementDirection(axis));
        }
        if(!walking&&route.Count>0)Step(route.Dequeue());
        if(walking)
        {
            // The player moves 4 units per second toward destination, while gait drives both the
            // body bob and the limb swing.
            player.position=Vector3.MoveTowards(player.position,destination,4f*Time.deltaTime);gait+=Time.deltaTime*13;
            body.localPosition=Vector3.up*(Mathf.Sin(gait*2)*.035f);
            // The sign for each limb is (i<2?1:-1)*(i%2==0?1:-1), giving +1, -1, -1, +1 for left
            // leg, left arm, right leg, right arm, so each arm swings against the leg on its own
            // side.
            for(int i=0;i<limbs.Count;i++)limbs[i].localRotation=Quaternion.Euler(Mathf.Sin(gait)*((i<2?1:-1)*(i%2==0?1:-1))*26f,0,0);
            // Cell changes only on arrival, within 0.01 units, so during a step Cell still names
            // the cell being left.
            if((player.position-destination).sqrMagnitude<.0001f){Cell=new Vector2Int(Mathf.RoundToInt(destination.x),Mathf.RoundToInt(destination.z));walking=false;}
        }
        else
        {
            body.localPosition=Vector3.zero;foreach(var l in limbs)l.localRotation=Quaternion.Slerp(l.localRotation,Quaternion.identity,Time.deltaTime*12);
            if(route.Count==0)marker.gameObject.SetActive(false);
        }
        var pointer=Pointer.current;
        // A walk or select happens only on release, and only when the pointer is not over UI, the
        // pad was not dragged this frame, and the frame is past suppressWorldUntil.
        if(pointer!=null&&pointer.press.wasReleasedThisFrame&&(Time.frameCount>suppressWorldUntil)&&!EventSystem.current.IsPointerOverGameObject()&&!stick.Consumed)
        {
            var ray=View.ScreenPointToRay(pointer.position.ReadValue());
            if(new Plane(Vector3.up,Vector3.zero).Raycast(ray,out var enter))
            {
                var p=ray.GetPoint(enter);
                // Selecting something under the pointer comes first; the ground-plane hit is used
                // to walk only when nothing was selected.
                if(!SelectAt(pointer.position.ReadValue()))
                {
                    pursuing=false;
                    if(PlayerHealth>0)GoTo(new Vector2Int(Mathf.RoundToInt(p.x),Mathf.RoundToInt(p.z)));
                }
            }
        }
        // Consumed is cleared only after the tap check above, so a pad drag blocks world taps for
        // the frame in which it happened.
        stick.Consumed=false;TickCombat();TickMmo();
        // The checks run in order, with the south gate first; for example, Cell (-5,2) gives THE
        // COPPER LANTERN and Cell (5,-2) gives APOTHECARY. There are six names, which matches the
        // "/6" in the hint.
        string where=Cell.y<-9?"SOUTH GATE":Cell.x<-3?(Cell.y>0?"THE COPPER LANTERN":"WAYFARER'S HALL"):Cell.x>3?(Cell.y>0?"STONE & STEEL":"APOTHECARY"):"LANTERN SQUARE";
        discovered.Add(where);visited=discovered.Count;place.text=where;hint.text=string.Format("Explore the town · {0}/6 landmarks\nTap the goblin to fight · Town combat trial (no rewards).",visited);
        // The safe area is changed from pixels into 0–1 anchors each frame; for example, a left
        // inset of 88 px on a 2400 px screen gives anchorMin.x ≈ 0.037.
        var s=Screen.safeArea;safe.anchorMin=new Vector2(s.x/Screen.width,s.y/Screen.height);safe.anchorMax=new Vector2(s.xMax/Screen.width,s.yMax/Screen.height);
    }

    void Step(Vector2Int cell)
    {
        // A blocked or dead step clears the whole route, so a stale path is not resumed later.
        if(PlayerHealth<=0||!PlayerCanStep(Cell,cell)){route.Clear();return;}destination=new Vector3(cell.x,0,cell.y);
        player.rotation=Quaternion.LookRotation(destination-player.position);walking=true;
    }
    /// <summary>
    /// The 25° yaw matches the camera's own Y rotation, so the camera always sits the same distance
    /// behind and above the focus point along its view direction.
    /// </summary>
    static Vector3 WorldCameraOffset=>Quaternion.Euler(0,25,0)*new Vector3(0,17.0f,-13.3f);
    Vector3 CameraFocus=>new Vector3(player.position.x,0,player.position.z);
    void SnapWorldCamera(){View.transform.position=CameraFocus+WorldCameraOffset;}
    // Smoothly frame the human player without moving the fixed map or its props.
    void LateUpdate()
    {
        // 1-exp(-8·dt) makes the smoothing frame-rate independent; at 60 fps (dt ≈ 0.0167) the
        // camera covers about 12.5% of the remaining distance each frame.
        View.transform.position=Vector3.Lerp(View.transform.position,CameraFocus+WorldCameraOffset,1-Mathf.Exp(-8*Time.deltaTime));
        TickPlayerVitals();TickBuildingInteriors();TickWorldOcclusion(false);TickLocalNameplate();TickHeldStaffPose();
    }

    void OnApplicationPause(bool paused)
    {
        if(paused)ResetCameraZoomHold();
        // When the app is paused in network mode, the server is told to stop and the pad is
        // zeroed, so movement does not carry on after resuming.
        if(paused&&networkMode){SendWorld(new TownCommand{type="stop"});if(stick)stick.Axis=Vector2.zero;}
    }

    void OnApplicationFocus(bool focus)
    {
        cameraZoomFocused=focus;
        // Losing focus cancels zoom holds, rune aiming, the local route and pad input, and in
        // network mode it also sends a stop to the server.
        if(!focus){ResetCameraZoomHold();CancelRuneAim();if(networkMode)SendWorld(new TownCommand{type="stop"});route.Clear();if(stick)stick.Axis=Vector2.zero;}
    }

    void BuildUI()
    {
        // An EventSystem is created only if the scene lacks one, which avoids duplicate input
        // modules.
        if(!EventSystem.current)new GameObject("Input",typeof(EventSystem),typeof(InputSystemUIInputModule));
        canvas=new GameObject("Town interface",typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster)).GetComponent<Canvas>();
        // The canvas draws through View at 0.5 units, which lies inside the camera's 0.1 to 100
        // clip range.
        canvas.transform.SetParent(transform);canvas.renderMode=RenderMode.ScreenSpaceCamera;canvas.worldCamera=View;canvas.planeDistance=.5f;
        var scaler=canvas.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1280,720);scaler.matchWidthOrHeight=.5f;
        safe=new GameObject("Safe area",typeof(RectTransform)).GetComponent<RectTransform>();safe.SetParent(canvas.transform,false);safe.anchorMin=Vector2.zero;safe.anchorMax=Vector2.one;safe.offsetMin=safe.offsetMax=Vector2.zero;
        var plateObject=new GameObject("Location backdrop",typeof(RectTransform),typeof(Image));
        var plate=plateObject.GetComponent<RectTransform>();plate.SetParent(safe,false);plate.anchorMin=plate.anchorMax=new Vector2(0,1);plate.pivot=new Vector2(0,1);
        plate.anchoredPosition=new Vector2(12,-12);plate.sizeDelta=new Vector2(640,148);
        plateObject.GetComponent<Image>().color=new Color(.025f,.065f,.07f,.86f);plateObject.GetComponent<Image>().raycastTarget=false;
        place=Label("Location",new Vector2(24,-20),new Vector2(550,42),28);
        // With an active online session, the header shows the character's name, class and level;
        // otherwise it shows a fixed town title.
        Label("Prototype",new Vector2(24,-62),new Vector2(750,28),15).text=OnlineSession.Active?string.Format("{0}  /  {1}  /  LEVEL {2}",OnlineSession.Character.name,OnlineSession.Character.@class.ToUpperInvariant(),OnlineSession.Character.level):"QUARADOR  /  LANTERN TOWN";
        var button=Label("Return",new Vector2(-24,-20),new Vector2(160,44),19);button.rectTransform.anchorMin=button.rectTransform.anchorMax=new Vector2(1,1);
        button.rectTransform.pivot=new Vector2(1,1);button.text="Characters";button.raycastTarget=true;
        button.gameObject.AddComponent<Button>().onClick.AddListener(()=>UnityEngine.SceneManagement.SceneManager.LoadScene("QuaradorOpening"));
        hint=Label("Guide",new Vector2(24,-104),new Vector2(650,52),16);
        var pad=new GameObject("Movement pad",typeof(RectTransform),typeof(Image),typeof(TownStick));RectTransform padRect=pad.GetComponent<RectTransform>();padRect.SetParent(safe,false);padRect.anchorMin=padRect.anchorMax=new Vector2(0,0);padRect.pivot=new Vector2(0,0);padRect.anchoredPosition=new Vector2(32,28);padRect.sizeDelta=new Vector2(146,146);pad.GetComponent<Image>().color=new Color(.035f,.1f,.11f,.65f);
        stick=pad.GetComponent<TownStick>();var knob=new GameObject("Thumb",typeof(RectTransform),typeof(Image));var knobRect=knob.GetComponent<RectTransform>();knobRect.SetParent(padRect,false);knobRect.sizeDelta=new Vector2(48,48);knob.GetComponent<Image>().color=new Color(.8f,.65f,.37f,.9f);knob.GetComponent<Image>().raycastTarget=false;stick.Knob=knobRect;
        var padText=Label("Pad hint",Vector2.zero,new Vector2(220,25),15);padText.rectTransform.anchorMin=padText.rectTransform.anchorMax=Vector2.zero;padText.rectTransform.pivot=Vector2.zero;padText.rectTransform.anchoredPosition=new Vector2(32,182);padText.text="MOVE  /  WASD";
    }

    /// <summary>
    /// Every label is anchored top-left inside the safe area; callers such as the Return button and
    /// the pad hint re-anchor it afterwards.
    /// </summary>
    Text Label(string name,Vector2 p,Vector2 size,int font)
    {
        var o=new GameObject(name,typeof(RectTransform),typeof(Text));o.transform.SetParent(safe,false);var r=o.GetComponent<RectTransform>();r.anchorMin=r.anchorMax=new Vector2(0,1);r.pivot=new Vector2(0,1);r.anchoredPosition=p;r.sizeDelta=size;
        var t=o.GetComponent<Text>();t.font=BodyFont;t.fontSize=font;t.color=new Color(.98f,.9f,.71f);t.raycastTarget=false;o.AddComponent<Shadow>().effectColor=new Color(0,0,0,.85f);return t;
    }
    void OnDestroy()
    {
        ClearFloorTransition();CloseOutfits();if(reflectionSky)Destroy(reflectionSky);
        EndWorldConnection();DestroyActionArt();
        if(townMap)Destroy(townMap);
        // Orientation goes back to portrait, and every material and mesh recorded in the lists is
        // destroyed here, so runtime-created assets must be added to those lists.
        Screen.orientation=ScreenOrientation.Portrait;foreach(var m in materials)Destroy(m);foreach(var mesh in architectureMeshes)Destroy(mesh);
    }

    Material ProvinceTrailMaterial()
    {
        // The trail material is built once and cached: it copies the Stone material, takes the
        // dirt textures from the terrain material, and is added to materials so OnDestroy releases
        // it.
        if(provinceTrail)return provinceTrail;
        var terrainSource=Resources.Load<Material>("TownArt/BrennaTerrain");
        provinceTrail=new Material(Resources.Load<Material>("TownArt/Stone")){name="Riverlands packed earth",color=new Color(.48f,.44f,.32f)};materials.Add(provinceTrail);
        provinceTrail.SetTexture("_MainTex",terrainSource.GetTexture("_Dirt"));provinceTrail.SetTexture("_BumpMap",terrainSource.GetTexture("_DirtNormal"));
        provinceTrail.SetFloat("_Glossiness",.02f);provinceTrail.SetFloat("_Metallic",0);return provinceTrail;
    }
}
}
