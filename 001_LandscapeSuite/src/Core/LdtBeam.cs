using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Generic;
namespace LandscapeSuite.Core{
/// <summary>
/// Beam angle from an EULUMDAT photometry file: the width between the angles at which intensity
/// falls to half its peak.
///
/// Find the peak, scan each side to the first angle at or below half the peak, and interpolate linearly
/// between the two samples that straddle it.
///
/// When only one side falls to half the peak, the beam is taken as twice that side's width.
/// When neither side does, there is no beam to name and the result is 0.0.
/// </summary>
public static class LdtBeam{
 /// <summary>0.0 when the file cannot be read or does not contain a beam.</summary>
 public static double FromFile(string path){
  try{
   return string.IsNullOrEmpty(path) || !File.Exists(path) ? 0.0 : FromLines(File.ReadAllLines(path));
  }catch(Exception ex){Fault.Note("LdtBeam — the .ldt was not read",ex);return 0.0;}
 }

 // EULUMDAT files may use a comma or a point as the decimal mark. Anything the parser cannot make a number of is NaN.
 static double Num(string s){
  double d;
  return double.TryParse((s??"").Trim().Replace(',','.'),NumberStyles.Float,CultureInfo.InvariantCulture,out d)?d:double.NaN;
 }

 // The header lines, the lamp sets and ten further values, then the angle lists and the intensities.
 // Pulled apart so a file can be tried without one on disk.
 public static double FromLines(IList<string> l){
  // Fewer than 42 lines cannot hold the header and one curve, so the result is 0.0.
  if(l==null || l.Count<42)return 0.0;
  // Line 4 gives the number of C-planes, line 6 the gammas per plane, line 26 the lamp sets, by
  // zero-based index.
  int planes=(int)Num(l[3]), gammas=(int)Num(l[5]), lampSets=(int)Num(l[25]);
  // A curve needs at least two gamma samples; more than 50 lamp sets is taken as an unreadable
  // file.
  if(planes<=0 || gammas<=1 || lampSets<0 || lampSets>50)return 0.0;

  // Each lamp set takes six lines. Example: lampSets 1 puts i at 26+6+10 = 42.
  int i=26+6*lampSets+10;                                  // past the lamp sets and the ten further values
  i+=planes;                                           // …then the first angle list
  // Only the gamma list and the first C-plane's curve are read, so only those must fit.
  if(i+gammas+gammas>l.Count)return 0.0;                // the second angle list, then the first curve of intensities
  double[] gamma=new double[gammas],I=new double[gammas];
  for(int k=0;k<gammas;k++) gamma[k]=Num(l[i+k]);
  i+=gammas;
  for(int k=0;k<gammas;k++) I[k]=Num(l[i+k]);
  if(gamma.Any(double.IsNaN) || I.Any(double.IsNaN))return 0.0;
  return FromCurve(gamma,I);
 }

 /// <summary>The width between the two half-power points of one curve, or 0.0 when the curve
 /// carries no intensity (or the angle and intensity lists do not pair up).</summary>
 public static double FromCurve(double[] gamma,double[] I){
  if(gamma==null || I==null || gamma.Length!=I.Length || gamma.Length<2)return 0.0;
  int p=0;
  // On a tie the first peak is kept.
  for(int k=1;k<I.Length;k++) if(I[k]>I[p])p=k;
  double half=I[p]/2.0;
  // An all-zero or negative curve has no half-power point.
  if(half<=0.0)return 0.0;
  double l=Cross(gamma,I,p,1,half), r=Cross(gamma,I,p,-1,half);
  // Neither side falls to half the peak: no beam to name.
  if(double.IsNaN(l) && double.IsNaN(r))return 0.0;
  // One-sided, as for a curve that starts at its peak at gamma 0: a fall to half at 30° gives a
  // 60° beam.
  if(double.IsNaN(r))return 2.0*System.Math.Abs(l-gamma[p]);
  if(double.IsNaN(l))return 2.0*System.Math.Abs(gamma[p]-r);
  return System.Math.Abs(l-r);
 }

 // First angle on one side of the peak at or below the half power, linearly interpolated between the
 // straddling samples. NaN when the curve never falls that far on that side.
 static double Cross(double[] g,double[] I,int p,int dir,double half){
  // The scan stops at the first sample at or below half; samples beyond it are not looked at.
  for(int k=p+dir;k>=0 && k<I.Length;k+=dir)if(I[k]<=half){
   int m=k-dir;
   // The 1e-9 floor keeps a flat step from dividing by zero. Example: I 100 then 40, half 50,
   // gives t = 50/60, so the angle is about 0.83 of the way between them.
   double t=(I[m]-half)/System.Math.Max(1e-9,I[m]-I[k]);
   return g[m]+(g[k]-g[m])*t;
  }
  return double.NaN;
 }
}
}
