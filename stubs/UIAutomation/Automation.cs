/*
 * Stand-in for Windows' UI Automation client (System.Windows.Automation), with only the members
 * UniversalIntegrator calls. Elements come from the control trees that stand-in programs
 * (stubs/PaymentDesk) publish in the desktop folder named by STANDIN_DESKTOP (default:
 * standin-desktop under the temp folder): <hwnd>.json per window, and one value file per control
 * that has a value. Values are read live and written back to those files.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace System.Windows.Automation
{
    public enum TreeScope { Element = 1, Children = 2, Descendants = 4, Subtree = 7 }

    public class AutomationProperty
    {
        internal readonly Func<AutomationElement, object> Read;
        internal AutomationProperty(Func<AutomationElement, object> read) { Read = read; }
    }

    public class AutomationPattern { }

    public abstract class Condition
    {
        internal abstract bool Matches(AutomationElement element);
    }

    public class PropertyCondition : Condition
    {
        private readonly AutomationProperty property;
        private readonly object value;
        public PropertyCondition(AutomationProperty property, object value) { this.property = property; this.value = value; }
        internal override bool Matches(AutomationElement element) => Equals(property.Read(element), value);
    }

    public class OrCondition : Condition
    {
        private readonly Condition[] conditions;
        public OrCondition(params Condition[] conditions) { this.conditions = conditions; }
        internal override bool Matches(AutomationElement element) => conditions.Any(c => c.Matches(element));
    }

    public class ControlType
    {
        public static readonly ControlType Button = new("Button"), Calendar = new("Calendar"), CheckBox = new("CheckBox"),
            ComboBox = new("ComboBox"), Custom = new("Custom"), DataGrid = new("DataGrid"), DataItem = new("DataItem"),
            Document = new("Document"), Edit = new("Edit"), Group = new("Group"), Header = new("Header"),
            HeaderItem = new("HeaderItem"), Hyperlink = new("Hyperlink"), Image = new("Image"), List = new("List"),
            ListItem = new("ListItem"), Menu = new("Menu"), MenuBar = new("MenuBar"), MenuItem = new("MenuItem"),
            Pane = new("Pane"), ProgressBar = new("ProgressBar"), RadioButton = new("RadioButton"),
            ScrollBar = new("ScrollBar"), Separator = new("Separator"), Slider = new("Slider"), Spinner = new("Spinner"),
            SplitButton = new("SplitButton"), StatusBar = new("StatusBar"), Tab = new("Tab"), TabItem = new("TabItem"),
            Table = new("Table"), Text = new("Text"), Thumb = new("Thumb"), TitleBar = new("TitleBar"),
            ToolBar = new("ToolBar"), ToolTip = new("ToolTip"), Tree = new("Tree"), TreeItem = new("TreeItem"),
            Window = new("Window");

        public string ProgrammaticName { get; }
        private ControlType(string name) { ProgrammaticName = "ControlType." + name; }

        internal static ControlType Named(string name) => (ControlType)typeof(ControlType).GetField(name)?.GetValue(null);
    }

    public class CacheRequest : IDisposable
    {
        /// <summary>
        /// Add ignores the property and Activate caches nothing, unlike UI Automation, which caches
        /// the requested properties for elements fetched while the request is active; here every
        /// property is read live from the files.
        /// </summary>
        public void Add(AutomationProperty property) { }
        public IDisposable Activate() => this;
        public void Dispose() { }
    }

    public class AutomationElementCollection : ReadOnlyCollection<AutomationElement>
    {
        internal AutomationElementCollection(IList<AutomationElement> elements) : base(elements) { }
    }

    /// <summary>
    /// Each lookup builds a new wrapper and Equals is not overridden, so two lookups of one control
    /// are not equal, unlike UI Automation, which compares runtime IDs.
    /// </summary>
    public class AutomationElement
    {
        public static readonly AutomationProperty NameProperty = new(e => e.Current.Name);
        public static readonly AutomationProperty AutomationIdProperty = new(e => e.Current.AutomationId);
        public static readonly AutomationProperty ControlTypeProperty = new(e => e.Current.ControlType);

        internal static string Desktop => Environment.GetEnvironmentVariable("STANDIN_DESKTOP")
            ?? Path.Combine(Path.GetTempPath(), "standin-desktop");

        private readonly JsonObject node;
        private readonly JsonObject window;

        private AutomationElement(JsonObject node, JsonObject window) { this.node = node; this.window = window; }

        public static AutomationElement FromHandle(IntPtr hwnd)
        {
            string file = Path.Combine(Desktop, hwnd + ".json");
            if (!File.Exists(file))
            {
                throw new ArgumentException("No window with handle " + hwnd);
            }
            JsonObject window = JsonNode.Parse(File.ReadAllText(file)).AsObject();
            return new AutomationElement(window, window);
        }

        public AutomationElementInformation Current => new AutomationElementInformation(this);

        internal string Text(string key) => (string)node[key] ?? "";

        internal string ValueFile => node["ValueFile"] is JsonNode file ? Path.Combine(Desktop, (string)file) : null;

        internal AutomationElement LabeledBy => (string)node["LabeledBy"] is string id
            ? Below(new AutomationElement(window, window), TreeScope.Descendants).FirstOrDefault(e => e.Text("AutomationId") == id)
            : null;

        /// <summary>
        /// Never yields the starting element itself, so Subtree acts like Descendants here, unlike
        /// UI Automation, where a scope with the Element flag also tests the element the search
        /// starts from.
        /// </summary>
        private static IEnumerable<AutomationElement> Below(AutomationElement element, TreeScope scope)
        {
            foreach (JsonNode child in element.node["Children"]?.AsArray() ?? new JsonArray())
            {
                AutomationElement found = new AutomationElement(child.AsObject(), element.window);
                yield return found;
                if (scope.HasFlag(TreeScope.Descendants))
                {
                    foreach (AutomationElement deeper in Below(found, scope))
                    {
                        yield return deeper;
                    }
                }
            }
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition) =>
            new AutomationElementCollection(Below(this, scope).Where(condition.Matches).ToList());

        public AutomationElement FindFirst(TreeScope scope, Condition condition) =>
            Below(this, scope).FirstOrDefault(condition.Matches);

        /// <summary>
        /// Only ValuePattern is offered, and only for a control with a value file; any other
        /// pattern gives false even where UI Automation would support it.
        /// </summary>
        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            patternObject = pattern == ValuePattern.Pattern && ValueFile is string file ? new ValuePattern(file) : null;
            return patternObject != null;
        }
    }

    public struct AutomationElementInformation
    {
        private readonly AutomationElement element;
        internal AutomationElementInformation(AutomationElement element) { this.element = element; }
        public string AutomationId => element.Text("AutomationId");
        public string ClassName => element.Text("ClassName");
        public string Name => element.Text("Name");
        public ControlType ControlType => ControlType.Named(element.Text("ControlType"));
        public AutomationElement LabeledBy => element.LabeledBy;
    }

    public class ValuePattern
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern();

        private readonly string file;
        internal ValuePattern(string file) { this.file = file; }

        public ValuePatternInformation Current => new ValuePatternInformation(File.ReadAllText(file));

        /// <summary>
        /// Writes through a temporary file and a rename, so a reader never sees a half-written
        /// value and writes to different fields never touch each other.
        /// </summary>
        public void SetValue(string value)
        {
            ArgumentNullException.ThrowIfNull(value);
            if (!File.Exists(file))
            {
                throw new InvalidOperationException("The element is no longer available.");
            }
            string temp = file + "." + Guid.NewGuid() + ".tmp";
            File.WriteAllText(temp, value);
            File.Move(temp, file, true);
        }

        public struct ValuePatternInformation
        {
            internal ValuePatternInformation(string value) { Value = value; }
            public string Value { get; }
        }
    }
}
