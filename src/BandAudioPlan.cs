/*
 * Two pure helpers for band audio: which role stems should sound, and which stem sample a song
 * time maps to.
 */
namespace JajamaruBand;

public static class BandAudioPlan{
 /// <summary>
 /// Bit i is set for role i; values outside 0 to 3 are dropped. Roles {1, 3, 7} give 2 | 8 = 10,
 /// and 15 in preview. An empty set stays 0 even in preview.
 /// </summary>
 public static int RoleMask(System.Collections.Generic.IEnumerable<int> roles,bool preview){int mask=0;foreach(var role in roles)if(role>=0&&role<4)mask|=1<<role;return preview&&mask!=0?15:mask;}
 /// <summary>
 /// Returns -1 for NaN, infinite, negative or past-the-end times. At 48000 Hz with 480000 samples,
 /// 2.5 s gives 120000 and 10 s gives -1; the Min call keeps rounding inside the clip.
 /// </summary>
 public static int Sample(double seconds,int rate,int samples){if(double.IsNaN(seconds)||double.IsInfinity(seconds)||seconds<0||seconds>=(double)samples/rate)return-1;return System.Math.Min(samples-1,(int)(seconds*rate));}
}
