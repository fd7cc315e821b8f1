// Stand-in for the AutoCAD API: jigs and the point monitor. Nothing is drawn: each answer line is where the
// cursor goes and clicks. Drag asks the jig's sampler once per answer; the sampler's AcquirePoint reads the
// line as a point prompt would; an EntityJig's entity is then updated (a DrawJig draws its preview into a kept
// context), and the click ends the drag.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public abstract class Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        internal SamplerStatus RunSampler(JigPrompts prompts) => Sampler(prompts);
        internal abstract void AfterSample();
    }

    public abstract partial class EntityJig : Jig
    {
        protected EntityJig(Entity entity) { Entity = entity; }
        protected Entity Entity { get; }
        protected abstract bool Update();
        internal override void AfterSample() => Update();
    }

    public abstract partial class DrawJig : Jig
    {
        protected abstract bool WorldDraw(GraphicsInterface.WorldDraw draw);
        /// <summary>The jig draws its preview into a fresh context, which keeps what it drew.</summary>
        internal override void AfterSample() => WorldDraw(new GraphicsInterface.WorldDraw());
    }

    public class JigPromptOptions
    {
        protected JigPromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;
        public UserInputControls UserInputControls { get; set; }

        internal string Shown
        {
            get
            {
                if (!AppendKeywordsToMessage || Keywords.Count == 0) return Message ?? "";
                string m = (Message ?? "").TrimEnd();
                bool colon = m.EndsWith(":", StringComparison.Ordinal);
                if (colon) m = m.Substring(0, m.Length - 1).TrimEnd();
                return m + " " + Keywords.Display() + (colon ? ": " : " ");
            }
        }
    }

    public class JigPromptGeometryOptions : JigPromptOptions
    {
        protected JigPromptGeometryOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public partial class JigPromptPointOptions : JigPromptGeometryOptions
    {
        public JigPromptPointOptions(string message) : base(message) { }
    }

    public partial class JigPrompts
    {
        readonly Editor _editor;
        internal JigPrompts(Editor editor) { _editor = editor; }

        /// <summary>The answer the sampler last acquired; null until it asks.</summary>
        internal PromptResult Last { get; private set; }

        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            bool none = (options.UserInputControls & UserInputControls.NullResponseAccepted) != 0;
            var r = _editor.AskPoint(options.Shown, options.Keywords, none);
            Last = r;
            return r;
        }
    }

    public partial class Editor
    {
        /// <summary>Runs a jig: one answer line is one cursor position and click.</summary>
        public PromptResult Drag(Jig jig)
        {
            var prompts = new JigPrompts(this);
            SamplerStatus s = jig.RunSampler(prompts);
            PromptResult last = prompts.Last;
            if (last == null) return new PromptResult(PromptStatus.Error, null);
            // The input ends the drag as it was typed (Esc, Enter, a keyword); only a click is the sampler's to refuse.
            if (last.Status == PromptStatus.Cancel) return new PromptResult(PromptStatus.Cancel, null);
            if (last.Status != PromptStatus.OK) return new PromptResult(last.Status, last.StringResult);
            if (s == SamplerStatus.Cancel) return new PromptResult(PromptStatus.Cancel, null);
            jig.AfterSample();
            return new PromptResult(PromptStatus.OK, null);
        }
    }

    public partial class InputPointContext
    {
        readonly FullSubentityPath[] _picked;

        internal InputPointContext(Point3d computed, Point3d raw, FullSubentityPath[] picked)
        {
            ComputedPoint = computed; RawPoint = raw; _picked = picked;
        }

        public Point3d ComputedPoint { get; }
        public Point3d RawPoint { get; }
        /// <summary>The context the monitor's cursor graphics go into (kept, not shown).</summary>
        public GraphicsInterface.ViewportDraw DrawContext { get; } = new GraphicsInterface.ViewportDraw();
        public FullSubentityPath[] GetPickedEntities() => (FullSubentityPath[])_picked.Clone();
    }

    public partial class PointMonitorEventArgs : EventArgs
    {
        internal PointMonitorEventArgs(InputPointContext context) { Context = context; }
        public InputPointContext Context { get; }
        internal string ToolTip { get; private set; } = "";
        public void AppendToolTipText(string value) { ToolTip += value; }
    }
}
