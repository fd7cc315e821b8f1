using System;
using System.Collections.Generic;
namespace LandscapeSuite.Core{
/// <summary>
/// Which layers were made by LandscapeSuite.
/// Two tests: named by the standard, or starting with one of its family prefixes ("L-", "LS-").
/// A name with '|' and a background layer are never ours.
/// </summary>
public sealed class OurLayers{
 public const string BackgroundFamily="LS-B-";

 /// <summary>
 /// Case-insensitive, so a standard naming "l-plant" still matches "L-PLANT" in the drawing.
 /// </summary>
 readonly System.Collections.Generic.HashSet<string> _named=new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

 public OurLayers(System.Collections.Generic.IEnumerable<string> named){
  if(named==null)return;
  foreach(string n in named){
   string t=(n??"").Trim();
   // Layers "0" and "Defpoints" are never taken as named by the standard, even when the list
   // carries them.
   if(t.Length==0 || t=="0" || t.Equals("Defpoints",System.StringComparison.OrdinalIgnoreCase))continue;
   _named.Add(t);
  }
 }

 public int Named{get{return _named.Count;}}

 public bool Has(string layer){
  // A null, empty or all-blank name is never ours.
  string l=(layer??"").Trim();
  if(l.Length==0)return false;
  if(l.IndexOf('|')>=0)return false;                // a name with '|' belongs to an xref
  // Tested before the named set and the families, so "LS-B-..." stays out even when the standard
  // lists it or "LS-" would match it.
  if(IsBackground(l))return false;                  // background layers are never counted as ours
  if(_named.Contains(l))return true;
  foreach(string fam in OurFamilies)if(l.StartsWith(fam,System.StringComparison.OrdinalIgnoreCase))return true;
  return false;
 }

 // Layers of the background family are never counted as ours.
 public static bool IsBackground(string layer){return (layer??"").Trim().StartsWith(BackgroundFamily,System.StringComparison.OrdinalIgnoreCase);}

 /// <summary>
 /// "LS-B-" also starts with "LS-", which is why Has must test IsBackground first.
 /// </summary>
 public static readonly string[] OurFamilies=new string[]{"L-","LS-"};
}
}
