namespace LandscapeSuite.Core;

using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>Wires every open and every new document's CommandEnded/CommandCancelled/CommandFailed to
/// RedoGuard, once, and forgets a document when it is closed so the set never grows.
/// Install() is idempotent.</summary>
internal static class RedoGuardHook
{
    /// <summary>
    /// Holds every document already wired, so a document seen by both DocumentCreated and
    /// DocumentActivated is hooked only once.
    /// </summary>
    private static readonly HashSet<Document> _hooked = new HashSet<Document>();
    private static bool _installed;

    /// <summary>“Wires up (only once)”</summary>
    public static void Install()
    {
        if (_installed) return;
        // Set before the work so a re-entrant call returns at once; a failure clears it so a later
        // Install can try again.
        _installed = true;
        try
        {
            DocumentCollection dm = Application.DocumentManager;
            dm.DocumentCreated += delegate(object s, DocumentCollectionEventArgs e) { Hook(e.Document); };
            dm.DocumentActivated += delegate(object s, DocumentCollectionEventArgs e) { Hook(e.Document); };
            // forget a document once it is closed, so the set never grows
            dm.DocumentToBeDestroyed += delegate(object s, DocumentCollectionEventArgs e) { _hooked.Remove(e.Document); };
            // Documents already open raised no DocumentCreated, so they are hooked here by hand.
            foreach (Document d in dm) Hook(d);
        }
        catch (Exception ex) { _installed = false; Fault.Note("RedoGuardHook.Install", ex); }
    }

    /// <summary>“Hooks the document's three command signals into RedoGuard”</summary>
    private static void Hook(Document d)
    {
        // HashSet.Add returns false for a document already in the set, which keeps its handlers
        // from being added twice.
        if (d == null || !_hooked.Add(d)) return;
        try
        {
            d.CommandEnded += OnEnded;
            d.CommandCancelled += OnEnded;
            d.CommandFailed += OnEnded;
        }
        catch (Exception ex) { Fault.Note("RedoGuardHook.Hook", ex); }
    }

    /// <summary>“One handler for all three ends”</summary>
    private static void OnEnded(object sender, CommandEventArgs e)
    {
        // A null event argument still reaches the guard, as a null command name.
        try { RedoGuard.Ended(e == null ? null : e.GlobalCommandName); }
        catch (Exception ex) { Fault.Note("RedoGuardHook — a command's end", ex); }
    }
}
