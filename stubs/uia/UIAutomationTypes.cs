// Stand-in for UIAutomationTypes.dll (version 4.0.0.0), the half of .NET Framework's UI Automation
// client that holds the identifier types: AutomationIdentifier and its kinds (patterns,
// properties, text attributes, control types) and the *Identifiers classes.
// Why: Mono has no UI Automation, yet Fenlator is compiled against the net48 reference
// assemblies and its FocusProbe (src/Core.cs) binds to these types at run time. Each type sits in
// the namespace the reference assembly gives it, and only the members the app's callers use (plus
// what the UIAutomationClient stand-in needs) are here. Ids and programmatic names are the
// documented UI Automation ones. Built by stubs/uia/build.sh into stubs/bin; loaded by Mono
// through MONO_PATH.
using System;
using System.Collections.Generic;
using System.Reflection;

[assembly: AssemblyTitle("UIAutomationTypes stand-in for Mono")]
[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows.Automation
{
    public class AutomationIdentifier : IComparable
    {
        static readonly Dictionary<int, AutomationIdentifier> byId = new Dictionary<int, AutomationIdentifier>();
        readonly int id;
        readonly string name;

        internal AutomationIdentifier(int id, string programmaticName)
        {
            this.id = id; name = programmaticName;
            lock (byId) byId[id] = this;
        }

        public int Id { get { return id; } }
        public string ProgrammaticName { get { return name; } }
        public override bool Equals(object obj) { return ReferenceEquals(this, obj); }
        public override int GetHashCode() { return id; }
        public int CompareTo(object obj) { return id.CompareTo(((AutomationIdentifier)obj).id); }
        public override string ToString() { return name; }

        internal static T Lookup<T>(int id) where T : AutomationIdentifier
        {
            // The identifiers register themselves as their holders' static fields are set; touch
            // each holder once so a lookup also finds the ones nobody has used yet.
            GC.KeepAlive(ControlType.Button); GC.KeepAlive(AutomationElementIdentifiers.IsTextPatternAvailableProperty);
            GC.KeepAlive(ValuePatternIdentifiers.Pattern); GC.KeepAlive(TextPatternIdentifiers.Pattern);
            AutomationIdentifier a;
            lock (byId) byId.TryGetValue(id, out a);
            return a as T;
        }
    }

    public class AutomationPattern : AutomationIdentifier
    {
        internal AutomationPattern(int id, string programmaticName) : base(id, programmaticName) { }
        public static AutomationPattern LookupById(int id) { return Lookup<AutomationPattern>(id); }
    }

    public class AutomationProperty : AutomationIdentifier
    {
        internal AutomationProperty(int id, string programmaticName) : base(id, programmaticName) { }
        public static AutomationProperty LookupById(int id) { return Lookup<AutomationProperty>(id); }
    }

    public class AutomationTextAttribute : AutomationIdentifier
    {
        internal AutomationTextAttribute(int id, string programmaticName) : base(id, programmaticName) { }
        public static AutomationTextAttribute LookupById(int id) { return Lookup<AutomationTextAttribute>(id); }
    }

    // Only the control types FocusProbe compares against. Each is a single instance, so the app's
    // `ctype == ControlType.Edit` (a reference comparison) works.
    public class ControlType : AutomationIdentifier
    {
        ControlType(int id, string shortName) : base(id, "ControlType." + shortName) { }
        public static ControlType LookupById(int id) { return Lookup<ControlType>(id); }

        public static readonly ControlType Button = new ControlType(50000, "Button");
        public static readonly ControlType Edit = new ControlType(50004, "Edit");
        public static readonly ControlType Hyperlink = new ControlType(50005, "Hyperlink");
        public static readonly ControlType Image = new ControlType(50006, "Image");
        public static readonly ControlType ListItem = new ControlType(50007, "ListItem");
        public static readonly ControlType List = new ControlType(50008, "List");
        public static readonly ControlType MenuItem = new ControlType(50011, "MenuItem");
        public static readonly ControlType Text = new ControlType(50020, "Text");
        public static readonly ControlType TreeItem = new ControlType(50024, "TreeItem");
        public static readonly ControlType DataItem = new ControlType(50029, "DataItem");
        public static readonly ControlType Document = new ControlType(50030, "Document");
    }

    public static class AutomationElementIdentifiers
    {
        public static readonly AutomationProperty IsTextPatternAvailableProperty =
            new AutomationProperty(30040, "AutomationElementIdentifiers.IsTextPatternAvailableProperty");
        public static readonly AutomationProperty IsValuePatternAvailableProperty =
            new AutomationProperty(30043, "AutomationElementIdentifiers.IsValuePatternAvailableProperty");
    }

    public static class ValuePatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10002, "ValuePatternIdentifiers.Pattern");
    }

    public static class TextPatternIdentifiers
    {
        public static readonly AutomationPattern Pattern = new AutomationPattern(10014, "TextPatternIdentifiers.Pattern");
        public static readonly AutomationTextAttribute IsReadOnlyAttribute =
            new AutomationTextAttribute(40015, "TextPatternIdentifiers.IsReadOnlyAttribute");
    }
}
