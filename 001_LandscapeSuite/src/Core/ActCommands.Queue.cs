/*
 * Routes the plugin's acts through AutoCAD's command line. Run stores an action under a command
 * name in _queued, guarded by Gate, and sends that name to the active document. The matching
 * CommandMethod then calls Execute, which takes the action back and runs it with Inside and
 * Current set. Under a modal window the action runs inline instead. When the running command may
 * not be cancelled, the action is parked in _waiting, and a 250 ms DispatcherTimer either sends it
 * once the document is free or drops it after WaitSeconds. The coordinate-tag commands run a
 * queued action when one is stored and their own work when typed; the ask commands answer or take
 * back project and drawing asks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using LandscapeSuite.Data;
using LandscapeSuite.Drawing;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace LandscapeSuite.Core
{
    public static partial class ActCommands
    {
        /// <summary>
        /// Transparent lets the answer be given while another command runs, and NoUndoMarker keeps
        /// it out of the undo history.
        /// </summary>
        [CommandMethod("LSASKANSWER", CommandFlags.Transparent | CommandFlags.NoUndoMarker)]
        public static void CmdAskAnswer()
        {
            // The one-shot values in AnswerTo, AnswerWord, AnswerMinutes and AnswerWhat are read
            // and cleared before any check, so a refused or failed run does not leave them behind
            // for the next typed LSASKANSWER.
            string seat=AnswerTo; string word=AnswerWord; int minutes=AnswerMinutes; string what=AnswerWhat;
            AnswerTo=null; AnswerWord=null; AnswerMinutes=0; AnswerWhat=null;
            if(!Seats("Answering an ask") || !Job("Answering an ask")) return;
            try
            {
                string project=Db.CurrentProjectId();
                bool written;
                // With no seat given, the first ask found is answered. Project asks from other
                // seats come first, but only while this seat holds the project claim. Failing
                // those, asks for drawings this seat holds are used.
                if(string.IsNullOrEmpty(seat))
                {
                    string file=Db.ProjectFileOf(project);
                    List<SeatAsk.Ask> asks=ProjectClaim.Read(project).Mine ? JobAsk.Read(file).FindAll(a=>!Seat.IsMe(a.SeatId)) : new List<SeatAsk.Ask>();
                    if(asks.Count==0) asks=DrawingAsk.AsksForHeld(file);
                    if(asks.Count==0) { Line("nobody has asked for the project or a drawing you have open."); return; }
                    seat=asks[0].SeatId;
                    what=asks[0].What;
                }
                // With no word given, the user is asked. Enter or In10Minutes gives "later",
                // NotNow gives "notnow", and both set 10 minutes. Cancel or any other status ends
                // without answering.
                if(string.IsNullOrEmpty(word))
                {
                    Document doc=AcApp.DocumentManager.MdiActiveDocument;
                    if(doc==null) return;
                    var opts=new PromptKeywordOptions("\nAnswer the ask [In10Minutes/NotNow] <In10Minutes>: ");
                    opts.AppendKeywordsToMessage=false;
                    opts.AllowNone=true;
                    opts.Keywords.Add("In10Minutes");
                    opts.Keywords.Add("NotNow");
                    opts.Keywords.Default="In10Minutes";
                    PromptResult res=doc.Editor.GetKeywords(opts);
                    if(res.Status!=PromptStatus.OK && res.Status!=PromptStatus.None) return;
                    word=res.Status==PromptStatus.OK && res.StringResult=="NotNow" ? "notnow" : "later";
                    minutes=10;
                }
                // The ask's What picks the drawing ask store or the project ask store, and the
                // line each returns is printed.
                if(DrawingAsk.IsDrawing(what)) Line(DrawingAsk.Answer(project,what,seat,word,minutes,out written));
                else Line(JobAsk.Answer(project,seat,word,minutes,out written));
            }
            catch(System.Exception ex)
            {
                // The fault is logged under the command name and its message is shown, so a failed
                // write is visible on the command line.
                Fault.Note("ActCommands.LSASKANSWER",ex);
                Line("the answer was not written: "+ex.Message);
            }
        }

        /// <summary>
        /// Session runs the command in the application context rather than one document's. BackPath
        /// is a one-shot value, cleared before any check.
        /// </summary>
        [CommandMethod("LSASKBACK", CommandFlags.Session)]
        public static void CmdAskBack()
        {
            string path=BackPath;
            BackPath=null;
            if(!Seats("Take Back My Ask") || !Job("Take Back My Ask")) return;
            try
            {
                string project=Db.CurrentProjectId();
                // Without a given path, a drawing ask is taken back only when JobAsk reports no
                // project ask and the front drawing has one. Otherwise the project ask is
                // withdrawn through JobAskDoor.
                if(string.IsNullOrEmpty(path) && !JobAsk.Asked(Db.ProjectFileOf(project)))
                {
                    string front=FrontPath();
                    if(!string.IsNullOrEmpty(front) && DrawingAsk.Asked(Db.ProjectFileOf(project),front)) path=front;
                }
                Line(string.IsNullOrEmpty(path) ? JobAskDoor.TakeBackNow() : DrawingAsk.TakeBack(project,path));
            }
            catch(System.Exception ex)
            {
                Fault.Note("ActCommands.LSASKBACK",ex);
            }
        }

        /// <summary>
        /// There are two ways in. When Run has stored an action under this name, Execute runs it.
        /// When the command is typed, the drawing lock is checked and the change runs directly,
        /// with Inside and Current set so that nested Run calls run inline instead of sending
        /// another command.
        /// </summary>
        [CommandMethod("LSCOORDSYSTEM", CommandFlags.Modal)]
        public static void CmdCoordSystem()
        {
            bool queued;
            // _queued is read under Gate, the same lock every reader and writer of _queued and
            // _waiting uses.
            lock(Gate) queued=_queued.ContainsKey(CoordSysAll);
            if(queued) { Execute(CoordSysAll); return; }
            if(DrawingLock.Refuse(CoordSysAll)) return;
            Inside=true;
            Current=CoordSysAll;
            try { CoordTags.ChangeSystem(AcApp.DocumentManager.MdiActiveDocument); }
            catch(System.Exception ex) { Stopped(CoordSysAll,ex); }
            finally { Inside=false; Current=null; }
        }

        /// <summary>
        /// Same queued-or-typed pattern as LSCOORDSYSTEM, here calling KeepSystem.
        /// </summary>
        [CommandMethod("LSCOORDSYSKEEP", CommandFlags.Modal)]
        public static void CmdCoordSysKeep()
        {
            bool queued;
            lock(Gate) queued=_queued.ContainsKey(CoordSysKeep);
            if(queued) { Execute(CoordSysKeep); return; }
            if(DrawingLock.Refuse(CoordSysKeep)) return;
            Inside=true;
            Current=CoordSysKeep;
            try { CoordTags.KeepSystem(AcApp.DocumentManager.MdiActiveDocument); }
            catch(System.Exception ex) { Stopped(CoordSysKeep,ex); }
            finally { Inside=false; Current=null; }
        }

        /// <summary>
        /// The handler is async void so the deferred tagging can be awaited. When TakeLater yields
        /// work stored for this name, that work is awaited through RunLater and nothing is picked.
        /// Otherwise points and a system are gathered and the tagging is handed to Later.
        /// UsePickSet lets CoordPick read the pick-first set.
        /// </summary>
        [CommandMethod("LSCOORDTAG", CommandFlags.UsePickSet)]
        public static async void CmdCoordTag()
        {
            TagOrigin.Door(CoordTag);
            Func<Task> later;
            if(TakeLater(CoordTag,out later)) { await RunLater(CoordTag,later); return; }
            try
            {
                PluginEntry.EnsurePalette();
                if(!PluginEntry.RequireJob("Coordinate Tags",false)) return;
                Document doc=AcApp.DocumentManager.MdiActiveDocument;
                if(doc==null) return;
                if(DrawingLock.Refuse("coordinate tags")) return;
                var req=new CoordTags.Request();
                if(!CoordPick(doc,req)) return;
                // A system is asked for only when the drawing keeps none. An Enter-for-everything
                // request passes null, so the choice covers all points.
                if(CoordTags.Kept(doc)==null)
                {
                    SetOut.CoordSystem sys=CoordTags.Ask(doc,req.Every ? null : req.Picked);
                    if(sys==null)
                    {
                        doc.Editor.WriteMessage("\n"+Brand.LinePrefix+" LSCOORDTAG: nothing chosen — nothing tagged.\n");
                        return;
                    }
                    req.NewSystem=sys;
                }
                Later(CoordTag,()=>CoordTags.RunHere(doc,req));
            }
            catch(System.Exception ex)
            {
                Stopped(CoordTag,ex);
            }
        }

        /// <summary>
        /// Fills req.Picked and returns whether tagging should go on. A pick-first set wins, then a
        /// ribbon pick. Failing both, the user clicks spots that snap to the nearest point, block
        /// or xref point, or presses Enter.
        /// </summary>
        static bool CoordPick(Document doc,CoordTags.Request req)
        {
            Editor ed=doc.Editor;
            Database db=doc.Database;
            ObjectId[] ids=null;
            try
            {
                // SelectImplied can throw, so a failure is only logged and falls through to the
                // ribbon pick rather than ending the command.
                PromptSelectionResult implied=ed.SelectImplied();
                if(implied.Status==PromptStatus.OK && implied.Value!=null && implied.Value.Count>0) ids=implied.Value.GetObjectIds();
            }
            catch(System.Exception ex)
            {
                Fault.Note("ActCommands.LSCOORDTAG — the pick-first set",ex);
            }
            if(ids==null) ids=TakeRibbonPick(doc);
            if(ids!=null)
            {
                Take(doc,ids,req);
                // The pick-first set is cleared once its objects are taken; any failure here is
                // ignored.
                try { ed.SetImpliedSelection(new ObjectId[0]); } catch { }
                ed.WriteMessage("\n"+Brand.LinePrefix+" LSCOORDTAG: "+req.Picked.Count.ToString()+" point"+(req.Picked.Count==1?"":"s")+" or block"+(req.Picked.Count==1?"":"s")+" already selected.\n");
                // Objects AnchorOf rejects drop out. For example, 3 preselected objects of which
                // one gives no anchor leave 2 picked; none left means false.
                return req.Picked.Count>0;
            }
            List<SetOut.CoordAnchor> anchors;
            // Anchors are read once, before the loop, so every click is matched against the same
            // list of points, blocks and xref points.
            using(UndoGroup.ReadLock(doc))
            using(Transaction tr=db.TransactionManager.StartTransaction())
            {
                anchors=CoordTags.EveryAnchor(db,tr);
                anchors.AddRange(CoordTags.XrefPoints(db,tr));
                tr.Commit();
            }
            // The snap radius is 0.5 times the drawing's factor; a factor of 1000 gives 500 units.
            // If FactorOf throws, 0.5 is kept.
            double snap=0.5;
            try { snap=0.5*Ink.FactorOf(db); } catch { snap=0.5; }
            int spots=0;
            while(true)
            {
                // first stays true until something is picked. It switches the prompt and makes
                // Enter mean every point in the drawing.
                bool first=req.Picked.Count==0;
                var opts=new PromptPointOptions(first
                    ? "\n"+Brand.LinePrefix+" Select points, blocks or click spots to tag [Select] <Enter = every point in the drawing>: "
                    : "\n"+Brand.LinePrefix+" Next point, block or spot [Select] <Enter = done, "+req.Picked.Count.ToString()+" picked>: ");
                opts.Keywords.Add("Select");
                opts.AppendKeywordsToMessage=false;
                opts.AllowNone=true;
                PromptPointResult res=ed.GetPoint(opts);
                // Enter on the first prompt sets Every and returns true. Enter later returns true
                // with what was picked.
                if(res.Status==PromptStatus.None)
                {
                    if(first) req.Every=true;
                    return true;
                }
                // The Select keyword opens a window selection filtered to POINT and INSERT
                // entities, then the loop asks again.
                if(res.Status==PromptStatus.Keyword)
                {
                    var filter=new SelectionFilter(new[]{new TypedValue((int)DxfCode.Start,"POINT,INSERT")});
                    PromptSelectionResult sel=ed.GetSelection(new PromptSelectionOptions{MessageForAdding="\n"+Brand.LinePrefix+" Select the points and blocks to tag: "},filter);
                    if(sel.Status==PromptStatus.OK && sel.Value!=null) Take(doc,sel.Value.GetObjectIds(),req);
                    continue;
                }
                // Any other status, such as Cancel, stops with false and the picks are not used.
                if(res.Status!=PromptStatus.OK) return false;
                // GetPoint returns UCS coordinates; the current UCS matrix turns the click into
                // world coordinates before it is compared with the anchors.
                Point3d pt=res.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                SetOut.CoordAnchor nearest=null;
                // best starts at the snap radius, so only an anchor strictly closer than it can be
                // chosen.
                double best=snap;
                foreach(SetOut.CoordAnchor v in anchors)
                {
                    // The distance is measured in plan only; Z is ignored.
                    double dist=Math.Sqrt((v.X-pt.X)*(v.X-pt.X)+(v.Y-pt.Y)*(v.Y-pt.Y));
                    // On an exact tie, within 1e-12, a point (Kind 'P') replaces a non-point
                    // already chosen. A point sitting on a block's insertion spot at distance 0.2
                    // therefore wins over the block at 0.2.
                    if(dist<best || nearest!=null && Math.Abs(dist-best)<1e-12 && v.Kind=='P' && nearest.Kind!='P')
                    {
                        best=dist;
                        nearest=v;
                    }
                }
                if(nearest!=null) req.Picked.Add(nearest);
                else
                {
                    // A click near nothing becomes a spot anchor with Kind 'S' and an empty
                    // handle, numbered in click order: spot#1, spot#2 and so on.
                    spots++;
                    req.Picked.Add(new SetOut.CoordAnchor{Id="spot#"+spots.ToString(),Kind='S',Handle="",X=pt.X,Y=pt.Y,Z=pt.Z});
                }
            }
        }

        /// <summary>
        /// Adds an anchor for each id that is set, not erased and belongs to this drawing's
        /// database. Entities AnchorOf gives no anchor for are left out. Reading happens under a
        /// read lock in a committed transaction.
        /// </summary>
        static void Take(Document doc,ObjectId[] ids,CoordTags.Request req)
        {
            using(UndoGroup.ReadLock(doc))
            using(Transaction tr=doc.Database.TransactionManager.StartTransaction())
            {
                foreach(ObjectId id in ids)
                {
                    if(id.IsNull || id.IsErased || id.Database!=doc.Database) continue;
                    SetOut.CoordAnchor anchor=CoordTags.AnchorOf(tr.GetObject(id,OpenMode.ForRead) as Entity);
                    if(anchor!=null) req.Picked.Add(anchor);
                }
                tr.Commit();
            }
        }

        /// <summary>
        /// Same queued-or-typed pattern as LSCOORDSYSTEM, here refreshing the tags.
        /// </summary>
        [CommandMethod("LSCOORDUPDATE", CommandFlags.Modal)]
        public static void CmdCoordUpdate()
        {
            bool queued;
            lock(Gate) queued=_queued.ContainsKey(CoordUpdate);
            if(queued) { Execute(CoordUpdate); return; }
            if(DrawingLock.Refuse(CoordUpdate)) return;
            Inside=true;
            Current=CoordUpdate;
            try { CoordTags.Update(AcApp.DocumentManager.MdiActiveDocument,null,false); }
            catch(System.Exception ex) { Stopped(CoordUpdate,ex); }
            finally { Inside=false; Current=null; }
        }

        /// <summary>
        /// Only a stored action is run; typed by hand, Execute just prints that there is nothing to
        /// do.
        /// </summary>
        [CommandMethod("LSCOORDKEEP", CommandFlags.Modal)]
        public static void CmdCoordKeep()
        {
            Execute(CoordKeep);
        }

        [CommandMethod("LSCOORDREMOVE", CommandFlags.Modal)]
        public static void CmdCoordRemove()
        {
            bool queued;
            lock(Gate) queued=_queued.ContainsKey(CoordRemove);
            if(queued) { Execute(CoordRemove); return; }
            if(DrawingLock.Refuse(CoordRemove)) return;
            Inside=true;
            Current=CoordRemove;
            try { CoordTags.Remove(AcApp.DocumentManager.MdiActiveDocument); }
            catch(System.Exception ex) { Stopped(CoordRemove,ex); }
            finally { Inside=false; Current=null; }
        }

        /// <summary>
        /// The user is shown the current system, asked for a new one, and the choice is written
        /// through CommandBridge. Inside and Current are set around the write, so Run calls nested
        /// in it run directly. The closing message counts the drawn tags that print another system.
        /// </summary>
        [CommandMethod("LSSETOUTBASE", CommandFlags.Modal)]
        public static void CmdSetOutBase()
        {
            try
            {
                PluginEntry.EnsurePalette();
                if(!PluginEntry.RequireJob("Setting-Out System",false)) return;
                Document doc=AcApp.DocumentManager.MdiActiveDocument;
                if(doc==null) return;
                if(DrawingLock.Refuse(SetOutBase)) return;
                SetOut.CoordSystem kept=CoordTags.Kept(doc);
                if(kept!=null) doc.Editor.WriteMessage("\n"+Brand.LinePrefix+" This drawing's coordinate tags read "+kept.Words()+".");
                SetOut.CoordSystem sys=CoordTags.Ask(doc,null);
                if(sys==null)
                {
                    doc.Editor.WriteMessage("\n"+Brand.LinePrefix+" LSSETOUTBASE: nothing chosen — nothing changed.\n");
                    return;
                }
                Inside=true;
                Current=SetOutBase;
                try
                {
                    CommandBridge.RunInDocument(new Action<Document,Transaction>((d,tr)=>CoordTags.WriteSystem(d.Database,tr,sys)));
                }
                finally
                {
                    Inside=false;
                    Current=null;
                }
                int others=CoordTags.OtherSystemCount(doc);
                doc.Editor.WriteMessage("\n"+Brand.LinePrefix+" This drawing's coordinate tags now read "+sys.Words()+". The tags already drawn keep their numbers"
                    +(others>0 ? ": "+SetOut.CoordFormat.Count(others)+" print another system, and Health asks once whether they change (Change Them All · Keep)" : "")
                    +". One Ctrl+Z takes the choice back.\n");
            }
            catch(System.Exception ex)
            {
                Stopped(SetOutBase,ex);
            }
        }

        /// <summary>
        /// True while a queued, inline or typed act runs. Run then calls further acts directly,
        /// because a sent string begins with cancels and would end the act in progress.
        /// </summary>
        public static bool Inside { get; private set; }
        /// <summary>
        /// The name of the command whose act is running, or null when none is.
        /// </summary>
        public static string Current { get; private set; }

        /// <summary>
        /// ComponentDispatcher.IsThreadModal reports a modal loop on this thread; any throw counts
        /// as not modal.
        /// </summary>
        public static bool ModalNow
        {
            get
            {
                try { return ComponentDispatcher.IsThreadModal; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Checks run in this order. A null act does nothing. Inside another act, the act runs at
        /// once with no checks. In automatic mode a writing command needs ReadOnlyGate's leave.
        /// Writing commands other than DrawingIdCmd must pass the drawing lock and the drawing role
        /// check. Each refusal drops the act silently here.
        /// </summary>
        public static void Run(string command,Action act)
        {
            if(act==null) return;
            if(Inside) { act(); return; }
            if(Automatic && !ReadsOnly.Contains(command) && !ReadOnlyGate.MayWriteFront(command)) return;
            if(!ReadsOnly.Contains(command) && command!=DrawingIdCmd)
            {
                if(DrawingLock.Refuse(command)) return;
                if(DrawingRole.RefuseHere(command,DrawingRole.IsModelAct(command),DrawingRole.AsksWhenRefused(Automatic))) return;
            }
            Document doc=AcApp.DocumentManager.MdiActiveDocument;
            // With no document or no name there is nothing to send, so the act just runs.
            if(doc==null || string.IsNullOrEmpty(command)) { act(); return; }
            if(ModalNow) { Inline(command,act); return; }
            string running;
            // If CommandInProgress throws, "?" stands for an unknown running command and is handed
            // to Quiescence to judge.
            try { running=doc.CommandInProgress ?? ""; }
            catch { running="?"; }
            // When Quiescence says the running command must not be cancelled, the act is parked in
            // _waiting instead of being sent.
            if(!Quiescence.MayCancelFor(running,Automatic)) { WaitForEnd(doc,command,act,running); return; }
            // The act is stored before the string is sent, because the command handler looks it up
            // by name through Execute when AutoCAD runs that string.
            lock(Gate) _queued.Add(command,act);
            try
            {
                QueuedCommand.Mark();
                // The string opens with two cancel characters to end whatever runs, then names the
                // command and submits it with a space. The arguments activate the document, do not
                // wrap up inactive documents, and echo the command. Focus then moves to the
                // drawing view, and any failure there is ignored.
                doc.SendStringToExecute("\u0003\u0003_."+command+" ",true,false,true);
                try { Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView(); } catch { }
            }
            catch(System.Exception ex)
            {
                // If sending fails, the stored act is withdrawn so a later command of that name
                // does not find it, and the act runs directly instead.
                lock(Gate) _queued.Withdraw(command,act);
                Fault.Note("ActCommands.Run — "+command+" was not sent; the act runs as it is",ex);
                act();
            }
        }

        /// <summary>
        /// True while an act waits under this name, either stored for its command or parked until
        /// the running command ends.
        /// </summary>
        public static bool Pending(string command)
        {
            if(string.IsNullOrEmpty(command)) return false;
            lock(Gate) return _queued.ContainsKey(command) || _waiting.Exists(w=>w.Command==command);
        }

        /// <summary>
        /// Automatic is true while the counter is above zero, so scopes from AutomaticActs can
        /// nest.
        /// </summary>
        public static bool Automatic { get { return _automatic>0; } }

        public static IDisposable AutomaticActs()
        {
            _automatic++;
            return new AutoScope();
        }

        /// <summary>
        /// Automatic waits coalesce: an automatic wait already parked for the same document and
        /// command just takes the newer act, so repeated triggers run once with the latest act.
        /// Manual waits always add a new entry.
        /// </summary>
        static void WaitForEnd(Document doc,string command,Action act,string running)
        {
            bool auto=Automatic;
            lock(Gate)
            {
                int at=auto ? _waiting.FindIndex(w=>w.Automatic && (object)w.Doc==(object)doc && w.Command==command) : -1;
                if(at>=0) { _waiting[at].Act=act; return; }
                // Since is the moment expiry in WaitTick counts from.
                _waiting.Add(new Waiting{Doc=doc,Command=command,Act=act,Automatic=auto,Since=DateTime.UtcNow});
            }
            Fault.Act(command+" › waits — "+running+" is running; it goes when that command ends");
            if(!auto)
            {
                try { doc.Editor.WriteMessage("\n"+Brand.LinePrefix+" "+command+" waits for "+running+" to end, then runs.\n"); } catch { }
            }
            try
            {
                // The timer is made once, on first need. Background priority delivers its ticks
                // when the dispatcher is otherwise idle, and Start is called again on every wait.
                if(_waitTimer==null)
                {
                    _waitTimer=new DispatcherTimer(DispatcherPriority.Background){Interval=TimeSpan.FromMilliseconds(250)};
                    _waitTimer.Tick+=WaitTick;
                }
                _waitTimer.Start();
            }
            catch(System.Exception ex)
            {
                Fault.Note("ActCommands — "+command+" could not wait for "+running+" to end",ex);
            }
        }

        /// <summary>
        /// Each tick drops waits older than WaitSeconds. When the active document is free (no
        /// command, no open transaction, no modal window, no act running), it takes that document's
        /// first wait and sends it as Run does. At most one wait goes per tick.
        /// </summary>
        static void WaitTick(object sender,EventArgs e)
        {
            Waiting next=null;
            var expired=new List<Waiting>();
            Document doc=null;
            try
            {
                doc=AcApp.DocumentManager.MdiActiveDocument;
                string running="";
                try { if(doc!=null) running=doc.CommandInProgress ?? ""; }
                catch { running="?"; }
                bool free=doc!=null && running.Length==0 && !Quiescence.TransactionOpen(doc) && !ModalNow && !Inside;
                lock(Gate)
                {
                    DateTime now=DateTime.UtcNow;
                    // The loop runs backwards so RemoveAt does not shift entries that are still to
                    // be checked.
                    for(int i=_waiting.Count-1;i>=0;i--)
                    {
                        if((now-_waiting[i].Since).TotalSeconds>WaitSeconds)
                        {
                            expired.Add(_waiting[i]);
                            _waiting.RemoveAt(i);
                        }
                    }
                    if(free)
                    {
                        // Only waits for the active document are taken. A wait for another
                        // document stays until that document is active and free, or until it
                        // expires.
                        int at=_waiting.FindIndex(w=>(object)w.Doc==(object)doc);
                        if(at>=0)
                        {
                            next=_waiting[at];
                            _waiting.RemoveAt(at);
                        }
                    }
                    // The timer stops once nothing waits, and WaitForEnd starts it again.
                    if(_waiting.Count==0 && _waitTimer!=null) _waitTimer.Stop();
                }
            }
            catch(System.Exception ex)
            {
                Fault.Note("ActCommands.WaitTick",ex);
            }
            // Expired waits are reported after the lock is released. Automatic ones go only to the
            // log; manual ones also tell the user to press the command again.
            foreach(Waiting w in expired)
            {
                Fault.Act(w.Command+" › let go — the command it waited for did not end in "+WaitSeconds.ToString()+" s");
                if(w.Automatic) continue;
                try
                {
                    if(w.Doc!=null) w.Doc.Editor.WriteMessage("\n"+Brand.LinePrefix+" "+w.Command+" did not run: a command was still running. Press it again.\n");
                }
                catch { }
            }
            if(next==null || doc==null) return;
            // The send mirrors Run, but a failed send drops the act rather than running it.
            lock(Gate) _queued.Add(next.Command,next.Act);
            try
            {
                QueuedCommand.Mark();
                doc.SendStringToExecute("\u0003\u0003_."+next.Command+" ",true,false,true);
            }
            catch(System.Exception ex)
            {
                lock(Gate) _queued.Withdraw(next.Command,next.Act);
                Fault.Note("ActCommands — "+next.Command+" was not sent after its wait",ex);
            }
        }

        /// <summary>
        /// Used when a modal window holds the command line: the act runs in place with Inside and
        /// Current set. The finally clears them even if the act throws, and the exception goes to
        /// the caller.
        /// </summary>
        static void Inline(string command,Action act)
        {
            Inside=true;
            Current=command;
            try
            {
                Fault.Act(command+" › inline — a modal window holds the command line");
                act();
            }
            finally
            {
                Inside=false;
                Current=null;
            }
        }

        /// <summary>
        /// Called by the command handlers. It takes the act stored under the name and runs it; with
        /// none stored, as when the command is typed by hand, it only prints a line. Exceptions
        /// from the act are logged and printed, never rethrown, and Inside and Current are cleared
        /// in every case.
        /// </summary>
        static void Execute(string command)
        {
            Action act;
            lock(Gate)
            {
                // The act is taken under Gate but run after the lock is released, so Gate is not
                // held while the act works.
                if(!_queued.TryTake(command,out act) || act==null)
                {
                    try
                    {
                        Document doc=AcApp.DocumentManager.MdiActiveDocument;
                        if(doc!=null) doc.Editor.WriteMessage("\n"+Brand.LinePrefix+" "+command+" is pressed from its window, not typed — nothing to do.\n");
                    }
                    catch { }
                    return;
                }
            }
            Inside=true;
            Current=command;
            try
            {
                act();
            }
            catch(System.Exception ex)
            {
                Fault.Note("ActCommands."+command,ex);
                try
                {
                    Document doc=AcApp.DocumentManager.MdiActiveDocument;
                    if(doc!=null) doc.Editor.WriteMessage("\n"+Brand.LinePrefix+" "+command+" stopped: "+ex.Message+"\n");
                }
                catch { }
            }
            finally
            {
                Inside=false;
                Current=null;
            }
        }

        /// <summary>
        /// From here on the commands have no typed path; each one only runs the act Run stored
        /// under its name.
        /// </summary>
        [CommandMethod("LSFIXROW")]
        public static void CmdFixRow() { Execute(FixRow); }

        [CommandMethod("LSGROUPFIX")]
        public static void CmdGroupFix() { Execute(GroupFix); }

        [CommandMethod("LSNAMEIT")]
        public static void CmdNameIt() { Execute(NameIt); }

        [CommandMethod("LSFIXALL")]
        public static void CmdFixAll() { Execute(FixAll); }

        [CommandMethod("LSUNIT")]
        public static void CmdUnit() { Execute(Unit); }

        [CommandMethod("LSTAGHEAL")]
        public static void CmdTagHeal() { Execute(TagHeal); }

        [CommandMethod("LSRESTYLE")]
        public static void CmdRestyle() { Execute(Restyle); }

        [CommandMethod("LSCHANGE")]
        public static void CmdChange() { Execute(Change); }

        [CommandMethod("LSCHANGEVAR")]
        public static void CmdChangeVar() { Execute(ChangeVar); }

        [CommandMethod("LSVARIANT")]
        public static void CmdVariant() { Execute(Variant); }

        [CommandMethod("LSVARSAVE")]
        public static void CmdVarSave() { Execute(VarSave); }

        [CommandMethod("LSLIGHTMARKS")]
        public static void CmdLightMarks() { Execute(LightMarks); }

        [CommandMethod("LSDWGPROPS")]
        public static void CmdDwgProps() { Execute(DwgProps); }

        /// <summary>
        /// Frozen may refuse before the stored act is taken, in which case nothing runs.
        /// </summary>
        [CommandMethod("LSPRESLOOK")]
        public static void CmdPresLook()
        {
            if(Frozen.Refuse(PresLook)) return;
            Execute(PresLook);
        }

        /// <summary>
        /// Same Frozen check as LSPRESLOOK, for the library look.
        /// </summary>
        [CommandMethod("LSLIBLOOK")]
        public static void CmdLibLook()
        {
            if(Frozen.Refuse(LibLook)) return;
            Execute(LibLook);
        }

        [CommandMethod("LSPLANTHATCH")]
        public static void CmdPlantHatch() { Execute(PlantHatch); }

        [CommandMethod("LSPLANTSYMBOL")]
        public static void CmdPlantSymbol() { Execute(PlantSymbol); }
    }
}
