using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;

namespace LandscapeSuite.Core{

 // A named, sized text style the standard asks for.
 public sealed class TemplateStyle{public string Name="",Font="";public double Height;}

 /// <summary>
 /// Everything read out of the standard's template drawing, in one pass before anything is built,
 /// and what could not be read.
 /// </summary>
 public sealed class TemplateRead{
  /// <summary>
  /// Entries for Unread when those parts could not be read from the template.
  /// </summary>
  public const string DimStylesPart="dimension styles",ScalesPart="the scale list";

  public string Source="";
  /// <summary>
  /// Both stay -1 unless the template gave a value, so -1 must be checked before either is used.
  /// </summary>
  public int Insunits=-1,Measurement=-1;       // -1 = not read from the template
  public List<StandardLayer> Layers=new List<StandardLayer>();
  public List<string> LinetypesUsed=new List<string>();
  public List<KeyValuePair<string,string>> PageSetups=new List<KeyValuePair<string,string>>();  // name → CTB
  public List<string> LayerStates=new List<string>();
  public List<TemplateStyle> TextStyles=new List<TemplateStyle>();
  public List<string> DimStyles=new List<string>();
  public List<string> Scales=new List<string>();
  public List<string> Unread=new List<string>();   // what was not there to be read

  // The CTBs the page setups name, the most used first.
  public List<string> Ctbs{get{
   // Blank CTB names are dropped and case is folded, so "Mono.ctb" and "mono.ctb" count as one;
   // the key kept is the first one's spelling.
   return PageSetups.Where(p=>!string.IsNullOrWhiteSpace(p.Value))
    .GroupBy(p=>p.Value.Trim(),System.StringComparer.OrdinalIgnoreCase)
    .OrderByDescending(g=>g.Count())
    .Select(g=>g.Key).ToList();
  }}

  // How many of the standard's layers carry a description.
  public int Described{get{int n=0;foreach(var l in Layers)if(l.Described)n++;return n;}}

  /// <summary>
  /// Layer-state name to the layers it hides, looked up without regard to case.
  /// </summary>
  public Dictionary<string,List<string>> StateHidden=new Dictionary<string,List<string>>(System.StringComparer.OrdinalIgnoreCase);

  public string CurrentLayer="";
  public bool CurrentLayerLocked;
  public int LeftOut;
  public List<string> LinetypesNotFound;
 }
}
