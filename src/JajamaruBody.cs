/*
 * Swaps a player's body for the band character and runs one of two performance modes on it.
 * SetDirectPerformance parents a separate animated model under the replacement body. Each
 * LateUpdate then samples that model's clip at a shared emote timer, keeps it on the player and
 * hides the regular body renderers. SetPerformance instead removes any direct model, attaches a
 * prop prefab to the body and turns on finger-tip posing; a null prefab ends the performance. Prop
 * renderers copy the body's layer and enabled state every frame, so they show and hide with it.
 */
using ModelReplacement;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace JajamaruBand;

public sealed class JajamaruBody: BodyReplacementBase{
 readonly List<FingerTip> tips=[];
 GameObject directModel;
 AnimationClip directClip;
 int directSync;
 Vector3 directScale;
 int visibilityFrames;
 internal float TestYaw;
 /// <summary>
 /// Replaces any earlier direct model and restarts the 60-frame diagnostics count. The sync index
 /// picks which entry of CustomAnimationClip.syncTimer drives the clip.
 /// </summary>
 public void SetDirectPerformance(GameObject prefab,AnimationClip clip,int sync){
  if(directModel!=null)Destroy(directModel);
  directModel=Instantiate(prefab,replacementModel.transform,false);
  directClip=clip;directSync=sync;visibilityFrames=0;
  // The prefab's scale is stored here and set again every frame after sampling.
  directScale=prefab.transform.localScale;
  directModel.transform.localScale=directScale;
  DirectPerformance.PlaceAtPlayer(directModel,controller.transform);DirectPerformance.Prepare(directModel);
 }
 protected override GameObject LoadAssetsAndReturnModel()=>Plugin.Character;
 GameObject props; bool performing;
 public void SetPerformance(GameObject prefab,GameObject stick){
  // A direct performance and props are mutually exclusive. Starting props removes the direct model
  // and shows the body again.
  if(directModel!=null){Destroy(directModel);directModel=null;}
  if(replacementModel!=null)foreach(var renderer in replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>(true))renderer.forceRenderingOff=false;
  if(props!=null)Destroy(props);
  // A null prefab means no performance: the old props are already destroyed, stick meshes are
  // hidden and finger tips stop being posed.
  performing=prefab!=null;
  // Stick meshes on both the model and its shadow show only while performing with a stick.
  foreach(var root in new[]{replacementModel,replacementModelShadow})if(root!=null)foreach(var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))if(renderer.name.StartsWith("PerformanceStick"))renderer.gameObject.SetActive(stick!=null&&performing);
  // Finger tips are collected once, from the model and its shadow. Bind rotations come from the
  // base character rig, not from the live animators.
  if(tips.Count==0 && performing){
   var rig=Plugin.Character.GetComponentInChildren<Animator>();
   foreach(var model in new[]{replacementModel,replacementModelShadow}){if(model==null)continue;var animator=model.GetComponentInChildren<Animator>();
    foreach(var side in new[]{"Left","Right"})foreach(var finger in new[]{"Index","Middle","Ring","Little"}){
     var middleBone=(HumanBodyBones)System.Enum.Parse(typeof(HumanBodyBones),side+finger+"Intermediate");
     var tipBone=(HumanBodyBones)System.Enum.Parse(typeof(HumanBodyBones),side+finger+"Distal");
     var middle=animator.GetBoneTransform(middleBone);var tip=animator.GetBoneTransform(tipBone);
     // A pair is skipped if its intermediate or distal bone is missing on that model, so each
     // model can add fewer than eight entries.
     if(middle!=null&&tip!=null)tips.Add(new(){middle=middle,tip=tip,
      middleBind=rig.GetBoneTransform(middleBone).localRotation,tipBind=rig.GetBoneTransform(tipBone).localRotation});}}
  }
  if(prefab==null || replacementModel==null)return;
  // The prop sits at the body root's origin with no rotation and unit scale, so the prefab's own
  // root transform values are replaced.
  props=Instantiate(prefab,replacementModel.transform,false);props.transform.localPosition=Vector3.zero;
  props.transform.localRotation=Quaternion.identity;props.transform.localScale=Vector3.one;
  MatchPropVisibility();
 }
 void MatchPropVisibility(){
  if(props==null||replacementModel==null)return;
  var source=replacementModel.GetComponentInChildren<SkinnedMeshRenderer>();if(source==null)return;
  foreach(var renderer in props.GetComponentsInChildren<Renderer>(true)){
   renderer.gameObject.layer=source.gameObject.layer;
   renderer.renderingLayerMask=source.renderingLayerMask;renderer.enabled=source.enabled;}
 }
 public override void LateUpdate(){ base.LateUpdate();
  if(directModel!=null){
   // The sync timer keeps counting past the clip's end, and Sample wraps it with Mathf.Repeat. For
   // a 4 s clip, a timer of 9.5 s samples 1.5 s.
   DirectPerformance.Sample(directModel,directClip,CustomAnimationClip.syncTimer[directSync]);
   directModel.transform.localScale=directScale;
   DirectPerformance.PlaceAtPlayer(directModel,controller.transform);
   // TestYaw adds a turn around the vertical axis on top of the player's rotation. At 0 it changes
   // nothing.
   directModel.transform.rotation*=Quaternion.Euler(0,TestYaw,0);
   // Layer and shadow settings are copied from the first body renderer that isn't part of the
   // direct model.
   var sourceRenderer=replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>().First(renderer=>!renderer.transform.IsChildOf(directModel.transform));
   foreach(var renderer in directModel.GetComponentsInChildren<Renderer>()){
    renderer.enabled=true;renderer.forceRenderingOff=false;
    renderer.gameObject.layer=sourceRenderer.gameObject.layer;
    renderer.renderingLayerMask=sourceRenderer.renderingLayerMask;
    renderer.shadowCastingMode=sourceRenderer.shadowCastingMode;
    if(renderer is SkinnedMeshRenderer skinned)skinned.updateWhenOffscreen=true;
   }
   // The regular body is hidden while the direct model stands in for it.
   foreach(var renderer in replacementModel.GetComponentsInChildren<SkinnedMeshRenderer>())
    if(!renderer.transform.IsChildOf(directModel.transform))renderer.forceRenderingOff=true;
   // The visibility diagnostics are logged once, on the 60th frame after setup.
   if(++visibilityFrames==60){
    var camera=controller.gameplayCamera;
    Debug.Log("Jajamaru visibility: sourceEnabled="+sourceRenderer.enabled+", layer="+sourceRenderer.gameObject.layer+", cameraIncludesLayer="+(camera!=null&&(camera.cullingMask&1<<sourceRenderer.gameObject.layer)!=0)+", active="+directModel.activeInHierarchy+", worldScale="+directModel.transform.lossyScale+", position="+directModel.transform.position+", player="+controller.transform.position);
   }
   // In direct mode, the prop visibility match and finger-tip posing below are skipped.
   return;
  }
  MatchPropVisibility();
  if(!performing)return;
  // Each tip keeps its bind rotation and adds about 61% of how far its intermediate bone has
  // turned from that bone's bind pose. An intermediate bent 50 degrees from bind bends the tip
  // about 30.5 degrees.
  foreach(var tip in tips)if(tip.middle!=null && tip.tip!=null)
   tip.tip.localRotation=tip.tipBind*Quaternion.Slerp(Quaternion.identity,Quaternion.Inverse(tip.middleBind)*tip.middle.localRotation,.6105263f);
 }
 sealed class FingerTip{ public Transform middle,tip; public Quaternion middleBind,tipBind;}
}
