/*
 * Checks views without running WPF: one test walks each XAML element tree recursively, carrying
 * down the DataContext type, the item type of the nearest ItemsSource and whether it is inside a
 * template, and records binding paths that name no public member; the other matches code-behind
 * event handlers against the markup. Any lookup that cannot be followed yields the Unknown
 * sentinel, which silences the checks below it instead of cascading errors. The static tables of
 * self-made and expected view models are built once from all sources before any walk. Messages
 * gather in the instance's error list and are asserted together at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace DentalCAM.Tests.Views
{
    /// <summary>
    /// Reads 006's XAML (WPF does not run here) and checks each binding path against the public members of the view
    /// model that is the element's DataContext: from d:DataContext/d:DesignInstance, a DataContext object or binding (also
    /// with Source={x:Static}), a DataTemplate's DataType or the item type of its ItemsSource. DentalCAM.ViewModels is read as metadata only
    /// (MetadataLoadContext): its view models hold WPF value types and cannot be loaded here.
    /// </summary>
    public class BindingTests
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private static readonly XNamespace D = "http://schemas.microsoft.com/expression/blend/2008";
        /// <summary>
        /// The resolver sees the test output's DLLs and the runtime folder's, so core types such as
        /// System.Object resolve; types loaded this way are not runtime types, which is why IsA,
        /// ItemType and Check compare by FullName.
        /// </summary>
        private static readonly Assembly ViewModels = new MetadataLoadContext(new PathAssemblyResolver(
            Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Concat(Directory.GetFiles(Path.GetDirectoryName(typeof(object).Assembly.Location), "*.dll"))))
            .LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "DentalCAM.ViewModels.dll"));
        /// <summary>
        /// Sentinel for a type the walk cannot follow; it comes from the runtime, not from the
        /// metadata context that hands out view-model types.
        /// </summary>
        private static readonly Type Unknown = typeof(void);
        /// <summary>
        /// Entering any of these marks the subtree as a template and replaces the context, so a
        /// Style's or ControlTemplate's bindings do not inherit the surrounding view model.
        /// </summary>
        private static readonly string[] Templates = { "DataTemplate", "ControlTemplate", "ItemsPanelTemplate", "HierarchicalDataTemplate", "Style" };

        /// <summary>Views that make their own view model (constructor or root markup): bindings on their tag see that one.</summary>
        private static readonly Dictionary<string, string> OwnViewModels = Directory.GetFiles(MarkupTests.Src, "*.xaml*", SearchOption.AllDirectories)
            .Select(f => (View: Path.GetFileName(f).Split('.')[0], Match: Regex.Match(File.ReadAllText(f), @"\bDataContext\s*=\s*new\s+(\w+)\s*\(|<UserControl\.DataContext>\s*<\w+:(\w+)")))
            .Where(v => v.Match.Success).DistinctBy(v => v.View).ToDictionary(v => v.View, v => v.Match.Groups[1].Value + v.Match.Groups[2].Value);

        /// <summary>Views whose root names the view model they expect to inherit (d:DataContext).</summary>
        private static readonly Dictionary<string, XElement> Roots = XamlFiles().Select(f => XDocument.Load(f).Root)
            .Where(r => r.Attribute(D + "DataContext") != null).ToDictionary(r => ((string)r.Attribute(X + "Class")).Split('.').Last());

        private readonly List<string> errors = new List<string>();
        /// <summary>
        /// Relative path of the XAML being walked, set before each Walk so every message names its
        /// file.
        /// </summary>
        private string file;

        private static IEnumerable<string> XamlFiles() =>
            Directory.GetFiles(MarkupTests.Src, "*.xaml", SearchOption.AllDirectories);

        /// <summary>
        /// Splits "prefix:Name", looks the prefix up among the namespaces in scope and resolves
        /// only clr-namespace mappings; e.g. vm:Outer.Inner with vm mapped to
        /// clr-namespace:DentalCAM.ViewModels;assembly=... becomes
        /// DentalCAM.ViewModels.Outer+Inner, the reflection name of a nested type. Returns null for
        /// an unprefixed name, another namespace or a type the assembly lacks.
        /// </summary>
        private static Type Resolve(XElement scope, string qualifiedName)
        {
            string[] parts = qualifiedName.Trim().Split(':');
            if (parts.Length != 2)
                return null;
            string ns = scope.GetNamespaceOfPrefix(parts[0])?.NamespaceName ?? "";
            Match clr = Regex.Match(ns, @"^clr-namespace:([\w.]+)");
            return clr.Success ? ViewModels.GetType(clr.Groups[1].Value + "." + parts[1].Replace('.', '+')) : null;
        }

        /// <summary>The type a markup value names: {d:DesignInstance [Type=]vm:X}, {x:Type vm:X} or {x:Static vm:X.Member}.</summary>
        private Type TypeOf(XElement scope, string value)
        {
            // m takes the type of DesignInstance or x:Type, with or without Type=; s takes
            // x:Static Class.Member and yields that static property's type, e.g. {x:Static
            // vm:Hub.Instance} gives the type of Hub.Instance.
            Match m = Regex.Match(value, @"^\{(?:d:DesignInstance|x:Type)\s+(?:Type=)?([\w:.]+)");
            Match s = Regex.Match(value, @"^\{x:Static\s+([\w:]+)\.(\w+)\}");
            Type type = m.Success ? Resolve(scope, m.Groups[1].Value) : s.Success ? Member(Resolve(scope, s.Groups[1].Value), s.Groups[2].Value) : null;
            // An unresolved name is reported once here and Unknown returned, so the bindings
            // beneath are skipped rather than each reported.
            if (type == null)
                errors.Add($"{file}: no view model type for {value}");
            return type ?? Unknown;
        }

        private static PropertyInfo Property(Type type, string name) =>
            type?.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy);

        private static Type Member(Type type, string name)
        {
            // Null means the property is missing, which Check reports; Unknown means its type
            // could not be loaded.
            try { return Property(type, name)?.PropertyType; }
            catch (Exception e) when (e is FileNotFoundException || e is TypeLoadException) { return Unknown; } // a WPF type: not followed
        }

        /// <summary>Targets that bind two-way unless told otherwise: their source needs a public setter.</summary>
        private static bool TwoWay(XElement element, XAttribute attribute) =>
            !Regex.IsMatch(attribute.Value, @"Mode\s*=\s*OneWay\b") && (Regex.IsMatch(attribute.Value, @"Mode\s*=\s*(TwoWay|OneWayToSource)")
            || new[] { "IsChecked", "SelectedIndex", "SelectedItem", "SelectedValue", "IsOpen", "IsExpanded", "IsDropDownOpen", "ActiveStepIndex" }.Contains(attribute.Name.LocalName)
            || (attribute.Name.LocalName == "Text" && (element.Name.LocalName == "TextBox" || element.Name.LocalName == "ComboBox"))
            || (attribute.Name.LocalName == "Value" && element.Name.LocalName == "Slider"));

        /// <summary>The path of a plain {Binding}, null for bindings to elements, sources or multi-bindings.</summary>
        private static string PathOf(string value)
        {
            Match m = Regex.Match(value, @"^\{Binding\s*(.*)\}$", RegexOptions.Singleline);
            // Bindings with their own source do not read the DataContext, so they are skipped.
            if (!m.Success || Regex.IsMatch(m.Groups[1].Value, @"\b(ElementName|RelativeSource|Source)\s*="))
                return null;
            string first = m.Groups[1].Value.Split(',')[0].Trim();
            Match path = Regex.Match(m.Groups[1].Value, @"\bPath\s*=\s*([^,}]+)");
            // An explicit Path= wins; otherwise the first positional argument, unless it is itself
            // a named one. E.g. {Binding Name, Mode=TwoWay} gives Name, while {Binding
            // Mode=OneWay} and {Binding} give the empty path.
            return path.Success ? path.Groups[1].Value.Trim() : first.Contains('=') ? "" : first;
        }

        /// <summary>Follows a path member by member; an unknown or WPF type ends the check. Returns the last type.</summary>
        private Type Check(Type context, string path, XElement element, bool writes = false)
        {
            string[] parts = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                // The walk stops silently where names cannot be followed: unknown types, object,
                // interfaces, attached properties in parentheses and indexers.
                if (context == Unknown || context.FullName == "System.Object" || context.IsInterface || part.StartsWith("(") || part.Contains('['))
                    return Unknown;
                Type next = Member(context, part);
                if (next == null)
                {
                    errors.Add($"{file}: <{element.Name.LocalName}> binds {path}, but {context.Name} has no public {part}");
                    return Unknown;
                }
                // Only the final segment of a two-way path must be settable; the ones before it
                // are only read.
                if (writes && part == parts[^1] && Property(context, part).SetMethod?.IsPublic != true)
                    errors.Add($"{file}: <{element.Name.LocalName}> binds {path} two-way, but {context.Name}.{part} has no public setter");
                context = next;
            }
            return context;
        }

        /// <summary>
        /// Walks the base-type chain by FullName; interfaces are not considered, and reaching null
        /// means no match.
        /// </summary>
        private static bool IsA(Type type, Type expected) =>
            type != null && (type.FullName == expected.FullName || IsA(type.BaseType, expected));

        /// <summary>
        /// Takes T from an IEnumerable&lt;T&gt; the collection implements or is, e.g.
        /// ObservableCollection&lt;Job&gt; gives Job; a non-generic collection gives Unknown.
        /// </summary>
        private static Type ItemType(Type collection) =>
            collection == Unknown ? Unknown : collection.GetInterfaces().Append(collection)
                .FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition().FullName == "System.Collections.Generic.IEnumerable`1")?.GetGenericArguments()[0] ?? Unknown;

        /// <summary>
        /// context is the DataContext type in force, items the item type a DataTemplate here would
        /// receive, inTemplate whether an ancestor is a template. Each element settles its own
        /// context, checks its binding attributes, then hands context and item type to its
        /// children.
        /// </summary>
        private void Walk(XElement element, Type context, Type items, bool inTemplate)
        {
            string name = element.Name.LocalName;
            if (Templates.Contains(name))
            {
                inTemplate = true;
                XAttribute dataType = element.Attribute("DataType");
                // A DataTemplate without DataType takes the item type handed down;
                // ControlTemplate, ItemsPanelTemplate and Style get Unknown.
                context = dataType != null ? TypeOf(element, dataType.Value) : name.EndsWith("DataTemplate") ? items : Unknown;
            }

            // this element's own DataContext
            XAttribute design = element.Attribute(D + "DataContext");
            XAttribute dataContext = element.Attribute("DataContext");
            XElement contextObject = element.Element(element.Name + ".DataContext")?.Elements().FirstOrDefault();
            // Children of a .DataContext property element describe this element's DataContext, so
            // they bind against the context from before it.
            Type parent = context;
            // The first branch that applies wins, in this order: a hosted view that makes its own
            // view model, d:DataContext, an object inside .DataContext, a binding with an x:Static
            // source, a plain binding relative to the current context, x:Static, and a
            // StaticResource found by x:Key anywhere in the same document.
            if (OwnViewModels.TryGetValue(name, out string own) && element.Name.NamespaceName.StartsWith("clr-namespace:DentalCAM.Views"))
                context = ViewModels.GetType("DentalCAM.ViewModels." + own);
            else if (design != null)
                context = TypeOf(element, design.Value);
            else if (contextObject != null)
                context = Resolve(element, element.GetPrefixOfNamespace(contextObject.Name.Namespace) + ":" + contextObject.Name.LocalName) ?? Unknown;
            else if (dataContext != null && Regex.Match(dataContext.Value, @"^\{Binding\s+([\w.]+),\s*Source=(\{x:Static\s+[\w:.]+\})\}$") is Match b && b.Success)
                context = Check(TypeOf(element, b.Groups[2].Value), b.Groups[1].Value, element);
            else if (dataContext != null && dataContext.Value.StartsWith("{Binding"))
                context = PathOf(dataContext.Value) is string p ? Check(context, p, element) : Unknown;
            else if (dataContext != null && dataContext.Value.StartsWith("{x:Static"))
                context = TypeOf(element, dataContext.Value);
            else if (dataContext != null && Regex.Match(dataContext.Value, @"^\{StaticResource\s+(\w+)\}$") is Match r && r.Success)
                context = element.Document.Descendants().FirstOrDefault(e => (string)e.Attribute(X + "Key") == r.Groups[1].Value) is XElement res
                    && Resolve(res, res.GetPrefixOfNamespace(res.Name.Namespace) + ":" + res.Name.LocalName) is Type t ? t : Unknown;

            // a hosted view gets the view model its own markup expects
            if (!OwnViewModels.ContainsKey(name) && Roots.TryGetValue(name, out XElement view) && context != Unknown
                && element.Name.NamespaceName.StartsWith("clr-namespace:DentalCAM.Views")
                && TypeOf(view, view.Attribute(D + "DataContext").Value) is Type expected && !IsA(context, expected))
                errors.Add($"{file}: <{name}> gets a {context.Name}, but its markup expects a {expected.Name}");

            foreach (XAttribute attribute in element.Attributes().Where(a => a.Name != "DataContext" && a.Value.StartsWith("{Binding")))
            {
                string path = PathOf(attribute.Value);
                // An empty path or "." binds the whole DataContext, so there is no member to
                // check.
                if (path == null || path == "" || path == ".")
                    continue;
                // the DataContext attribute is resolved above; a property element like ItemsSource checks against the parent
                Type type = context;
                // Inside templates an Unknown context is expected, so only outside them is it an
                // error.
                if (type == Unknown && !inTemplate)
                    errors.Add($"{file}: <{name}> binds {path} with no DataContext type known");
                Check(type, path, element, TwoWay(element, attribute));
            }

            XAttribute source = element.Attribute("ItemsSource");
            // The ItemsSource path is followed again here to get the collection's item type.
            Type itemType = source != null && PathOf(source.Value) is string sp && sp != "" ? ItemType(Check(context, sp, new XElement("x")))
                : name.Contains('.') ? items : Unknown; // a property element (X.ItemTemplate) hands on its owner's item type
            foreach (XElement child in element.Elements())
            {
                bool property = child.Name.LocalName.Contains('.');
                // Ordinary children get Unknown as item type, so a DataTemplate nested deeper does
                // not take an unrelated one. E.g. <ListBox ItemsSource="{Binding
                // Jobs}"><ListBox.ItemTemplate><DataTemplate> gives the template the item type of
                // Jobs.
                Walk(child, property && child.Name.LocalName.EndsWith(".DataContext") ? parent : context, property || name.Contains('.') ? itemType : Unknown, inTemplate);
            }
        }

        [Fact]
        public void EveryBindingPathNamesAPublicMemberOfItsViewModel()
        {
            // Counts views that name a DataContext in any form; the floor of 25 keeps the test
            // from passing because the walk found no view models.
            int checkedFiles = 0;
            foreach (string xaml in XamlFiles())
            {
                file = Path.GetRelativePath(MarkupTests.Src, xaml);
                XDocument doc = XDocument.Load(xaml);
                if (doc.Descendants().Any(e => e.Attribute(D + "DataContext") != null || e.Attribute("DataContext") != null || e.Name.LocalName.EndsWith(".DataContext")))
                    checkedFiles++;
                Walk(doc.Root, Unknown, Unknown, false);
            }
            Assert.True(errors.Count == 0, string.Join("\n", errors.Distinct()));
            Assert.True(checkedFiles >= 25, $"only {checkedFiles} views name their view model");
        }

        [Fact]
        public void EveryEventHandlerOfTheCodeBehindIsWired()
        {
            var unwired = new List<string>();
            string allXaml = string.Concat(XamlFiles().Select(File.ReadAllText));
            foreach (string cs in Directory.GetFiles(MarkupTests.Src, "*.cs", SearchOption.AllDirectories))
            {
                string code = File.ReadAllText(cs);
                foreach (Match m in Regex.Matches(code, @"\bvoid\s+(\w+)\s*\(\s*object\s+\w+\s*,\s*[\w.<>]+\s+\w+\s*\)"))
                {
                    string handler = m.Groups[1].Value;
                    // A handler counts as wired if some XAML attribute has its name as the whole
                    // value, or if the name occurs at least twice in its file: the declaration
                    // plus, e.g., a += subscription.
                    if (!Regex.IsMatch(allXaml, "=\"" + handler + "\"") && Regex.Matches(code, @"\b" + handler + @"\b").Count < 2)
                        unwired.Add($"{Path.GetFileName(cs)}: {handler}");
                }
            }
            Assert.True(unwired.Count == 0, "handlers nothing wires:\n" + string.Join("\n", unwired));
        }
    }
}
