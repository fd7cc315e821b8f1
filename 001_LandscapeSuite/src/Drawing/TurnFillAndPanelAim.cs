using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using LandscapeSuite.Core;
using LandscapeSuite.Core.Placing;
using LandscapeSuite.UI;

namespace LandscapeSuite.Drawing {
/// <summary>One place to land: where the insert goes, the direction it faces at that point, and the
/// size of what it lands in.</summary>
internal sealed class PieceSpot
{
    public Point3d P;
    public double FacingDeg;
    public double D;
    public double HostMm;
    public bool WriteFacing;
    // The handle of the object this spot belongs to.
    public string HostHandle = "";
}

/// <summary>Drags an insert to its point while it can be turned in place; the rotation is carried
/// in degrees.</summary>
internal sealed class TurnJig : EntityJig
{
    /// <summary>
    /// This is kept in degrees and normalised by Turn. Update converts it to the radians a
    /// BlockReference expects.
    /// </summary>
    private double _rotDeg;                  // degrees CCW from 0° = world E; the insert's own facing
    private Point3d _pos = Point3d.Origin;
    private readonly string _name;
    private readonly bool _turns;            // the prompt offers Space / Tab
    private bool _turned;                    // a turn landed since the jig last took a point
    public double RotDeg { get { return _rotDeg; } }
    /// <summary>Raised on every confirmed move with the BlockReference the jig manages, so a
    /// companion ghost can move with each sample.</summary>
    public Action<BlockReference> Moved;
    public TurnJig(BlockReference bref, string name, double rotDeg, bool turns) : base(bref)
    { _name = name; _rotDeg = rotDeg; _turns = turns; }

    /// <summary>Turn the insert ccw by <paramref name="deg"/> degrees; the next sample redraws it.</summary>
    public void Turn(double deg) { _rotDeg = RunStations.Norm(_rotDeg + deg); _turned = true; }

    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var jpr = new JigPromptPointOptions($"\n{LandscapeSuite.Core.Brand.LinePrefix} Place {_name}" + (_turns ? " (Space turns it 90°, Tab flips it; Esc ends): " : " (Esc ends): "));
        jpr.UserInputControls = UserInputControls.Accept3dCoordinates;
        BlockPlacer.Quiet(jpr.Keywords);
        var r = prompts.AcquirePoint(jpr);
        // A keyword answer still reports OK, so Space and Tab never end the jig.
        if (r.Status == PromptStatus.Keyword) return SamplerStatus.OK;
        if (r.Status != PromptStatus.OK) return SamplerStatus.Cancel;
        // A repeat answer with the insert turned ISN'T a repeat, so it must redraw.
        if (r.Value.IsEqualTo(_pos) && !_turned) return SamplerStatus.NoChange;
        _turned = false;
        _pos = r.Value;
        return SamplerStatus.OK;
    }

    protected override bool Update()
    {
        var br = (BlockReference)Entity;
        br.Position = _pos;
        // The stored degrees are converted to radians here.
        br.Rotation = _rotDeg * Math.PI / 180.0;
        if (Moved != null) Moved(br);
        return true;
    }
}

