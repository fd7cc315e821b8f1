using System;
using System.Collections.Generic;
using System.Linq;
using LandscapeSuite.Data;
using LandscapeSuite.Core.Types;

namespace LandscapeSuite.Core{
/// <summary>
/// What the pickers show: the libraries, their heads, and the grouping inside them.
/// </summary>
public static class Libraries{
 public sealed class SiteShelf{public string Name,Code,Word;}

 public const string Soft="soft",Hard="hard",Site="site",Light="light",Furn="furn";
 // The title of the site library.
 public const string SiteRootName="Site Elements";
 // The stencil code of the planter shelf.
 public const string PlanterCode="PN";

 // The Hardscape heads.
 public const string Surfaces="Surfaces";
 public const string Edges="Edges";
 public const string LooseAndPoured="Loose and Poured";
 public const string StepsAndRamps="Steps and Ramps";
 // The Site heads.
 public const string Walls="Walls";
 public const string FencesAndGates="Fences and Gates";
 public const string Channels="Channels";
 public const string Planters="Planters";

 public const string NotSetYet="Not Set Yet";         // the head for what has no section
 public const string All="All";                       // the chip that counts everything

 /// <summary>
 /// Mulch depth, in millimetres, when a bed's card does not give one.
 /// </summary>
 public const double BedDepthDefaultMm=75.0;

 /// <summary>The tab title of a library, or "" for one that is not known.</summary>
 public static string Title(string library){
  switch(library??""){
   case Soft:  return "Softscape";
   case Hard:  return "Hardscape";
   case Site:  return SiteRootName;
   case Light: return "Lighting";
   case Furn:  return "Furniture";
  }
  return "";
 }

 /// <summary>The library a root category's name belongs to, or "".</summary>
 public static string OfRoot(string rootName){
  string n=(rootName??"").ToLowerInvariant();
  if(n.Length==0)return "";
  // The order matters: "furn" is tested before the rest, and "element" stands for Site, so "Street
  // Furniture" falls to Furniture, not Hardscape.
  if(n.Contains(Furn))return Furn;
  if(n.Contains(Soft))return Soft;
  if(n.Contains(Light))return Light;
  if(n.Contains("element"))return Site;
  // "street" names count as Hardscape only when no earlier test has matched.
  if(n.Contains(Hard)||n.Contains("street"))return Hard;
  return "";
 }
 public static bool IsSiteRoot(string rootName){return OfRoot(rootName)==Site;}

 /// <summary>The library a category sits in, found by walking up to its root.</summary>
 public static string OfCategory(string categoryId,IList<Category> cats){
  if(cats==null || string.IsNullOrEmpty(categoryId))return "";
  var byId=new Dictionary<string,Category>(StringComparer.Ordinal);
  foreach(Category c in cats)if(c!=null && !string.IsNullOrEmpty(c.Id) && !byId.ContainsKey(c.Id))byId[c.Id]=c;
  Category cur;
  if(!byId.TryGetValue(categoryId,out cur))return "";
  int depth=0;
  // The depth cap of 64 stops a loop of parent ids from running forever; the walk then ends where
  // it got to.
  while(cur!=null && !string.IsNullOrEmpty(cur.ParentId) && depth++<64){
   Category parent;
   // A parent id that is not in the list ends the walk, and the category reached so far is treated
   // as the root.
   if(!byId.TryGetValue(cur.ParentId,out parent))break;
   cur=parent;
  }
  return cur!=null?OfRoot(cur.Name):"";
 }

 /// <summary>Where a root's library stands among the tabs; 99 for one that is not known.</summary>
 public static int TabRank(string rootName){
  int i=Array.IndexOf(TabOrder,OfRoot(rootName));
  // 99 puts roots of no known library after every tab.
  return i>=0?i:99;
 }
 /// <summary>The roots in tab order, then by their sort, then by name.</summary>
 public static List<Category> InTabOrder(IEnumerable<Category> roots){
  return (roots??Enumerable.Empty<Category>()).Where(r=>r!=null)
   .OrderBy(r=>TabRank(r.Name)).ThenBy(r=>r.Sort).ThenBy(r=>r.Name??"",StringComparer.OrdinalIgnoreCase).ToList();
 }
 public static readonly string[] TabOrder=new[]{Soft,Hard,Site,Light,Furn};

 /// <summary>The chips a library's picker opens with, or none for a library that has no heads.</summary>
 public static string[] Heads(string library){
  if(library==Hard) return new[]{Surfaces,Edges,LooseAndPoured,StepsAndRamps};
  if(library==Site) return new[]{Walls,FencesAndGates,Channels,Planters};
  return new string[0];
 }
 // The site shelves: each one's head, the two-letter Code the stencil uses, and the Word that names it.
 public static readonly SiteShelf[] SiteShelves=new[]{
  new SiteShelf{Name=Walls,Code="WA",Word="Wall"},
  new SiteShelf{Name=FencesAndGates,Code="FE",Word="Fence"},
  new SiteShelf{Name=Channels,Code="CH",Word="Channel"},
  new SiteShelf{Name=Planters,Code=PlanterCode,Word=""}
 };
 /// <summary>True for a library whose picker opens with heads.</summary>
 public static bool HasHeads(string library){return Heads(library).Length!=0;}

