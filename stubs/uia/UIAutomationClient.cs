// Stand-in for UIAutomationClient.dll (version 4.0.0.0), .NET Framework's UI Automation client.
// Why: Mono has no UI Automation, yet Fenlator is compiled against the net48 reference
// assemblies and its FocusProbe (src/Core.cs) asks UI Automation what has the keyboard focus.
// Here the focused element comes from the Win32 desktop stand-in's folder instead of a real
// desktop: $WIN32_STUB_DIR/focus says what the foreground app has focused
//   edit  -> an Edit element with a writable ValuePattern (and a TextPattern that is not read-only)
//   text  -> a read-only Text element with no ValuePattern and no TextPattern
//   none, anything else, no file, variable unset -> FocusedElement is null
// and $WIN32_STUB_DIR/class, when present, is the element's ClassName. FrameworkId is "Win32".
// Only the members the app's callers use are here, each with the signature the reference
// assembly gives it (static fields stay fields, the *Information types stay structs, and
// AutomationElement keeps its == and != operators, which the compiled app calls). Built by
// stubs/uia/build.sh into stubs/bin; loaded by Mono through MONO_PATH.
using System;
using System.IO;
using System.Reflection;
using System.Windows.Automation.Text;

[assembly: AssemblyTitle("UIAutomationClient stand-in for Mono")]
[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation
{
    public sealed class AutomationElement
    {
        public static readonly object NotSupported = new object();
        public static readonly AutomationProperty IsTextPatternAvailableProperty = AutomationElementIdentifiers.IsTextPatternAvailableProperty;
        public static readonly AutomationProperty IsValuePatternAvailableProperty = AutomationElementIdentifiers.IsValuePatternAvailableProperty;

        internal readonly ControlType Type;
        internal readonly string ClassName;
        internal readonly bool ReadOnly;     // Edit: false; Text: true
        readonly bool hasValue, hasText;

        AutomationElement(ControlType type, string className)
        {
            Type = type; ClassName = className;
            ReadOnly = type != ControlType.Edit;
            hasValue = hasText = type == ControlType.Edit;
        }

        public static AutomationElement FocusedElement
        {
            get
            {
                string dir = Environment.GetEnvironmentVariable("WIN32_STUB_DIR");
                if (string.IsNullOrEmpty(dir)) return null;
                string kind = ReadWord(Path.Combine(dir, "focus"));
                ControlType type = kind == "edit" ? ControlType.Edit : kind == "text" ? ControlType.Text : null;
                if (type == null) return null;
                return new AutomationElement(type, ReadWord(Path.Combine(dir, "class"), false) ?? "");
            }
        }

        static string ReadWord(string path, bool lower = true)
        {
            try
            {
                if (!File.Exists(path)) return null;
                string s = File.ReadAllText(path).Trim();
                return lower ? s.ToLowerInvariant() : s;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        public AutomationElementInformation Current { get { return new AutomationElementInformation(this); } }

        public object GetCurrentPropertyValue(AutomationProperty property)
        {
            if (property == null) throw new ArgumentNullException("property");
            if (property == IsTextPatternAvailableProperty) return hasText;
            if (property == IsValuePatternAvailableProperty) return hasValue;
            return NotSupported;
        }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
        {
            if (pattern == null) throw new ArgumentNullException("pattern");
            patternObject = null;
            if (pattern == ValuePattern.Pattern && hasValue) patternObject = new ValuePattern(this);
            else if (pattern == TextPattern.Pattern && hasText) patternObject = new TextPattern(this);
            return patternObject != null;
        }

        public object GetCurrentPattern(AutomationPattern pattern)
        {
            object p;
            if (!TryGetCurrentPattern(pattern, out p)) throw new InvalidOperationException("Unsupported Pattern.");
            return p;
        }

        // Two elements read from the same focus state are the same element.
        public override bool Equals(object obj)
        {
            var o = obj as AutomationElement;
            return o != null && o.Type == Type && o.ClassName == ClassName;
        }
        public override int GetHashCode() { return Type.Id ^ ClassName.GetHashCode(); }
        public static bool operator ==(AutomationElement left, AutomationElement right)
        {
            if (ReferenceEquals(left, null)) return ReferenceEquals(right, null);
            return left.Equals(right);
        }
        public static bool operator !=(AutomationElement left, AutomationElement right) { return !(left == right); }

        public struct AutomationElementInformation
        {
            readonly AutomationElement _el;
            internal AutomationElementInformation(AutomationElement el) { _el = el; }
            public ControlType ControlType { get { return _el.Type; } }
            public string ClassName { get { return _el.ClassName; } }
            public string FrameworkId { get { return "Win32"; } }
            public bool IsKeyboardFocusable { get { return true; } }
        }
    }

    public class BasePattern
    {
        internal readonly AutomationElement Element;
        internal BasePattern(AutomationElement el) { Element = el; }
    }

    public class ValuePattern : BasePattern
    {
        public static readonly AutomationPattern Pattern = ValuePatternIdentifiers.Pattern;
        internal ValuePattern(AutomationElement el) : base(el) { }
        public ValuePatternInformation Current { get { return new ValuePatternInformation(Element); } }

        public struct ValuePatternInformation
        {
            readonly AutomationElement _el;
            internal ValuePatternInformation(AutomationElement el) { _el = el; }
            public bool IsReadOnly { get { return _el.ReadOnly; } }
        }
    }

    public class TextPattern : BasePattern
    {
        public static readonly AutomationPattern Pattern = TextPatternIdentifiers.Pattern;
        public static readonly AutomationTextAttribute IsReadOnlyAttribute = TextPatternIdentifiers.IsReadOnlyAttribute;
        internal TextPattern(AutomationElement el) : base(el) { }

        // The stand-in has no text, only a caret: the selection is one empty range.
        public TextPatternRange[] GetSelection() { return new[] { new TextPatternRange(this) }; }
        public TextPatternRange DocumentRange { get { return new TextPatternRange(this); } }
    }
}

namespace System.Windows.Automation.Text
{
    public class TextPatternRange
    {
        readonly TextPattern owner;
        internal TextPatternRange(TextPattern owner) { this.owner = owner; }

        public object GetAttributeValue(AutomationTextAttribute attribute)
        {
            if (attribute == null) throw new ArgumentNullException("attribute");
            if (attribute == TextPattern.IsReadOnlyAttribute) return owner.Element.ReadOnly;
            return AutomationElement.NotSupported;
        }
    }
}
