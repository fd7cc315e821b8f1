// Stand-in for the AutoCAD API: the prompt options the editor asks with, the keywords they offer, and the
// results it hands back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.EditorInput
{
    /// <summary>
    /// Holds the prompt options, keywords and results that the editor's prompts use. Each options
    /// object carries a message and a KeywordCollection. Its Shown text puts the visible keywords'
    /// "[A/B]" list in before a trailing colon, unless AppendKeywordsToMessage is off or there are
    /// no keywords. A typed answer is matched against the enabled keywords in three passes: first
    /// an exact local or global name, then the capitals of exactly one name, then the start of
    /// exactly one name. A leading underscore switches the passes to global names, and hidden
    /// keywords still match. SetMessageAndKeywords turns appending off and pairs the bracketed
    /// local names with the global ones, using the global names when the brackets are missing or
    /// their count differs. AddAllowedClass needs SetRejectMessage first, and a SelectionSet drops
    /// duplicate ids.
    /// </summary>
    internal sealed class Keyword
    {
        internal Keyword(string global, string local, string display, bool visible, bool enabled)
        {
            GlobalName = global; LocalName = local; DisplayName = display; Visible = visible; Enabled = enabled;
        }
        internal string GlobalName { get; }
        internal string LocalName { get; }
        internal string DisplayName { get; }
        internal bool Visible { get; }
        internal bool Enabled { get; }
    }

    public partial class KeywordCollection
    {
        readonly List<Keyword> _list = new List<Keyword>();

        public void Add(string globalName) => Add(globalName, globalName, globalName, true, true);
        public void Add(string globalName, string localName, string displayName) => Add(globalName, localName, displayName, true, true);
        public void Add(string globalName, string localName, string displayName, bool visible, bool enabled)
            => _list.Add(new Keyword(globalName, localName, displayName, visible, enabled));

        public string Default { get; set; }
        internal int Count => _list.Count;
        internal void Clear() => _list.Clear();

        /// <summary>"[A/B/C]" as the command line shows the visible keywords.</summary>
        internal string Display()
        {
            var shown = _list.Where(k => k.Visible).Select(k => k.DisplayName).ToList();
            return shown.Count == 0 ? "" : "[" + string.Join("/", shown) + "]";
        }

        /// <summary>
        /// The keyword a typed answer names: its local or global name (a leading '_' forces the global one), the
        /// capitals of exactly one name, or the start of exactly one, in any case. Null when none or several fit.
        /// </summary>
        internal Keyword Match(string input)
        {
            string t = (input ?? "").Trim();
            if (t.Length == 0) return null;
            bool global = t.StartsWith("_", StringComparison.Ordinal) && t.Length > 1;
            if (global) t = t.Substring(1);
            var live = _list.Where(k => k.Enabled).ToList();
            Func<Keyword, string> name = k => global ? k.GlobalName : k.LocalName;
            var exact = live.FirstOrDefault(k => string.Equals(name(k), t, StringComparison.OrdinalIgnoreCase)
                || string.Equals(k.GlobalName, t, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            // The capitals of a name are its short form ("eXit" is X).
            var shortForm = live.Where(k => string.Equals(new string(name(k).Where(char.IsUpper).ToArray()), t, StringComparison.OrdinalIgnoreCase)).ToList();
            if (shortForm.Count == 1) return shortForm[0];
            var starts = live.Where(k => name(k).StartsWith(t, StringComparison.OrdinalIgnoreCase)).ToList();
            return starts.Count == 1 ? starts[0] : null;
        }
    }

    public class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }

        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;

        /// <summary>
        /// A message whose "[Local/Names]" list gives the keywords' local names, paired in order with the
        /// space-separated global names.
        /// </summary>
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            AppendKeywordsToMessage = false;
            string[] globals = (globalKeywords ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string[] locals = globals;
            int a = messageAndKeywords.IndexOf('['), b = messageAndKeywords.IndexOf(']');
            if (a >= 0 && b > a)
            {
                var named = messageAndKeywords.Substring(a + 1, b - a - 1).Split('/').Select(x => x.Trim()).ToArray();
                if (named.Length == globals.Length) locals = named;
            }
            Keywords.Clear();
            for (int i = 0; i < globals.Length; i++) Keywords.Add(globals[i], locals[i], locals[i]);
        }

        /// <summary>The text the command line shows for this prompt.</summary>
        internal string Shown
        {
            get
            {
                string m = Message ?? "";
                if (!AppendKeywordsToMessage || Keywords.Count == 0) return m;
                string list = Keywords.Display();
                string trimmed = m.TrimEnd();
                bool colon = trimmed.EndsWith(":", StringComparison.Ordinal);
                if (colon) trimmed = trimmed.Substring(0, trimmed.Length - 1).TrimEnd();
                return trimmed + " " + list + (colon ? ": " : " ");
            }
        }
    }

    public class PromptEditorOptions : PromptOptions
    {
        protected PromptEditorOptions(string message) : base(message) { }
    }

    public partial class PromptCornerOptions : PromptEditorOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; UseBasePoint = true; }
        protected PromptCornerOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
    }

    public partial class PromptPointOptions
    {
        public PromptPointOptions(string message) : base(message) { }
    }

    public class PromptNumericalOptions : PromptEditorOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        public bool UseDefaultValue { get; set; }
    }

    public partial class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
    }

    public partial class PromptDistanceOptions : PromptNumericalOptions
    {
        public PromptDistanceOptions(string message) : base(message) { AllowNegative = false; }
        public double DefaultValue { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public partial class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }

    public partial class PromptAngleOptions : PromptEditorOptions
    {
        public PromptAngleOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public partial class PromptStringOptions : PromptEditorOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public partial class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
    }

    public partial class PromptEntityOptions : PromptEditorOptions
    {
        // The classes a pick may be, each with whether only that exact class (not one derived from it) counts.
        internal readonly List<KeyValuePair<RXClass, bool>> Allowed = new List<KeyValuePair<RXClass, bool>>();
        internal string RejectMessage;

        public PromptEntityOptions(string message) : base(message) { }
        public PromptEntityOptions(string messageAndKeywords, string globalKeywords) : base("")
        {
            SetMessageAndKeywords(messageAndKeywords, globalKeywords);
        }

        public bool AllowNone { get; set; }
        public void SetRejectMessage(string message) { RejectMessage = message; }
        public void AddAllowedClass(Type type, bool exactMatch)
        {
            if (RejectMessage == null) throw new InvalidOperationException("SetRejectMessage comes before AddAllowedClass.");
            Allowed.Add(new KeyValuePair<RXClass, bool>(RXObject.GetClass(type), exactMatch));
        }
    }

    public partial class PromptNestedEntityOptions : PromptEditorOptions
    {
        public PromptNestedEntityOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
    }

    public partial class PromptOpenFileOptions : PromptOptions
    {
        public PromptOpenFileOptions(string message) : base(message) { }
        public string Filter { get; set; }
        public string InitialDirectory { get; set; }
    }

    public delegate void SelectionTextInputEventHandler(object sender, SelectionTextInputEventArgs e);

    public sealed class SelectionTextInputEventArgs : EventArgs
    {
        internal SelectionTextInputEventArgs(string input) { Input = input; }
        public string Input { get; }
    }

    public partial class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public event SelectionTextInputEventHandler KeywordInput;
        internal void RaiseKeywordInput(string globalName) => KeywordInput?.Invoke(this, new SelectionTextInputEventArgs(globalName));
    }

    public partial class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public partial class PromptPointResult
    {
        internal PromptPointResult(PromptStatus status, string stringResult, Point3d value) : base(status, stringResult) { Value = value; }
        public Point3d Value { get; }
    }

    public partial class PromptDoubleResult
    {
        internal PromptDoubleResult(PromptStatus status, string stringResult, double value) : base(status, stringResult) { Value = value; }
        public double Value { get; }
    }

    public partial class PromptIntegerResult
    {
        internal PromptIntegerResult(PromptStatus status, string stringResult, int value) : base(status, stringResult) { Value = value; }
        public int Value { get; }
    }

    public partial class PromptEntityResult
    {
        internal PromptEntityResult(PromptStatus status, string stringResult, ObjectId id, Point3d picked) : base(status, stringResult)
        {
            ObjectId = id; PickedPoint = picked;
        }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public partial class PromptNestedEntityResult
    {
        readonly ObjectId[] _containers;

        internal PromptNestedEntityResult(PromptStatus status, string stringResult, ObjectId id, Point3d picked,
            ObjectId[] containers, Matrix3d transform) : base(status, stringResult, id, picked)
        {
            _containers = containers; Transform = transform;
        }
        /// <summary>The block references the pick lies in, innermost first.</summary>
        public ObjectId[] GetContainers() => (ObjectId[])_containers.Clone();
        public Matrix3d Transform { get; }
    }

    public partial class PromptFileNameResult
    {
        internal PromptFileNameResult(PromptStatus status, string fileName) : base(status, fileName) { }
    }

    public partial class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public partial class SelectedObject
    {
        public SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public partial class SelectionSet : IEnumerable<SelectedObject>
    {
        readonly List<SelectedObject> _items;
        internal SelectionSet(IEnumerable<ObjectId> ids) { _items = ids.Distinct().Select(i => new SelectedObject(i)).ToList(); }

        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(ids);
        public int Count => _items.Count;
        public SelectedObject this[int index] => _items[index];
        public ObjectId[] GetObjectIds() => _items.Select(s => s.ObjectId).ToArray();
        public IEnumerator<SelectedObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