 /// <summary>The chip a Hardscape item files under; an unknown Kind is Not Set Yet.</summary>
 public static string HardHead(string kind){
  // HardKind.Norm gives the names compared here; both Loose and Poured file under one chip.
  switch(HardKind.Norm(kind)){
   case "Runs":             return Edges;
   case "Flights":          return StepsAndRamps;
   case "Loose": case "Poured": return LooseAndPoured;
   case Surfaces:           return Surfaces;
  }
  return NotSetYet;
 }

 public static string SiteHead(string word,Category shelf){
  // A word that names a shelf outranks the shelf the item sits on.
  SiteShelf s=MovesTo(word); if(s!=null)return s.Name;
  return SiteHeadOfShelf(shelf);
 }
 /// <summary>The site head a shelf files under, by its code and else by the words in its name.</summary>
 public static string SiteHeadOfShelf(Category shelf){
  if(shelf==null)return NotSetYet;
  string code=(shelf.Code??"").Trim().ToUpperInvariant();
  foreach(SiteShelf s in SiteShelves)if(s.Code==code)return s.Name;
  // "PL" is taken as Planters as well as PlanterCode.
  if(code=="PL")return Planters;
  string n=(shelf.Name??"").ToLowerInvariant();
  if(n.Contains("wall"))return Walls;
  // "fenc" matches both fence and fencing.
  if(n.Contains("fenc")||n.Contains("gate")||n.Contains("rail"))return FencesAndGates;
  if(n.Contains("chann")||n.Contains("drain"))return Channels;
  if(n.Contains("plant"))return Planters;
  return NotSetYet;
 }

 /// <summary>The site shelf a word names (a gate counts as a fence), or null for a word that names none.</summary>
 public static SiteShelf MovesTo(string word){
  string key=WhatIsIt.Canon(word);
  if(key.Length==0){
   // A "Gate" that Canon returns nothing for still counts as a fence.
   if(string.Equals((word??"").Trim(),"Gate",StringComparison.OrdinalIgnoreCase))key="Fence";
   else return null;
  }
  // The planter shelf has an empty Word, so no word ever moves an item there.
  foreach(SiteShelf s in SiteShelves)if(s.Word.Length>0 && s.Word==key)return s;
  return null;
 }
 /// <summary>The site shelf a shelf's Kind names, or, for a shelf of runs, the one its run sort names.</summary>
 public static SiteShelf ShelfMovesTo(Category shelf,string shelfKind){
  if(shelf==null)return null;
  string code=(shelf.Kind??"").Trim();
  SiteShelf s=MovesTo(code);
  if(s!=null)return s;
  // Only when the Kind names no shelf and the shelf holds runs is its run sort tried.
  return HardKind.KindOfShelfValue(shelfKind??code)=="Runs" ? MovesTo(HardKind.RunSortOfShelf(shelf)) : null;
 }
 /// <summary>The site shelf the first of the variants' words names; null when there are no words
 /// or any one of them names no shelf.</summary>
 public static SiteShelf ItemMovesTo(IEnumerable<string> variantWords){
  SiteShelf shelf=null;
  int n=0;
  foreach(string w in variantWords??Enumerable.Empty<string>()){
   n++;
   SiteShelf s=MovesTo(w);
   // One variant naming no shelf keeps the whole item where it is.
   if(s==null)return null;
   if(shelf==null)shelf=s;
  }
  // With no words, null is returned rather than a shelf.
  return n==0?null:shelf;
 }

 /// <summary>A bed's depth from its card, in millimetres.
 /// Keys are tried in order: bed_depth, mulch_depth, depth (or any key ending in _depth), then thickness.</summary>
 public static bool BedDepthFromCard(IDictionary<string,string> props,out double mm){
  mm=0;
  if(props==null)return false;
  // Keys come first in the outer loop, so bed_depth wins over mulch_depth wherever they sit in the
  // card.
  foreach(string loose in new[]{"bed_depth","mulch_depth","depth","thickness"}){
   foreach(KeyValuePair<string,string> kv in props){
    string key=(kv.Key??"").Trim().ToLowerInvariant().Replace(' ','_');
    // A key such as "soil_depth" matches only on the "depth" pass, after bed_depth and
    // mulch_depth.
    if(key!=loose && !(loose=="depth" && key.EndsWith("_depth")))continue;
    double v;
    // Values must be above 0 and at most 1000 mm; an out-of-range value is passed over and the
    // search goes on.
    if(!string.IsNullOrWhiteSpace(kv.Value) && MadeUnits.Parse(kv.Value.Trim(),out v) && v>0 && v<=1000){mm=v;return true;}
   }
  }
  return false;
 }

 /// <summary>Mulch volume for a bed system: m² of beds × the depth in metres. 0 when there is no bed to count.</summary>
 public static double BedRuleVolume(double bedsM2,double depthMm){
  // Example: 28.5 m² at 75 mm gives 28.5 × 0.075 = 2.1375 m³.
  return bedsM2<=0 || depthMm<=0 ? 0.0 : bedsM2*depthMm/1000.0;
 }

