// Stand-in for AutoCAD's managed API, namespace Autodesk.AutoCAD.EditorInput (AcCoreMgd): only what the plug-in
// calls. The command line is text: WriteMessage prints to the host's output, and every prompt takes one line of
// the host's input: a point as x,y[,z], a number, a keyword, an entity by its hex handle, a selection as hex
// handles separated by spaces or commas. An empty line answers None, the end of the input Cancel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None, OK, Error, Cancel, Keyword }

    /// <summary>A drawing's command line.</summary>
    public sealed class Editor
    {
        private static TextReader input;
        private static TextWriter output;

        // Host's side: where prompts read their answers and messages go (the console unless the host sets them).
        internal static TextReader Input { get => input ?? Console.In; set => input = value; }
        internal static TextWriter Output { get => output ?? Console.Out; set => output = value; }

        private readonly Document document;
        private ObjectId[] implied = new ObjectId[0];
        private ViewTableRecord view = new ViewTableRecord();

        internal Editor(Document document) { this.document = document; }

        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;
        /// <summary>Quiet when no command is running.</summary>
        public bool IsQuiescent => string.IsNullOrEmpty(document.CommandInProgress);

        public void WriteMessage(string message, params object[] parameter) =>
            Output.Write(parameter.Length == 0 ? message : string.Format(message, parameter));

        /// <summary>Nothing is drawn on a screen, so a regeneration has nothing to redo.</summary>
        public void Regen() { }
        /// <summary>
        /// Does nothing in this stub, unlike AutoCAD, which refreshes the drawing window.
        /// </summary>
        public void UpdateScreen() { }

        /// <summary>A copy of the view shown; SetCurrentView shows a copy of the one given.</summary>
        public ViewTableRecord GetCurrentView() => (ViewTableRecord)view.Clone();
        public void SetCurrentView(ViewTableRecord value) => view = (ViewTableRecord)value.Clone();

        /// <summary>Lets a modeless form hand the input to the command line until disposed.</summary>
        public EditorUserInteraction StartUserInteraction(IntPtr hwnd) => new EditorUserInteraction();

        // Asks until the answer is accepted: parse returns the result, or null (after saying why) to ask again.
        private static T Ask<T>(PromptOptions options, Func<string, T> parse, Func<PromptStatus, string, T> plain) where T : class
        {
            while (true)
            {
                Output.Write(options.Message);
                string line = Input.ReadLine();
                if (line == null) { Output.WriteLine(); return plain(PromptStatus.Cancel, null); }
                Output.WriteLine(line);
                line = line.Trim();
                if (line.Length == 0) return plain(PromptStatus.None, null);
                string keyword = options.Keywords.Match(line);
                if (keyword != null) return plain(PromptStatus.Keyword, keyword);
                T result = parse(line);
                if (result != null) return result;
            }
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options) => Ask(options, line =>
        {
            if (TryPoint(line, out var point)) return new PromptPointResult(PromptStatus.OK, point, null);
            Output.WriteLine("Point or option keyword required.");
            return null;
        }, (status, keyword) => new PromptPointResult(status, Point3d.Origin, keyword));

        public PromptDoubleResult GetDouble(PromptDoubleOptions options) => Ask(options, line =>
        {
            if (!double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)) Output.WriteLine("Requires numeric value.");
            else if (value < 0 && !options.AllowNegative) Output.WriteLine("Value must be positive.");
            else if (value == 0 && !options.AllowZero) Output.WriteLine("Value must be nonzero.");
            else return new PromptDoubleResult(PromptStatus.OK, value, null);
            return null;
        }, (status, keyword) => status == PromptStatus.None && options.UseDefaultValue
            ? new PromptDoubleResult(PromptStatus.OK, options.DefaultValue, null)
            : new PromptDoubleResult(status, 0, keyword));

        public PromptResult GetKeywords(PromptKeywordOptions options) => Ask(options, line =>
        {
            Output.WriteLine("Invalid option keyword.");
            return (PromptResult)null;
        }, (status, keyword) => status == PromptStatus.None && options.Keywords.Default != null
            ? new PromptResult(PromptStatus.OK, options.Keywords.Default)
            : new PromptResult(status == PromptStatus.Keyword ? PromptStatus.OK : status, keyword));

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        public PromptEntityResult GetEntity(PromptEntityOptions options) => Ask(options, line =>
        {
            var id = EntityOf(line);
            if (id.IsNull) return null;
            if (!options.Allows(id.GetObject(OpenMode.ForRead).GetType())) { Output.WriteLine(options.RejectMessage); return null; }
            return new PromptEntityResult(PromptStatus.OK, id, null);
        }, (status, keyword) => new PromptEntityResult(status, ObjectId.Null, keyword));

        /// <summary>An entity inside a block is not picked through its references here, so the pick is the entity itself.</summary>
        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions options) => Ask(options, line =>
        {
            var id = EntityOf(line);
            return id.IsNull ? null : new PromptNestedEntityResult(PromptStatus.OK, id, null);
        }, (status, keyword) => new PromptNestedEntityResult(status, ObjectId.Null, keyword));

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            options.Message = options.MessageForAdding ?? "Select objects: ";
            // An empty answer gives None here, whereas AutoCAD reports a selection that ends with
            // nothing picked as Error. A line whose handles the filter all rejects does give
            // Error.
            return Ask(options, line =>
            {
                var ids = new List<ObjectId>();
                foreach (var word in line.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var id = EntityOf(word);
                    if (id.IsNull) return null;
                    if (!ids.Contains(id) && (filter == null || filter.Allows((Entity)id.GetObject(OpenMode.ForRead)))) ids.Add(id);
                }
                Output.WriteLine(ids.Count + " found");
                return new PromptSelectionResult(ids.Count == 0 ? PromptStatus.Error : PromptStatus.OK, new SelectionSet(ids));
            }, (status, keyword) => new PromptSelectionResult(status, null));
        }

        /// <summary>The pickfirst selection; Error when nothing is selected.</summary>
        public PromptSelectionResult SelectImplied() =>
            new PromptSelectionResult(implied.Length == 0 ? PromptStatus.Error : PromptStatus.OK, implied.Length == 0 ? null : new SelectionSet(implied));

        public void SetImpliedSelection(ObjectId[] selectedObjects) => implied = selectedObjects.ToArray();

        /// <summary>One point answers the jig: its sampler takes it, and the drag ends there.</summary>
        public PromptResult Drag(Jig jig)
        {
            var prompts = new JigPrompts(this);
            var sampled = jig.Sample(prompts);
            var status = prompts.Status != PromptStatus.OK ? prompts.Status : sampled == SamplerStatus.Cancel ? PromptStatus.Cancel : PromptStatus.OK;
            return new PromptResult(status, prompts.Keyword);
        }

        internal static bool TryPoint(string text, out Point3d point)
        {
            point = Point3d.Origin;
            var parts = text.Split(',');
            var values = new double[3];
            if (parts.Length < 2 || parts.Length > 3) return false;
            for (int i = 0; i < parts.Length; i++)
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i])) return false;
            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }

        // A hex handle of a live entity in this drawing, or Null after saying why.
        private ObjectId EntityOf(string text)
        {
            if (long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value)
                && document.Database.TryGetObjectId(new Handle(value), out var id) && !id.IsErased
                && id.GetObject(OpenMode.ForRead) is Entity)
                return id;
            Output.WriteLine("No entity with handle " + text + ".");
            return ObjectId.Null;
        }
    }

    public sealed class EditorUserInteraction : IDisposable
    {
        internal EditorUserInteraction() { }
        /// <summary>
        /// Empty in this stub. In AutoCAD, disposing ends the interaction and hands input back to
        /// the modeless form.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class KeywordCollection
    {
        private readonly List<string> keywords = new List<string>();

        /// <summary>The keyword an empty answer chooses.</summary>
        public string Default { get; set; }

        public void Add(string globalName) => keywords.Add(globalName);

        // The keyword typed in full, or the only one it begins, ignoring case.
        internal string Match(string text)
        {
            var exact = keywords.FirstOrDefault(k => string.Equals(k, text, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            // Any unique prefix is taken here. AutoCAD instead takes the capital letters written
            // in a keyword as its short form.
            var started = keywords.Where(k => k.StartsWith(text, StringComparison.OrdinalIgnoreCase)).ToArray();
            return started.Length == 1 ? started[0] : null;
        }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AllowNone { get; set; }

        // "A B C" as given to the constructors that take the global keywords in one string.
        protected void AddKeywords(string globalKeywords)
        {
            foreach (var k in globalKeywords.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) Keywords.Add(k);
        }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    public class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords) { AddKeywords(globalKeywords); }
    }

    public class PromptEntityOptions : PromptOptions
    {
        private readonly List<KeyValuePair<Type, bool>> allowed = new List<KeyValuePair<Type, bool>>();

        public PromptEntityOptions(string message) : base(message) { }
        internal string RejectMessage { get; private set; } = "Invalid selection.";

        public void SetRejectMessage(string message) => RejectMessage = message;
        /// <summary>
        /// Nothing is checked in this stub. AutoCAD throws if SetRejectMessage was not called
        /// before AddAllowedClass.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch) => allowed.Add(new KeyValuePair<Type, bool>(type, exactMatch));

        internal bool Allows(Type type) => allowed.Count == 0 || allowed.Any(a => a.Value ? a.Key == type : a.Key.IsAssignableFrom(type));
    }

    public class PromptNestedEntityOptions : PromptOptions
    {
        public PromptNestedEntityOptions(string message) : base(message) { }
    }

    public class PromptSelectionOptions : PromptOptions
    {
        public PromptSelectionOptions() : base(null) { }
        public string MessageForAdding { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult) { Status = status; StringResult = stringResult; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value, string stringResult) : base(status, stringResult) { Value = value; }
        public Point3d Value { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value, string stringResult) : base(status, stringResult) { Value = value; }
        public double Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id, string stringResult) : base(status, stringResult) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public class PromptNestedEntityResult : PromptEntityResult
    {
        internal PromptNestedEntityResult(PromptStatus status, ObjectId id, string stringResult) : base(status, id, stringResult) { }
        /// <summary>From the picked entity to the world: it is picked directly, so nothing moves it.</summary>
        public Matrix3d Transform => Matrix3d.Identity;
    }

    public class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) : base(status, null) { Value = value; }
        public SelectionSet Value { get; }
    }

    public class SelectionSet
    {
        private readonly ObjectId[] ids;
        internal SelectionSet(IEnumerable<ObjectId> ids) { this.ids = ids.ToArray(); }
        public int Count => ids.Length;
        public ObjectId[] GetObjectIds() => ids.ToArray();
    }

    /// <summary>Keeps the entities whose type (group code 0) is one of the comma-separated names given.</summary>
    public class SelectionFilter
    {
        private readonly TypedValue[] values;
        public SelectionFilter(TypedValue[] value) { values = value; }

        /// <summary>
        /// Only group code 0 is tested in this stub, and entries with any other code let every
        /// entity pass. AutoCAD also filters on other codes, such as layer, and on the logical
        /// operators a filter may contain.
        /// </summary>
        internal bool Allows(Entity entity) => values.Where(v => v.TypeCode == (int)DxfCode.Start).All(v =>
            ((string)v.Value).Split(',').Any(name => string.Equals(name.Trim(), entity.DxfName, StringComparison.OrdinalIgnoreCase)));
    }

    public enum SamplerStatus { OK, NoChange, Cancel }

    [Flags]
    public enum UserInputControls { Accept3dCoordinates = 1 }

    public abstract class Jig
    {
        internal abstract SamplerStatus Sample(JigPrompts prompts);
    }

    /// <summary>A jig that draws its own preview; the host asks its sampler for the point.</summary>
    public abstract class DrawJig : Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        protected abstract bool WorldDraw(GraphicsInterface.WorldDraw draw);

        internal override SamplerStatus Sample(JigPrompts prompts)
        {
            var status = Sampler(prompts);
            if (status == SamplerStatus.OK) WorldDraw(new GraphicsInterface.WorldDraw());
            return status;
        }
    }

    public class JigPromptPointOptions : PromptOptions
    {
        public JigPromptPointOptions(string message) : base(message) { }
        public UserInputControls UserInputControls { get; set; }
    }

    public sealed class JigPrompts
    {
        private readonly Editor editor;
        internal PromptStatus Status = PromptStatus.OK;
        internal string Keyword;

        internal JigPrompts(Editor editor) { this.editor = editor; }

        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            var result = editor.GetPoint(options.Message);
            Status = result.Status;
            Keyword = result.StringResult;
            return result;
        }
    }
}
