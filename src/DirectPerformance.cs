/*
 * Poses a model straight from an animation clip. Prepare turns off every Animator and Animation,
 * inactive ones included, so they cannot override the sampled pose. Sample then applies the clip
 * while keeping the root's own transform, so the clip moves only the bones.
 */
using UnityEngine;
namespace JajamaruBand;

public static class DirectPerformance{
 public static void PlaceAtPlayer(GameObject model,Transform player)=>model.transform.SetPositionAndRotation(player.position,player.rotation);
 public static void Prepare(GameObject model){
  foreach(var animator in model.GetComponentsInChildren<Animator>(true))animator.enabled=false;
  foreach(var animation in model.GetComponentsInChildren<Animation>(true))animation.enabled=false;
 }
 public static void Sample(GameObject model,AnimationClip clip,float time){
  var root=model.transform;var position=root.localPosition;var rotation=root.localRotation;var scale=root.localScale;
  // Time wraps around the clip: a 2.5 s clip sampled at 6 s is posed at 1 s.
  clip.SampleAnimation(model,Mathf.Repeat(time,clip.length));
  // The root is restored so placement and scale set by the caller survive the sample.
  root.localPosition=position;root.localRotation=rotation;root.localScale=scale;
 }
}