 /// <summary>The depth options offered:
 ///<c>BedDepthDefaultMm</c> is one of them.</summary>
 public static readonly double[] BedDepthsMm=new[]{50.0,75.0,100.0,150.0};

 // ---- picker chips ------------------------------------------------------------

 public sealed class Chip{
  public string Head;
  public int Count;
  public bool Amber;                   // set on the Not Set Yet chip
  public string Words{get{return Head+" "+Count;}}
 }

 /// <summary>All first, then one chip per head in use at its count, in the library's head order (or the shelf order,
 /// or by name). Heads in use outside that order follow by name, and Not Set Yet comes last.</summary>
 public static List<Chip> Chips(string library,IEnumerable<IList<string>> sectionsOfItems,IEnumerable<string> shelfOrder=null){
  Dictionary<string,int> n=new Dictionary<string,int>(StringComparer.Ordinal);
  int all=0;
  foreach(IList<string> given in sectionsOfItems??Enumerable.Empty<IList<string>>()){
   all++;
   // An item with no section counts once under Not Set Yet, and under All.
   if(given==null || given.Count==0){Bump(n,NotSetYet);continue;}
   // An item in two sections counts under both heads, so the head counts can add up to more than
   // All.
   foreach(string s in given)Bump(n,string.IsNullOrEmpty(s)?NotSetYet:s);
  }

  List<Chip> chips=new List<Chip>{new Chip{Head=All,Count=all}};
  // Hardscape and Site use their fixed heads; other libraries use shelfOrder, or else the heads by
  // name.
  List<string> order=HasHeads(library) ? Heads(library).ToList()
                                       : (shelfOrder??n.Keys.OrderBy(k=>k,StringComparer.OrdinalIgnoreCase)).ToList();
  foreach(string head in order){
   if(head==NotSetYet)continue;        // the amber chip, below
   int c;
   // Heads with no items get no chip.
   if(n.TryGetValue(head,out c) && c>0)chips.Add(new Chip{Head=head,Count=c});
  }
  // Heads in use that are not in the order follow, by name.
  foreach(KeyValuePair<string,int> kv in n.OrderBy(k=>k.Key,StringComparer.OrdinalIgnoreCase)){
   if(kv.Key==NotSetYet || order.Contains(kv.Key))continue;
   chips.Add(new Chip{Head=kv.Key,Count=kv.Value});
  }
  int unset;
  // Not Set Yet always comes last and is the only amber chip.
  if(n.TryGetValue(NotSetYet,out unset) && unset>0)chips.Add(new Chip{Head=NotSetYet,Count=unset,Amber=true});
  return chips;
 }
 static void Bump(Dictionary<string,int> d,string k){int c;d.TryGetValue(k,out c);d[k]=c+1;}

 /// <summary>Under one chip do these sections' items belong. All keeps everything; Not Set Yet keeps only what has no section.</summary>
 public static bool Keeps(string chip,IList<string> sectionsOfItem){
  if(string.IsNullOrEmpty(chip) || chip==All)return true;
  // An item with no sections shows only under Not Set Yet, which matches how Chips counts it.
  if(sectionsOfItem==null || sectionsOfItem.Count==0)return chip==NotSetYet;
  foreach(string s in sectionsOfItem) if((string.IsNullOrEmpty(s)?NotSetYet:s)==chip)return true;
  return false;
 }

 /// <summary>"5 items · counts are variants" under All · "5 of 7 items" under a head.</summary>
 public static string CountLine(string chip,int shown,int all){
  // Under All, shown is not used; the count is of every item.
  if(string.IsNullOrEmpty(chip) || chip==All)return all+(all==1?" item":" items")+" · counts are variants";
  return shown+" of "+all+(all==1?" item":" items");
 }

 /// <summary>"and 3 more: wall mount · pole base · bracket" — the count, then each distinct other use
 /// in the order given.</summary>
 public static string MoreLine(IList<string> otherUses){
  if(otherUses==null || otherUses.Count==0)return "";
  // The count is of every use given, repeats included, while the list shows each only once.
  return "and "+otherUses.Count+" more: "+string.Join(" · ",otherUses.Distinct().ToArray());
 }

 /// <summary>"Every bed takes MULCH at 75 mm" — the rule in one breath, code named before its number.</summary>
 public static string BedRuleWords(string code,double depthMm){
  return "Every bed takes "+(string.IsNullOrEmpty(code)?"its mulch":code)+" at "+MadeUnits.Said(depthMm);
 }
 /// <summary>"28.5 m² of beds · 1.35 m³": the count beside the rule.</summary>
 public static string BedRuleCount(double bedsM2,double depthMm){
  return bedsM2.ToString("0.0",System.Globalization.CultureInfo.InvariantCulture)+" m² of beds · "
   +BedRuleVolume(bedsM2,depthMm).ToString("0.00",System.Globalization.CultureInfo.InvariantCulture)+" m³";
 }
 static string FormatMm(double mm){return mm.ToString("0.#",System.Globalization.CultureInfo.InvariantCulture);}

}
}
