/*
 * Animates one of two ambient town props from level time. A waterwheel spins its child "Rotor"
 * transforms at a constant rate. A fish circles gently, then once per repeating cycle, after a
 * per-cycle delay, plays an event clip while sliding toward a landing offset. Configure must run
 * first, because Update does nothing until Placement is set. Delays come from a hash of the
 * placement id and cycle, so they repeat exactly across runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Quarador.Town{public sealed class TownAmbientMotion:MonoBehaviour{readonly List<Transform> rotors=new List<Transform>();readonly List<Quaternion> rotorRest=new List<Quaternion>();Transform visual;Animator animator;int seed;public LocalAmbientPlacement Placement{get;private set;}public bool EventActive{get;private set;}public float EventProgress{get;private set;}
/// <summary>
/// Any kind other than "fish" is set up as a waterwheel. Setup throws if a fish has no Animator or
/// a wheel has no Rotor. Rest rotations are stored so the spin composes onto them, and the closing
/// TickAt poses the prop before its first Update.
/// </summary>
public void Configure(LocalAmbientPlacement placement,Transform model){Placement=placement;visual=model;seed=StableSeed(placement.id);animator=model.GetComponentInChildren<Animator>(true);if(placement.kind=="fish"){if(!animator)throw new InvalidOperationException("Ambient fish Animator missing: "+placement.id);animator.applyRootMotion=false;animator.cullingMode=AnimatorCullingMode.CullUpdateTransforms;}else{foreach(var transform in model.GetComponentsInChildren<Transform>(true))if(transform.name=="Rotor"){rotors.Add(transform);rotorRest.Add(transform.localRotation);}if(rotors.Count==0)throw new InvalidOperationException("Waterwheel Rotor missing");}TickAt(Time.timeSinceLevelLoad);}
/// <summary>
/// An FNV-1a style hash over the id's characters, masked to a non-negative int.
/// </summary>
static int StableSeed(string value){uint hash=2166136261;foreach(char c in value)hash=(hash^c)*16777619;return(int)(hash&int.MaxValue);}
/// <summary>
/// Cycle 0 uses the fixed start_offset. Later cycles mix seed and cycle with integer hashing, take
/// the low 24 bits as a 0..1 fraction, and lerp between delay_min and delay_max.
/// </summary>
public static float DelayForCycle(LocalAmbientPlacement placement,int cycle,int stableSeed){if(cycle==0)return placement.start_offset;uint value=unchecked((uint)stableSeed+(uint)cycle*374761393);value=(value^(value>>13))*1274126177u;value^=value>>16;return Mathf.Lerp(placement.delay_min,placement.delay_max,(value&0xffffff)/16777215f);}
public float CycleDelay(int cycle)=>DelayForCycle(Placement,cycle,seed);
void Update(){if(Placement!=null)TickAt(Time.timeSinceLevelLoad);}
/// <summary>
/// The cycle is at least active_seconds+delay_max, so an event always fits in its cycle. With
/// cycle_seconds 10, active 4 and delay_max 8, the cycle is 12, so time 30 gives index 2 and local
/// 6. The clip only changes when the active state flips. The landing offset is rotated into the
/// prop's own frame, and after an event the fish drifts back over 3 seconds.
/// </summary>
public void TickAt(float time){if(Placement.kind=="waterwheel"){for(int i=0;i<rotors.Count;i++)rotors[i].localRotation=rotorRest[i]*Quaternion.AngleAxis(time*Placement.degrees_per_second,Vector3.right);return;}float cycle=Mathf.Max(Placement.cycle_seconds,Placement.active_seconds+Placement.delay_max),now=Mathf.Max(0,time);int index=Mathf.FloorToInt(now/cycle);float local=now-index*cycle,delay=CycleDelay(index),age=local-delay;bool active=age>=0&&age<Placement.active_seconds;if(active!=EventActive){animator.speed=active?2f/Placement.active_seconds:1;animator.Play(active?Placement.animation:"Swim",0,active?Mathf.Clamp01(age/Placement.active_seconds):0);}EventActive=active;EventProgress=active?age/Placement.active_seconds:0;var offset=new Vector3(Placement.landing_dx,0,Placement.landing_dz);var facingOffset=Quaternion.Inverse(transform.localRotation)*offset;if(active){visual.localPosition=facingOffset*EventProgress;return;}float depart=age>Placement.active_seconds?1-Mathf.Clamp01((age-Placement.active_seconds)/3):0;float hidden=time*0.72f+seed%1000*0.01f;visual.localPosition=facingOffset*depart+new Vector3(Mathf.Sin(hidden)*.18f,-.065f,Mathf.Cos(hidden)*.18f);}}}
