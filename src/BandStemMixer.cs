/*
 * Plays a song's four role stems in lockstep and mixes them by role mask. Each Tick maps the song
 * time to a sample. It recreates four 3D AudioSources on a persistent object if any are missing,
 * and schedules all four 0.08 s ahead on the DSP clock when the sync id changes or time jumps
 * back. It then corrects drift and fades each stem toward its target volume. Stop silences without
 * destroying; after Dispose, Tick does nothing.
 */
using UnityEngine;
namespace JajamaruBand;

public sealed class BandStemMixer:System.IDisposable{
 GameObject root;AudioSource[] sources=new AudioSource[4];int session=-1,rate,samples;bool disposed;
 double scheduledAt,nextCheck;float lastTime;
 /// <summary>
 /// Needs exactly four stems with the same rate and sample count, so one sample index addresses all
 /// of them. The array is copied, so later changes to the caller's array do not reach the mixer.
 /// </summary>
 public BandStemMixer(AudioClip[] clips){if(clips.Length!=4)throw new System.ArgumentException("Four role stems required");rate=clips[0].frequency;samples=clips[0].samples;foreach(var stem in clips)if(stem.frequency!=rate||stem.samples!=samples)throw new System.ArgumentException("Stem sample counts must match");stems=(AudioClip[])clips.Clone();}
 AudioClip[] stems;
 void EnsureSources(){
  // If the root or any one source is missing, all four sources are rebuilt together.
  bool ready=root!=null;foreach(var source in sources)ready&=source!=null;if(ready)return;
  Debug.Log("Jajamaru audio: creating four live sources (root missing="+(root==null)+").");
  // Stop comes first, so the session is forgotten and the next step reschedules the new sources.
  Stop();if(root!=null)Object.Destroy(root);root=new GameObject("Jajamaru synchronized stems");Object.DontDestroyOnLoad(root);
  // Each source starts silent and positioned in 3D, fading linearly from full volume at 5 units to
  // nothing at 30.
  for(int i=0;i<sources.Length;i++){var source=root.AddComponent<AudioSource>();sources[i]=source;source.playOnAwake=false;source.clip=stems[i];source.loop=false;source.volume=0;source.spatialBlend=1;source.dopplerLevel=0;source.minDistance=5;source.maxDistance=30;source.rolloffMode=AudioRolloffMode.Linear;source.priority=64;}
 }
 public void Tick(int sync,float time,int mask,Vector3 position,float volume,float delta){
  if(disposed)return;int sample=BandAudioPlan.Sample(time,rate,samples);
  // Nothing should sound with no role selected or with a time outside the song, so both cases stop
  // playback.
  if(mask==0||sample<0){Stop();return;}EnsureSources();root.transform.position=position;double clock=AudioSettings.dspTime;
  // Starts 0.08 s of samples ahead, to be where the song is when the scheduled start arrives. At
  // 48000 Hz and time 2 s, the sample is 96000 and the start is 96000 + 3840 = 99840. A backward
  // jump of more than 0.25 s also reschedules.
  if(session!=sync||time<lastTime-.25f){Stop();session=sync;scheduledAt=clock+.08;nextCheck=scheduledAt+.05;int start=System.Math.Min(samples-1,sample+(int)(.08*rate));foreach(var source in sources){source.timeSamples=start;source.PlayScheduled(scheduledAt);}Debug.Log("Jajamaru audio: scheduled at song="+time+", roles="+mask+", volume="+volume);}
  lastTime=time;
  // The first check comes 0.05 s after the scheduled start, then one every 0.25 s. If stem 0 is
  // off by more than 0.075 s of samples (3600 at 48 kHz), all four stems are moved together so
  // they stay aligned.
  if(clock>=nextCheck){if(System.Math.Abs(sources[0].timeSamples-sample)>rate*.075)foreach(var source in sources)source.timeSamples=sample;nextCheck=clock+.25;}
  // Bit i of the mask selects stem i. Volume moves at 6 per second, so with a delta of 0.02 it
  // changes by 0.12 a tick and goes from 0 to 1 in 9 ticks.
  for(int i=0;i<sources.Length;i++)sources[i].volume=Mathf.MoveTowards(sources[i].volume,(mask&(1<<i))!=0?Mathf.Clamp01(volume):0,Mathf.Max(0,delta)*6);
 }
 public void Stop(){foreach(var source in sources)if(source!=null){source.Stop();source.volume=0;}session=-1;lastTime=0;}
 public void Dispose(){if(disposed)return;disposed=true;Stop();if(root!=null)Object.Destroy(root);} 
}
