using System;
using System.Collections.Generic;
using UnityEngine;

namespace Quarador.Town
{
public sealed partial class TownPrototype : MonoBehaviour
{
    /// <summary>
    /// Reads the optional WorldAmbience/&lt;world id&gt; file (leaping fish, waterwheels) and buckets its
    /// placements by the 32-unit chunk of their anchor cell; a world without the file has none.
    /// </summary>
    void ConfigureLocalAmbience(AuthoredWorld definition)
    {
        localAmbientChunks.Clear();localAmbientPrefabs.Clear();
        var asset=Resources.Load<TextAsset>("WorldAmbience/"+definition.id);if(asset==null)return;
        var world=JsonUtility.FromJson<LocalAmbientWorld>(asset.text);
        if(world.schema!=1||world.world_id!=definition.id||world.chunk_size!=TownViewStreaming.ChunkSize)throw new InvalidOperationException("Local ambience identity mismatch");
        foreach(LocalAmbientPlacement placement in world.placements??Array.Empty<LocalAmbientPlacement>())
        {
            var key=KingdomKey(placement.anchor_x,placement.anchor_z);
            if(!localAmbientChunks.TryGetValue(key,out var list))localAmbientChunks[key]=list=new List<LocalAmbientPlacement>();
            list.Add(placement);KingdomBucket(placement.anchor_x,placement.anchor_z);
        }
    }

    /// <summary>
    /// Reads the optional WorldFestival/&lt;world id&gt; file (market stalls, bunting) and buckets its
    /// placements by chunk; its blocked bases join the navigation blockers.
    /// </summary>
    void ConfigureMarketFestival(AuthoredWorld definition)
    {
        festivalChunks.Clear();festivalPrefabs.Clear();
        var asset=Resources.Load<TextAsset>("WorldFestival/"+definition.id);if(asset==null)return;
        var world=JsonUtility.FromJson<FestivalWorld>(asset.text);
        if(world.schema!=1||world.world_id!=definition.id||world.chunk_size!=TownViewStreaming.ChunkSize)throw new InvalidOperationException("Market festival identity mismatch");
        foreach(FestivalPlacement placement in world.placements??Array.Empty<FestivalPlacement>())
        {
            int x=Mathf.RoundToInt(placement.x),z=Mathf.RoundToInt(placement.z);var key=KingdomKey(x,z);
            if(!festivalChunks.TryGetValue(key,out var list))festivalChunks[key]=list=new List<FestivalPlacement>();
            list.Add(placement);KingdomBucket(x,z);
        }
        foreach(TownPoint point in world.blocked_bases??Array.Empty<TownPoint>())blocked.Add(new Vector2Int(point.x,point.z));
    }

    /// <summary>
    /// Places this chunk's ambient props: each model sits under a yawed root that carries the
    /// TownAmbientMotion driving its animation. A missing prefab throws.
    /// </summary>
    void BuildLocalAmbientChunk(Vector2Int chunk)
    {
        if(!localAmbientChunks.TryGetValue(chunk,out var placements))return;
        foreach(LocalAmbientPlacement placement in placements)
        {
            if(!localAmbientPrefabs.TryGetValue(placement.prefab,out var prefab))
            {
                prefab=Resources.Load<GameObject>(placement.prefab);
                if(!prefab)throw new InvalidOperationException("Ambient prefab missing: "+placement.prefab);
                localAmbientPrefabs[placement.prefab]=prefab;
            }
            var root=new GameObject("Local ambience · "+placement.id).transform;root.SetParent(environmentParent,false);
            root.localPosition=new Vector3(placement.x,placement.y,placement.z);root.localRotation=Quaternion.Euler(0,placement.yaw,0);
            var model=Instantiate(prefab,root,false).transform;model.localScale=Vector3.one*(placement.scale>0?placement.scale:1);
            root.gameObject.AddComponent<TownAmbientMotion>().Configure(placement,model);
        }
    }

    /// <summary>Places this chunk's festival props on the ground, stretched along x by scale_x.</summary>
    void BuildMarketFestivalChunk(Vector2Int chunk)
    {
        if(!festivalChunks.TryGetValue(chunk,out var placements))return;
        foreach(FestivalPlacement placement in placements)
        {
            if(!festivalPrefabs.TryGetValue(placement.prefab,out var prefab))
            {
                prefab=Resources.Load<GameObject>(placement.prefab);
                if(!prefab)throw new InvalidOperationException("Festival prefab missing: "+placement.prefab);
                festivalPrefabs[placement.prefab]=prefab;
            }
            var instance=Instantiate(prefab,environmentParent,false);instance.name="Market festival · "+placement.model;
            instance.transform.localPosition=new Vector3(placement.x,0,placement.z);instance.transform.localRotation=Quaternion.Euler(0,placement.yaw,0);
            instance.transform.localScale=new Vector3(placement.scale_x>0?placement.scale_x:1,1,1);
            instance.AddComponent<FestivalInstance>().Placement=placement;
        }
    }
}
}
