using System;
using System.Collections.Generic;
namespace LandscapeSuite.Core{
/// <summary>
/// Which layout the AutoCAD window is to end up on: the same one, Model space, or a layout this drawing has.
///
/// Model is always allowed. A name the drawing does not have is refused before anything is switched.
/// </summary>
public static class LayoutSwitch{
 public enum Answer{AlreadyThere,Switch,NotInDrawing,NoName}

 public static Answer Decide(string current,string want,IEnumerable<string> layouts){
  // Both null and "" give NoName, before the current layout is looked at.
  if(string.IsNullOrEmpty(want))return Answer.NoName;
  if(string.Equals(current??"",want,StringComparison.OrdinalIgnoreCase))return Answer.AlreadyThere;
  // With no list given, any name is allowed through to Switch.
  if(layouts!=null){
   bool found=false;
   foreach(string l in layouts)if(string.Equals(l??"",want,StringComparison.OrdinalIgnoreCase)){found=true;break;}
   // Model passes even when the list, which leaves Model out, does not have it.
   if(!found && !string.Equals(want,"Model",StringComparison.OrdinalIgnoreCase))return Answer.NotInDrawing;
  }
  return Answer.Switch;
 }
}
}
