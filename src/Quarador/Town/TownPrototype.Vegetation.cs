using System;
using System.Collections.Generic;
using UnityEngine;

namespace Quarador.Town
{
public sealed partial class TownPrototype : MonoBehaviour
{
    /// <summary>Lays one flat quad per tile at yOffset, all merged into one mesh under environmentParent.</summary>
    void KingdomTiles(string name,List<TownPoint> tiles,Material material,float yOffset)
    {
        if(tiles==null||tiles.Count==0)return;
        var vertices=new List<Vector3>();var uvs=new List<Vector2>();var triangles=new List<int>();
        foreach(TownPoint p in tiles)
        {
            int i=vertices.Count;
            vertices.Add(new Vector3(p.x-.5f,yOffset,p.z-.5f));vertices.Add(new Vector3(p.x-.5f,yOffset,p.z+.5f));vertices.Add(new Vector3(p.x+.5f,yOffset,p.z+.5f));vertices.Add(new Vector3(p.x+.5f,yOffset,p.z-.5f));
            // World-space UVs keep the material's texture continuous across neighbouring tiles.
            uvs.Add(new Vector2(p.x-.5f,p.z-.5f));uvs.Add(new Vector2(p.x-.5f,p.z+.5f));uvs.Add(new Vector2(p.x+.5f,p.z+.5f));uvs.Add(new Vector2(p.x+.5f,p.z-.5f));
            triangles.AddRange(new[]{i,i+1,i+2,i,i+2,i+3});
        }
        var mesh=new Mesh{name=name,indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};mesh.SetVertices(vertices);mesh.SetUVs(0,uvs);mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();mesh.RecalculateBounds();architectureMeshes.Add(mesh);
        var go=new GameObject(name,typeof(MeshFilter),typeof(MeshRenderer));go.transform.SetParent(environmentParent,false);go.GetComponent<MeshFilter>().sharedMesh=mesh;
        var renderer=go.GetComponent<MeshRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    /// <summary>
    /// Builds a seeded clump of leafCount small double-sided leaves scattered through an ellipsoid
    /// whose radii are scale, placed at position under parent (or environmentParent). Normals point
    /// out from the clump centre so the whole clump shades as one soft mass.
    /// </summary>
    Renderer LeafCluster(string name,Vector3 position,Vector3 scale,int leafCount,int seed,bool castShadows=true,Transform parent=null)
    {
        if(!leafMaterial)leafMaterial=Mat("Layered oak leaves",new Color(.27f,.40f,.19f));
        var random=new System.Random(seed);float Next()=>(float)random.NextDouble();
        float size=Mathf.Clamp((scale.x+scale.y+scale.z)/3f*.22f,.03f,.2f);
        var vertices=new List<Vector3>(leafCount*4);var normals=new List<Vector3>(leafCount*4);var colors=new List<Color>(leafCount*4);var uvs=new List<Vector2>(leafCount*4);var triangles=new List<int>(leafCount*12);
        for(int leaf=0;leaf<leafCount;leaf++)
        {
            // Cube-root radius spreads leaves evenly through the volume instead of crowding the core.
            Vector3 dir=new Vector3(Next()*2-1,Next()*2-1,Next()*2-1);if(dir.sqrMagnitude<1e-4f)dir=Vector3.up;dir.Normalize();
            Vector3 c=Vector3.Scale(dir*Mathf.Pow(Next(),1f/3f),scale);
            Vector3 n=(dir+new Vector3(Next()-.5f,Next()-.5f,Next()-.5f)*1.2f).normalized;if(n.sqrMagnitude<1e-4f)n=Vector3.up;
            Vector3 t=Vector3.Cross(n,Mathf.Abs(n.y)<.95f?Vector3.up:Vector3.right).normalized,b=Vector3.Cross(n,t);
            float s=size*(.7f+Next()*.6f),tone=.78f+Next()*.34f;
            int i=vertices.Count;
            vertices.Add(c-b*s);vertices.Add(c+t*s*.45f);vertices.Add(c+b*s);vertices.Add(c-t*s*.45f);
            uvs.Add(new Vector2(.5f,0));uvs.Add(new Vector2(1,.5f));uvs.Add(new Vector2(.5f,1));uvs.Add(new Vector2(0,.5f));
            for(int k=0;k<4;k++){normals.Add(dir);colors.Add(new Color(tone,tone*(.96f+Next()*.08f),tone,1));}
            // Both windings, so each leaf shows from either side.
            triangles.AddRange(new[]{i,i+1,i+2,i,i+2,i+3,i,i+2,i+1,i,i+3,i+2});
        }
        var mesh=new Mesh{name=name};mesh.SetVertices(vertices);mesh.SetNormals(normals);mesh.SetColors(colors);mesh.SetUVs(0,uvs);mesh.SetTriangles(triangles,0);mesh.RecalculateBounds();architectureMeshes.Add(mesh);
        var go=new GameObject(name,typeof(MeshFilter),typeof(MeshRenderer));go.transform.SetParent(parent?parent:environmentParent?environmentParent:transform,false);go.transform.localPosition=position;
        go.GetComponent<MeshFilter>().sharedMesh=mesh;
        var renderer=go.GetComponent<MeshRenderer>();renderer.sharedMaterial=leafMaterial;renderer.shadowCastingMode=castShadows?UnityEngine.Rendering.ShadowCastingMode.On:UnityEngine.Rendering.ShadowCastingMode.Off;
        return renderer;
    }

    /// <summary>
    /// Scatters seeded meadow shrubs over the open cells of the town meadow (the 42-unit ground
    /// around the origin, cut to the world bounds): never on roads, floors, blockers, objects or
    /// next to scenery. Only ground-floor worlds get vegetation.
    /// </summary>
    void LayerTownVegetation(AuthoredWorld definition)
    {
        if(definition.floor!=0||definition.bounds==null)return;
        var taken=new HashSet<Vector2Int>(authoredRoads);
        foreach(TownPoint p in definition.floors??Array.Empty<TownPoint>())taken.Add(new Vector2Int(p.x,p.z));
        foreach(TownPoint p in definition.blocked??Array.Empty<TownPoint>())taken.Add(new Vector2Int(p.x,p.z));
        foreach(TownWorldObject o in definition.objects??Array.Empty<TownWorldObject>())taken.Add(new Vector2Int(o.x,o.z));
        // Houses keep a one-cell margin around their footprint, every other prop a one-cell ring.
        foreach(AuthoredProp prop in definition.scenery??Array.Empty<AuthoredProp>())
        {
            int rx=prop.kind=="house"?prop.width/2+1:1,rz=prop.kind=="house"?prop.depth/2+1:1;
            for(int x=prop.x-rx;x<=prop.x+rx;x++)for(int z=prop.z-rz;z<=prop.z+rz;z++)taken.Add(new Vector2Int(x,z));
        }
        int minX=Mathf.Max(definition.bounds.min_x,-20),maxX=Mathf.Min(definition.bounds.max_x,20),minZ=Mathf.Max(definition.bounds.min_z,-20),maxZ=Mathf.Min(definition.bounds.max_z,20);
        for(int x=minX;x<=maxX;x++)for(int z=minZ;z<=maxZ;z++)
        {
            if(taken.Contains(new Vector2Int(x,z))||VisualNoise(x,z,23)<.93f)continue;
            float grow=.8f+VisualNoise(x,z,25)*.5f;
            LeafCluster("Meadow shrub",new Vector3(x+(VisualNoise(x,z,24)-.5f)*.5f,.2f*grow,z+(VisualNoise(x,z,26)-.5f)*.5f),new Vector3(.36f,.26f,.36f)*grow,90,x*31+z*17,false);
        }
    }
}
}
