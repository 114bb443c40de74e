using ModelReplacement;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace JajamaruBand;

public sealed class JajamaruBody(): BodyReplacementBase{
 readonly List<FingerTip> tips=[];
 GameObject directModel;
 AnimationClip directClip;
 int directSync;
 Vector3 directScale;
 int visibilityFrames;
 internal float TestYaw;
 public void SetDirectPerformance(GameObject prefab,AnimationClip clip,int sync){
  if(directModel!=null)Destroy(directModel);
  directModel=Instantiate(prefab,replacementModel.transform,false);
  directModel.transform.localScale=Vector3.one;
  directClip=clip;directSync=sync;visibilityFrames=0;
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
  performing=prefab!=null;
  // Stick meshes on both the model and its shadow show only while performing with a stick.
  foreach(var root in new[]{replacementModel,replacementModelShadow})if(root!=null)foreach(var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))if(renderer.name.StartsWith("PerformanceStick"))renderer.gameObject.SetActive(stick!=null&&performing);
  // Finger tips are collected once, from the model and its shadow. Bind rotations come from the
  // base character rig, not from the live animators.
  if(tips.Count==0 & performing){
   var rig=Plugin.Character.GetComponentInChildren<Animator>();
   foreach(var model in new[]{replacementModel,replacementModelShadow}){if(model==null)continue;var animator=model.GetComponentInChildren<Animator>();
    foreach(var side in new[]{"Left","Right"})foreach(var finger in new[]{"Index","Middle","Ring","Little"}){
     var middleBone=(HumanBodyBones)System.Enum.Parse(typeof(HumanBodyBones),side+finger+"Intermediate");
     var tipBone=(HumanBodyBones)System.Enum.Parse(typeof(HumanBodyBones),side+finger+"Distal");
     var middle=animator.GetBoneTransform(middleBone);var tip=animator.GetBoneTransform(tipBone);
     if(middle!=null&&tip!=null)tips.Add(new(){middle=middle,tip=tip,
      middleBind=rig.GetBoneTransform(middleBone).localRotation,tipBind=rig.GetBoneTransform(tipBone).localRotation});}}
  }
  if(prefab==null || replacementModel==null)return;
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
   DirectPerformance.Sample(directModel,directClip,CustomAnimationClip.syncTimer[directSync]);
   directModel.transform.localScale=directScale;
   DirectPerformance.PlaceAtPlayer(directModel,controller.transform);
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
   return;
  }
  MatchPropVisibility();
  if(!performing)return;
  foreach(var tip in tips)if(tip.middle!=null && tip.tip!=null)
   tip.tip.localRotation=tip.tipBind*Quaternion.Slerp(Quaternion.identity,Quaternion.Inverse(tip.middleBind)*tip.middle.localRotation,.6105263f);
 }
 sealed class FingerTip{ public Transform middle,tip; public Quaternion middleBind,tipBind;}
}

