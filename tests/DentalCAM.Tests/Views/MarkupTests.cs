/*
 * Pairs each XAML view that has an x:Class with the C# files holding the rest of that partial
 * class, then checks handlers and element names the code-behind uses against the markup, and
 * resource keys and image paths against the dictionaries and files that hold them. The C# is
 * matched with regular expressions, after comments, preprocessor lines and string contents are
 * stripped so words inside them are not read as names. Paths start from the folder holding the
 * solution file above the test output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

namespace DentalCAM.Tests.Views
{
    /// <summary>
    /// Reads 006's XAML and C# as text (WPF does not run here) and checks that what one side names the other holds.
    /// </summary>
    public class MarkupTests
    {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        /// <summary>
        /// Static fields initialize in textual order, so Root must come before Src and Dictionary,
        /// which build on it.
        /// </summary>
        private static readonly string Root = FindRoot();
        internal static readonly string Src = Path.Combine(Root, "DentalCAM.Views.Dialogs.NewUI", "src");
        private static readonly string Dictionary = Path.Combine(Src, "Themes", "Styles.xaml");

        /// <summary>
        /// "Handler" or any name ending in one of these words, e.g. Click or SelectionChanged;
        /// IsChecked matches too, which is why True and False values are excluded below.
        /// </summary>
        private static readonly Regex EventAttribute = new Regex(@"^(Handler|\w*(Click|Loaded|Changed|Down|Up|Move|Wheel|Opened|Closing|Rendered|Deactivated|Checked|Over|Drop|Enter|Input|Feedback))$");
        private static readonly Regex Identifier = new Regex(@"^[A-Za-z_]\w*$");
        /// <summary>
        /// Lower-case words the name-use pattern can pick up that are never element names.
        /// </summary>
        private static readonly string[] Keywords = { "this", "base", "value", "string", "object", "int", "bool", "byte", "char", "double", "float", "short", "long", "var", "new", "null", "true", "false", "typeof", "nameof", "return", "default", "sizeof" };

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "DentalCAM.sln")))
                dir = dir.Parent;
            return dir.FullName;
        }

        private static string StripComments(string code)
        {
            // Singleline lets a block comment span lines; Multiline lets ^ match at each line
            // start for preprocessor lines.
            code = Regex.Replace(code, @"/\*.*?\*/|//[^\n]*|^\s*#[^\n]*", "", RegexOptions.Singleline | RegexOptions.Multiline);
            // Verbatim, regular and interpolated strings and char literals all become "", so words
            // in text are not taken for names.
            return Regex.Replace(code, @"@""(""""|[^""])*""|\$?""(\\.|[^""\\\n])*""|'(\\.|[^'\\])'", "\"\"");
        }

        /// <summary>The XAML files with x:Class and the C# files that hold the rest of that class.</summary>
        private static IEnumerable<(string Xaml, XDocument Doc, string Code)> Views()
        {
            var code = Directory.GetFiles(Src, "*.cs", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllText);
            foreach (string file in Directory.GetFiles(Src, "*.xaml", SearchOption.AllDirectories))
            {
                XDocument doc = XDocument.Load(file);
                string cls = (string)doc.Root.Attribute(X + "Class");
                if (cls == null)
                    continue;
                int dot = cls.LastIndexOf('.');
                // x:Class "A.B.JobView" matches files declaring namespace A.B and partial class
                // JobView; their texts are joined.
                var partners = code.Where(c => Regex.IsMatch(c.Value, @"namespace\s+" + Regex.Escape(cls.Substring(0, dot)) + @"\b")
                    && Regex.IsMatch(c.Value, @"partial\s+class\s+" + cls.Substring(dot + 1) + @"\b")).ToList();
                // The assert runs as the caller enumerates, failing at the first view without
                // code-behind.
                Assert.True(partners.Count > 0, $"{file}: no code-behind for {cls}");
                yield return (file, doc, string.Concat(partners.Select(p => p.Value)));
            }
        }

        [Fact]
        public void NamesAndHandlersOfTheCodeBehindAreInTheMarkup()
        {
            var missing = new List<string>();
            foreach (var (xaml, doc, codeBehind) in Views())
            {
                string code = StripComments(codeBehind);
                var elements = doc.Descendants().ToList();
                var names = elements.SelectMany(e => e.Attributes().Where(a => a.Name == X + "Name" || a.Name == "Name")).Select(a => a.Value).ToHashSet();

                // every handler the markup names is a method of the class
                foreach (var attribute in elements.SelectMany(e => e.Attributes()))
                {
                    // Only unqualified attributes with an identifier value count, so binding
                    // expressions are not mistaken for handlers.
                    if (attribute.Name.Namespace == XNamespace.None && EventAttribute.IsMatch(attribute.Name.LocalName)
                        && Identifier.IsMatch(attribute.Value) && attribute.Value != "True" && attribute.Value != "False"
                        && !Regex.IsMatch(code, @"\bvoid\s+" + attribute.Value + @"\s*\("))
                        missing.Add($"{xaml}: handler {attribute.Value}");
                }

                // every element name the code uses (lower-case identifiers it reads but declares nowhere) is in the markup
                var declared = Regex.Matches(code, @"(?<=[\w>\]?]\s+@?)([a-z_]\w*)\b").Select(m => m.Groups[1].Value)
                    .Concat(Regex.Matches(code, @"\(([\w\s,]*)\)\s*=>|\b([a-z_]\w*)\s*=>").SelectMany(m => (m.Groups[1].Value + "," + m.Groups[2].Value).Split(',')).Select(s => s.Trim()))
                    .ToHashSet();
                // A use is a lower-case identifier not after a word character, dot or @ and
                // followed by . , ) or ], e.g. okButton in okButton.IsEnabled.
                foreach (Match use in Regex.Matches(code, @"(?<![\w.@])([a-z_]\w*)(?=\s*[.,)\]])"))
                {
                    string name = use.Groups[1].Value;
                    if (!declared.Contains(name) && !Keywords.Contains(name) && !names.Contains(name))
                        missing.Add($"{xaml}: x:Name {name}");
                }
            }
            Assert.True(missing.Count == 0, string.Join("\n", missing.Distinct()));
        }

        [Fact]
        public void ResourceKeysAndImagesTheViewsLoadExist()
        {
            XDocument dictionary = XDocument.Load(Dictionary);
            // Keyless styles count by TargetType normalized to {x:Type Name}: both
            // TargetType="Button" and TargetType="{x:Type Button}" give {x:Type Button}, the form
            // a reference uses.
            var shared = dictionary.Root.Elements().Select(e => (string)e.Attribute(X + "Key") ?? "{x:Type " + ((string)e.Attribute("TargetType")).Replace("{x:Type ", "").TrimEnd('}') + "}").ToHashSet();
            var missing = new List<string>();

            foreach (var (xaml, doc, code) in Views())
            {
                var local = doc.Descendants().Select(e => (string)e.Attribute(X + "Key")).Where(k => k != null).ToHashSet();
                // Static and dynamic references from the raw text; a key is either a whole {x:Type
                // ...} or one token.
                var keys = Regex.Matches(File.ReadAllText(xaml), @"\{(?:Static|Dynamic)Resource\s+(\{x:Type [^}]+\}|[^}\s]+)\}").Select(m => m.Groups[1].Value);
                foreach (string key in keys.Concat(Regex.Matches(code, @"FindResource\(""([^""]+)""\)").Select(m => m.Groups[1].Value)))
                    if (!local.Contains(key) && !shared.Contains(key))
                        missing.Add($"{xaml}: resource {key}");
            }
            // the dictionary's own look-ups and the view models' Application.Current.FindResource
            string viewModels = string.Concat(Directory.GetFiles(Path.Combine(Root, "DentalCAM.ViewModels", "src"), "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText));
            // Only one of the two groups matches, so concatenating them gives the key.
            foreach (Match m in Regex.Matches(viewModels + File.ReadAllText(Dictionary), @"FindResource\(""([^""]+)""\)|\{StaticResource\s+([^}\s]+)\}"))
                if (!shared.Contains(m.Groups[1].Value + m.Groups[2].Value))
                    missing.Add($"resource {m.Groups[1].Value}{m.Groups[2].Value}");

            // images loaded by address: a placeholder under 006's Resources/Images (the App carries them)
            string allCode = viewModels + string.Concat(Directory.GetFiles(Src, "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText));
            // Image string literals, with or without the pack application prefix, must exist as
            // files under Src.
            foreach (Match m in Regex.Matches(allCode, @"""(?:pack://application:,,,)?/(Resources/Images/[^""]+)"""))
                if (!File.Exists(Path.Combine(Src, m.Groups[1].Value)))
                    missing.Add($"image {m.Groups[1].Value}");

            Assert.True(missing.Count == 0, string.Join("\n", missing.Distinct()));
        }
    }
}