/// <summary>Aims ONE panel about a fixed point with the mouse; Enter keeps the seed angle. Nothing
/// is committed until the operator confirms.</summary>
internal sealed class PanelAimJig : EntityJig
{
    private readonly Point3d _at;
    private readonly Point3d _baseUcs;
    private readonly string _name;
    private double _rot;
    public double Rotation { get { return _rot; } }
    public PanelAimJig(BlockReference bref, Point3d at, Point3d baseUcs, string name, double seed) : base(bref)
    { _at = at; _baseUcs = baseUcs; _name = name; _rot = seed; }
    protected override SamplerStatus Sampler(JigPrompts prompts)
    {
        var jpr = new JigPromptPointOptions($"\n{LandscapeSuite.Core.Brand.LinePrefix} Aim {_name} with the mouse (Enter = as drawn): ");
        jpr.UserInputControls = UserInputControls.Accept3dCoordinates
            | UserInputControls.NullResponseAccepted;
        // The rubber band is drawn from the base point in UCS, while the angle is measured from
        // _at.
        jpr.BasePoint = _baseUcs; jpr.UseBasePoint = true;
        BlockPlacer.Quiet(jpr.Keywords);
        var r = prompts.AcquirePoint(jpr);
        if (r.Status == PromptStatus.Keyword) return SamplerStatus.OK;
        if (r.Status != PromptStatus.OK) return SamplerStatus.Cancel;
        Vector3d v = r.Value - _at;
        // A cursor sitting on the pivot gives no direction, so the last angle is kept.
        if (v.Length < 1e-9) return SamplerStatus.NoChange;
        // The angle is in radians from the X axis, which Update writes straight to Rotation.
        double rot = Math.Atan2(v.Y, v.X);
        // A change below 1e-6 radians is treated as no change, which avoids redrawing on jitter.
        if (Math.Abs(rot - _rot) < 1e-6) return SamplerStatus.NoChange;
        _rot = rot; return SamplerStatus.OK;
    }
    protected override bool Update() { ((BlockReference)Entity).Rotation = _rot; return true; }
}

/// <summary>Tab and Space while a jig runs: the keys are caught before AutoCAD sees them and
/// passed to the flip and turn actions. Keys typed in the panel's own window are left alone.</summary>
internal sealed class TurnKeys : IDisposable
{
    private const int WM_KEYDOWN = 0x0100;
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT p);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern IntPtr GetAncestor(IntPtr hwnd, int flags);
    private const int VK_TAB = 0x09, VK_SPACE = 0x20, GA_ROOT = 2;
    private readonly Action _tab, _space;
    private readonly IntPtr _panel;
    private readonly bool _on;
    public TurnKeys(WayPane panel, Action tab, Action space, bool on)
    {
        _tab = tab; _space = space; _on = on;
        try
        {
            var win = panel == null ? null : System.Windows.Window.GetWindow(panel);
            _panel = win == null ? IntPtr.Zero
                : new System.Windows.Interop.WindowInteropHelper(win).Handle;
        }
        catch { _panel = IntPtr.Zero; }
        // The hook is attached only when on, and Dispose detaches only when on, so the two always
        // pair.
        if (_on) Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage += new PreTranslateMessageEventHandler(OnKey);
    }
    private void OnKey(object sender, PreTranslateMessageEventArgs e)
    {
        try
        {
            // Only key-down is handled, so a held key repeats the action but key-up never does.
            if (e.Message.message != WM_KEYDOWN) return;
            // Tab flips, Space turns.
            long k = e.Message.wParam.ToInt64();
            if (k != VK_TAB && k != VK_SPACE) return;
            // Keys aimed at any child of the panel's top window are passed through, so typing in
            // its fields still works.
            if (_panel != IntPtr.Zero && GetAncestor(e.Message.hwnd, GA_ROOT) == _panel) return;
            // Marking the message handled keeps AutoCAD from also taking Space as Enter or Tab as
            // its own cycling.
            e.Handled = true;
            if (k == VK_TAB) { if (_tab != null) _tab(); } else if (_space != null) _space();
            // Nudge the cursor and put it back on the same pixel: the synthesized mouse move
            // makes the jig sample again and redraw the turned insert.
            if (GetCursorPos(out POINT pp)) { SetCursorPos(pp.X + 1, pp.Y); SetCursorPos(pp.X, pp.Y); }
        }
        catch { }
    }
    private struct POINT { public int X, Y; }
    public void Dispose()
    {
        // A new delegate for the same target and method compares equal, so this removes the one
        // added in the constructor.
        if (_on) { try { Autodesk.AutoCAD.ApplicationServices.Core.Application.PreTranslateMessage -= new PreTranslateMessageEventHandler(OnKey); } catch { } }
    }
}

}