public sealed class BandVideoScreen(GameObject prefab,string path):System.IDisposable{
 GameObject root; UnityEngine.Video.VideoPlayer player; RenderTexture texture; Material frame,display;
 int session=-1; double seekStarted,prepareStarted,nextSeek; bool seeking,failed,warned;
 public void Tick(int sync,double time,Transform singer,Material native){
  // A new sync id, or a destroyed root, tears down and rebuilds the whole screen.
  if(session!=sync || root==null){Stop();session=sync;
   // Placed 2.5 m behind the singer, facing the same way.
   root=Object.Instantiate(prefab);root.transform.SetPositionAndRotation(singer.position-singer.forward*2.5f,singer.rotation);
   frame=new(native);display=new(native);
   foreach(var material in new[]{frame,display}){foreach(var map in new[]{"_BaseColorMap","_NormalMap","_MaskMap","_EmissiveColorMap"})if(material.HasProperty(map))material.SetTexture(map,null);
    if(material.HasProperty("_Smoothness"))material.SetFloat("_Smoothness",.15f);if(material.HasProperty("_EmissiveColor"))material.SetColor("_EmissiveColor",Color.black);}
   frame.SetColor("_BaseColor",new(.045f,.055f,.06f));display.SetColor("_BaseColor",Color.white);
   foreach(var renderer in root.GetComponentsInChildren<Renderer>())renderer.sharedMaterial=renderer.name=="Video Surface"?display:frame;
   // With no file, the screen is still built but stays blank. The warning is logged once, because
   // warned survives Stop.
   if(!File.Exists(path)){if(!warned)Debug.LogWarning("Jajamaru screen: band-video.mp4 missing; screen has no video.");warned=true;failed=true;return;}
   texture=new(1280,720,0);texture.Create();display.SetTexture("_BaseColorMap",texture);
   if(display.HasProperty("_EmissiveExposureWeight"))display.SetFloat("_EmissiveExposureWeight",0);
   if(display.HasProperty("_CullMode"))display.SetFloat("_CullMode",0);
   if(display.HasProperty("_CullModeForward"))display.SetFloat("_CullModeForward",0);
   if(display.HasProperty("_EmissiveColorMap")){display.SetTexture("_EmissiveColorMap",texture);
    display.SetColor("_EmissiveColor",Color.white);display.EnableKeyword("_EMISSIVE_COLOR_MAP");}
   player=root.AddComponent<UnityEngine.Video.VideoPlayer>();player.playOnAwake=false;
   player.source=UnityEngine.Video.VideoSource.Url;
   player.url=new System.Uri(Path.GetFullPath(path)).AbsoluteUri;
   player.renderMode=UnityEngine.Video.VideoRenderMode.RenderTexture;
   player.targetTexture=texture;player.audioOutputMode=UnityEngine.Video.VideoAudioOutputMode.None;
   player.isLooping=false;player.waitForFirstFrame=true;player.errorReceived+=OnError;player.seekCompleted+=OnSeek;
   prepareStarted=Time.realtimeSinceStartupAsDouble;player.Prepare();
  }
  if(failed || player==null)return;
  // Waits up to 20 s of real time for preparation before giving up.
  if(!player.isPrepared){if(Time.realtimeSinceStartupAsDouble-prepareStarted>20)OnError(player,"Preparation timeout");return;}
  // Past the video's end the player pauses, while the song time may keep running.
  if(time>=player.length){player.Pause();return;}
  // While a seek is pending, nothing else runs until OnSeek clears the flag or 5 s have passed.
  if(seeking){if(Time.realtimeSinceStartupAsDouble-seekStarted>5)OnError(player,"Seek timeout");return;}
  // Seeks only when the video is more than 0.25 s off, and at most once per second. This stops
  // repeated seeks while the video catches up.
  if(player.canSetTime && Time.realtimeSinceStartupAsDouble>=nextSeek && System.Math.Abs(player.time-time)>.25){
   seeking=true;seekStarted=Time.realtimeSinceStartupAsDouble;nextSeek=seekStarted+1;player.time=System.Math.Max(0,time);
  }
  if(!player.isPlaying)player.Play();
 }
 void OnSeek(UnityEngine.Video.VideoPlayer source)=>seeking=false;
 void OnError(UnityEngine.Video.VideoPlayer source,string message){if(!failed)Debug.LogWarning("Jajamaru screen video stopped: "+message);failed=true;source.Stop();}
 public void Stop(){
  if(player!=null){player.errorReceived-=OnError;player.seekCompleted-=OnSeek;player.Stop();}
  if(root!=null)Object.Destroy(root);if(texture!=null){texture.Release();Object.Destroy(texture);}
  if(frame!=null)Object.Destroy(frame);if(display!=null)Object.Destroy(display);
  // Setting session to -1 makes the next Tick rebuild. Clearing failed lets a new session try
  // again.
  root=null;player=null;texture=null;frame=display=null;session=-1;seeking=failed=false;nextSeek=0;
 }
 public void Dispose()=>Stop();
}

public static class DirectPerformance{
 public static void PlaceAtPlayer(GameObject model,Transform player)=>model.transform.SetPositionAndRotation(player.position,player.rotation);
 public static void Prepare(GameObject model){
  // Animators and legacy Animations are turned off so they can't overwrite the pose set by Sample.
  foreach(var animator in model.GetComponentsInChildren<Animator>(true))animator.enabled=false;
  foreach(var animation in model.GetComponentsInChildren<Animation>(true))animation.enabled=false;
 }
 public static void Sample(GameObject model,AnimationClip clip,float time){
  // SampleAnimation can move the root, so the root's local transform is saved and restored. Only
  // the children take the sampled pose.
  var rt=model.transform;var _pos=rt.localPosition;var _rot=rt.localRotation;var _scale=rt.localScale;
  clip.SampleAnimation(model,Mathf.Repeat(time,clip.length));
  rt.localPosition=_pos;rt.localRotation=_rot;rt.localScale=_scale;
 }
}

