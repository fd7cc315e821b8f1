using System;
namespace LandscapeSuite.Core{
/// <summary>
/// What to say when some layers would not take a move.
/// Every failure is folded into this one tally: the first layer noted is kept, and distinct reasons are joined.
/// </summary>
public class LayerMoveFailures{
 /// <summary>
 /// Count rises on every Note, while Layer and Why keep only the first layer and the joined
 /// reasons, so the sentence names one layer for many.
 /// </summary>
 public int Count;             // all layers that did not take a move on this layout
 public string Layer,Why;

 // Keeps the first layer noted; a new reason is added only when it is not already said.
 public void Note(string layer,string why){
  Count++;
  if(string.IsNullOrEmpty(Layer))Layer=layer;
  if(string.IsNullOrEmpty(Why))Why=why;
  else if(!string.IsNullOrEmpty(why)&&Why.IndexOf(why,StringComparison.Ordinal)<0)Why=Why+" and "+why;
 }
 public bool Any{get{return Count>0;}}

 // The sentence for the sheets line; empty when nothing failed.
 public string Sentence(string singular,string plural){
  // Zero or a negative Count gives an empty string, so the sheets line can be joined without a
  // check.
  if(Count<=0)return "";
  return Count.ToString()+" "+(Count==1?singular:plural)+" could not be moved to "+(Layer??"the mapped layer")+" — "+(Why??"AutoCAD refused it")+".";
 }
}
}
