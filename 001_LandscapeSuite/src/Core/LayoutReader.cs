using System;
using System.Collections.Generic;
using AcadException=Autodesk.AutoCAD.Runtime.Exception;
using Autodesk.AutoCAD.DatabaseServices;
namespace LandscapeSuite.Core{
/// <summary>A drawing's layout names, for the query line and the panel. Pure: a database read, nothing else.</summary>
public static class LayoutReader{
 /// <summary>
 /// The drawing's layout names in tab order, Model left out. Read-only.
 /// When the drawing cannot be read the list is empty and error says why.
 /// </summary>
 public static List<string> Layouts(string dwgPath,out string error){
  error=null;
  var names=new List<string>();
  if(string.IsNullOrWhiteSpace(dwgPath) || !System.IO.File.Exists(dwgPath)){error="file not found";return names;}
  try{
   // The second argument (true) means no document is attached, and the database is disposed when
   // the block ends.
   using(var db=new Database(false,true)){
    SafeRead.Read(db,dwgPath,FileOpenMode.OpenForReadAndAllShare,true,null);
    // The whole file is read into memory so the file is not held open while the layouts are
    // walked.
    db.CloseInput(true);
    using(var tr=db.TransactionManager.StartTransaction()){
     var dict=(DBDictionary)tr.GetObject(db.LayoutDictionaryId,OpenMode.ForRead);
     var keyed=new List<KeyValuePair<int,string>>();
     foreach(DBDictionaryEntry e in dict){
      var lo=tr.GetObject(e.Value,OpenMode.ForRead) as Layout;
      if(lo==null)continue;
      // Model is a layout in the dictionary too, but it is not a tab the panel offers.
      if(string.Equals(lo.LayoutName,"Model",StringComparison.OrdinalIgnoreCase))continue;
      keyed.Add(new KeyValuePair<int,string>(lo.TabOrder,lo.LayoutName));
     }
     // Dictionary order is by name, so the entries are sorted on TabOrder to match the tabs.
     keyed.Sort((a,b)=>a.Key.CompareTo(b.Key));
     foreach(var kv in keyed)names.Add(kv.Value);
     tr.Commit();
    }
   }
  }catch(AcadException ex){error=ex.Message;}
  catch(System.Exception ex){error=ex.Message;}
  return names;
 }
}
}