public static class BandAudioPlan{
 /// <summary>
 /// Roles outside 0..3 are ignored. In preview, any valid role turns on all four stems (mask 15).
 /// An empty or all-invalid role list stays 0 even in preview.
 /// </summary>
 public static int RoleMask(System.Collections.Generic.IEnumerable<int> roles,bool preview){int mask=0;foreach(var role in roles)if(role>=0&&role<4)mask|=1<<role;return preview&&mask!=0?15:mask;}
 /// <summary>
 /// Returns -1 for NaN, infinity, negative times and times at or past the clip end. Otherwise it
 /// returns the sample index, capped at the last sample. For example, 2.5 s at 48000 Hz gives
 /// 120000.
 /// </summary>
 public static int Sample(double seconds,int rate,int samples){if(double.IsNaN(seconds)||double.IsInfinity(seconds)||seconds<0||seconds>=(double)samples/rate)return-1;return System.Math.Min(samples-1,(int)(seconds*rate));}
}

public sealed class BandStemMixer:System.IDisposable{
 GameObject root;AudioSource[] sources=new AudioSource[4];int session=-1,rate,samples;bool disposed;
 double scheduledAt,nextCheck;float lastTime;
 /// <summary>
 /// All four stems must share rate and length, because one sample index drives them all. The array
 /// is copied so the caller can change its own array without affecting the mixer.
 /// </summary>
 public BandStemMixer(AudioClip[] clips){if(clips.Length!=4)throw new System.ArgumentException("Four role stems required");rate=clips[0].frequency;samples=clips[0].samples;foreach(var stem in clips)if(stem.frequency!=rate||stem.samples!=samples)throw new System.ArgumentException("Stem sample counts must match");_clips=(AudioClip[])clips.Clone();}
 AudioClip[] _clips;
 void EnsureSources(){
  // Rebuilds if the root or any single source has been destroyed, for example by a scene change.
  bool ready=root!=null;foreach(var source in sources)ready&=source!=null;if(ready)return;
  Debug.Log("Jajamaru audio: creating four live sources (root missing="+(root==null)+").");
  // Kept across scene loads. Only Dispose destroys it.
  Stop();if(root!=null)Object.Destroy(root);root=new GameObject("Jajamaru synchronized stems");Object.DontDestroyOnLoad(root);
  for(int i=0;i<4;i++){var source=root.AddComponent<AudioSource>();sources[i]=source;source.playOnAwake=false;source.clip=_clips[i];source.loop=false;source.volume=0;source.spatialBlend=1;source.dopplerLevel=0;source.minDistance=5;source.maxDistance=30;source.rolloffMode=AudioRolloffMode.Linear;source.priority=64;}
 }
 public void Tick(int sync,float time,int mask,Vector3 position,float volume,float delta){
  if(disposed)return;int sample=BandAudioPlan.Sample(time,rate,samples);
  if(mask==0||sample<0){Stop();return;}EnsureSources();root.transform.position=position;double clock=AudioSettings.dspTime;
  // Restarts on a new session or when song time jumps back more than 0.25 s. Playback is scheduled
  // 80 ms ahead on the DSP clock, and the start sample is pushed forward by the same amount so the
  // sound lines up when it begins. At 48000 Hz that is 3840 samples.
  if(session!=sync||time<lastTime-.25f){Stop();session=sync;scheduledAt=clock+.08;nextCheck=scheduledAt+.05;int start=System.Math.Min(samples-1,sample+(int)(.08*rate));foreach(var source in sources){source.timeSamples=start;source.PlayScheduled(scheduledAt);}Debug.Log("Jajamaru audio: scheduled at song="+time+", roles="+mask+", volume="+volume);}
  lastTime=time;
  // Drift is checked at most every 0.25 s. If stem 0 is off by more than 75 ms (3600 samples at
  // 48000 Hz), all four stems jump together so they stay in step with each other.
  if(clock>=nextCheck){if(System.Math.Abs(sources[0].timeSamples-sample)>rate*.075)foreach(var source in sources)source.timeSamples=sample;nextCheck=clock+.25;}
  // Volume moves at 6 units per second, so a full fade in or out takes about 1/6 s. A negative
  // delta is treated as 0.
  for(int i=0;i<4;i++)sources[i].volume=Mathf.MoveTowards(sources[i].volume,(mask&(1<<i))!=0?Mathf.Clamp01(volume):0,Mathf.Max(0,delta)*6);
 }
 /// <summary>
 /// Resetting the session to -1 forces the next Tick to schedule playback again.
 /// </summary>
 public void Stop(){foreach(var source in sources)if(source!=null){source.Stop();source.volume=0;}session=-1;lastTime=0;}
 public void Dispose(){if(disposed)return;disposed=true;Stop();if(root!=null)Object.Destroy(root);} 
}

public enum BandRole{
 Singer=0,
 Guitar=1,
 Bass=2,
 Drums=3,
}
