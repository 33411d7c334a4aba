/*
 * Serializable data model for an authored world: bounds, properties and layers that hold either
 * tile runs or entities, wrapped in an asset. Each tile row is stored as horizontal runs instead
 * of a full grid, and gid 0 means empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Quarador.WorldAuthoring
{
    [Serializable] public sealed class WorldProperty { public string name, type, value; }
    /// <summary>
    /// A run covers x through x+count-1 on row z with tile gid.
    /// </summary>
    [Serializable] public sealed class WorldTileRun { public int x, z, count, gid; }
    /// <summary>
    /// Property returns the first match. SetProperty updates a key in place or appends it, so keys
    /// stay unique.
    /// </summary>
    [Serializable] public sealed class WorldEntity { public int id; public string name, kind; public float x, z, width, depth, rotation; public List<WorldProperty> properties = new(); public string Property(string key, string fallback="")=>properties.Find(p=>p.name==key)?.value ?? fallback; public void SetProperty(string key,string type,string value){var p=properties.Find(p=>p.name==key);if(p==null)properties.Add(new WorldProperty{name=key,type=type,value=value});else{p.type=type;p.value=value;}} }
    /// <summary>
    /// Paint splits any run that covers the cell: run x=2, count=5 painted at x=4 becomes x=2 count
    /// 2 plus x=5 count 2, then a one-cell run at 4 unless gid is 0. Runs are never merged, and
    /// TileAt takes the first match.
    /// </summary>
    [Serializable] public sealed class WorldLayer { public string name; public bool tiles, visible=true; public List<WorldTileRun> runs=new(); public List<WorldEntity> entities=new(); public int TileAt(int x,int z)=>runs.Find(r=>r.z==z&&x>=r.x&&x<r.x+r.count)?.gid ?? 0; public void Paint(int x,int z,int gid){for(var i=runs.Count-1;i>=0;i--){var r=runs[i];if(r.z!=z||x<r.x||x>=r.x+r.count)continue;runs.RemoveAt(i);if(x>r.x)runs.Add(new WorldTileRun{x=r.x,z=z,count=x-r.x,gid=r.gid});if(x<r.x+r.count-1)runs.Add(new WorldTileRun{x=x+1,z=z,count=r.x+r.count-x-1,gid=r.gid});}if(gid!=0)runs.Add(new WorldTileRun{x=x,z=z,count=1,gid=gid});} }
    /// <summary>
    /// Rows count down from northZ, so northZ 10 and height 4 cover z 7 through 10, while x runs
    /// from originX up to originX+width-1.
    /// </summary>
    [Serializable] public sealed class WorldDocument { public int schema=1, originX, northZ, width, height; public string resource, access, tilesetsJson; public List<WorldProperty> properties = new(); public List<WorldLayer> layers = new(); public bool Contains(int x,int z)=> x>=originX&&x<originX+width&&z<=northZ&&z>northZ-height; }
    [CreateAssetMenu(menuName="Quarador/World document")] public sealed class QuaradorWorldAsset : ScriptableObject { public WorldDocument document = new(); }
}
