/*
 * Shows the band video on a screen 2.5 units behind the singer and keeps its playback near the
 * song time. A new sync id, or a lost root, rebuilds everything: copies of the player's material
 * for the frame and the display, a 1280x720 render texture, and a VideoPlayer reading the file.
 * Later ticks wait for preparation for up to 20 s, pause past the end, and seek at most once a
 * second when more than 0.25 s off, with 5 s allowed per seek. An error marks the screen failed
 * until the next rebuild; Stop frees everything it made.
 */
using System.IO;
using UnityEngine;
namespace JajamaruBand;

public sealed class BandVideoScreen(GameObject prefab,string path):System.IDisposable{
 GameObject root; UnityEngine.Video.VideoPlayer player; RenderTexture texture; Material frame,display;
 int session=-1; double seekStarted,prepareStarted,nextSeek; bool seeking,failed,warned;
 public void Tick(int sync,double time,Transform singer,Material native){
  // The root comparison uses the engine's null rule, so a screen destroyed elsewhere is rebuilt.
  // Stop resets session, which is why the id is stored after it.
  if(session!=sync || root==null){Stop();session=sync;
   root=Object.Instantiate(prefab);root.transform.SetPositionAndRotation(singer.position-singer.forward*2.5f,singer.rotation);
   frame=new(native);display=new(native);
   // Texture maps are cleared so both copies become flat colours; a property the shader lacks is
   // skipped.
   foreach(var material in new[]{frame,display}){foreach(var map in new[]{"_BaseColorMap","_NormalMap","_MaskMap","_EmissiveColorMap"})if(material.HasProperty(map))material.SetTexture(map,null);
    if(material.HasProperty("_Smoothness"))material.SetFloat("_Smoothness",.15f);if(material.HasProperty("_EmissiveColor"))material.SetColor("_EmissiveColor",Color.black);}
   frame.SetColor("_BaseColor",new(.045f,.055f,.06f));display.SetColor("_BaseColor",Color.white);
   // Only the renderer named "Video Surface" gets the display material; every other renderer gets
   // the dark frame.
   foreach(var renderer in root.GetComponentsInChildren<Renderer>())renderer.sharedMaterial=renderer.name=="Video Surface"?display:frame;
   // Without the file, the screen stays as a blank frame and is marked failed. Stop does not reset
   // warned, so the warning appears only once across rebuilds.
   if(!File.Exists(path)){if(!warned)Debug.LogWarning("Jajamaru screen: band-video.mp4 missing; screen has no video.");warned=true;failed=true;return;}
   texture=new(1280,720,0);texture.Create();display.SetTexture("_BaseColorMap",texture);
   // Each property is set only if the shader has it, so a shader without these properties still
   // works.
   if(display.HasProperty("_EmissiveExposureWeight"))display.SetFloat("_EmissiveExposureWeight",0);
   // Cull mode 0 is Unity's CullMode.Off, so the display shows from both sides.
   if(display.HasProperty("_CullMode"))display.SetFloat("_CullMode",0);
   if(display.HasProperty("_CullModeForward"))display.SetFloat("_CullModeForward",0);
   // Feeding the video into the emissive map as well makes the picture glow at full white.
   if(display.HasProperty("_EmissiveColorMap")){display.SetTexture("_EmissiveColorMap",texture);
    display.SetColor("_EmissiveColor",Color.white);display.EnableKeyword("_EMISSIVE_COLOR_MAP");}
   player=root.AddComponent<UnityEngine.Video.VideoPlayer>();player.playOnAwake=false;
   player.source=UnityEngine.Video.VideoSource.Url;
   // The player needs a URL, so the full path is turned into a file URI.
   player.url=new System.Uri(Path.GetFullPath(path)).AbsoluteUri;
   player.renderMode=UnityEngine.Video.VideoRenderMode.RenderTexture;
   // Video sound is dropped; audio comes from elsewhere.
   player.targetTexture=texture;player.audioOutputMode=UnityEngine.Video.VideoAudioOutputMode.None;
   player.isLooping=false;player.waitForFirstFrame=true;player.errorReceived+=OnError;player.seekCompleted+=OnSeek;
   prepareStarted=Time.realtimeSinceStartupAsDouble;player.Prepare();
  }
  if(failed || player==null)return;
  // Preparation that takes longer than 20 s of real time fails the screen.
  if(!player.isPrepared){if(Time.realtimeSinceStartupAsDouble-prepareStarted>20)OnError(player,"Preparation timeout");return;}
  // Past the video's end the screen holds its last position rather than seeking.
  if(time>=player.length){player.Pause();return;}
  if(seeking){if(Time.realtimeSinceStartupAsDouble-seekStarted>5)OnError(player,"Seek timeout");return;}
  // Seeks only when the video is more than 0.25 s off and a second has passed since the last seek.
  // seeking blocks further seeks until seekCompleted or the 5 s timeout.
  if(player.canSetTime && Time.realtimeSinceStartupAsDouble>=nextSeek && System.Math.Abs(player.time-time)>.25){
   // A negative song time is seeked to 0.
   seeking=true;seekStarted=Time.realtimeSinceStartupAsDouble;nextSeek=seekStarted+1;player.time=System.Math.Max(0,time);
  }
  if(!player.isPlaying)player.Play();
 }
 void OnSeek(UnityEngine.Video.VideoPlayer source)=>seeking=false;
 /// <summary>
 /// Only the first error is logged; failed then stops all further ticks until a rebuild.
 /// </summary>
 void OnError(UnityEngine.Video.VideoPlayer source,string message){if(!failed)Debug.LogWarning("Jajamaru screen video stopped: "+message);failed=true;source.Stop();}
 public void Stop(){
  // The handlers are removed before Stop so this player cannot reach the screen's state after
  // teardown.
  if(player!=null){player.errorReceived-=OnError;player.seekCompleted-=OnSeek;player.Stop();}
  if(root!=null)Object.Destroy(root);if(texture!=null){texture.Release();Object.Destroy(texture);}
  if(frame!=null)Object.Destroy(frame);if(display!=null)Object.Destroy(display);
  // warned is left as it is so a missing file is reported only once.
  root=null;player=null;texture=null;frame=display=null;session=-1;seeking=failed=false;nextSeek=0;
 }
 public void Dispose()=>Stop();
}
