/*
 * Checks that the shipped translation file has a usable text for every text id that the view-model
 * and dialog sources pass to GEx or FormatString, with as many arguments as the call site gives.
 * The test walks up from the output folder to the source tree, copies DentalCAM.txd into the
 * folder Language loads from, loads it and selects language 2. It then scans every .cs file of the
 * two source parts with one regular expression. Each call's first argument becomes a numeric id, a
 * string id or an LI member's value. The test counts the call's remaining arguments and formats
 * the text with that many placeholders. An empty result or one starting with "!R" is recorded with
 * its file and line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DentalCAM.Localization;
using Xunit;

namespace DentalCAM.Tests.Helper
{
    // Runs alone: LoadTranslationFile clears and refills TxLib's one dictionary.
    [CollectionDefinition(nameof(ShippedDictionaryTests), DisableParallelization = true)]
    public class ShippedDictionaryCollection { }

    /// <summary>
    /// This is the only class in the collection declared above, and that collection is not run in
    /// parallel with other collections.
    /// </summary>
    [Collection(nameof(ShippedDictionaryTests))]
    public class ShippedDictionaryTests
    {
        /// <summary>
        /// Group 1 catches a numeric literal id, group 2 a string literal id, and group 3 the
        /// member name of a cast Language.LI value. The match ends right after that first argument,
        /// which is where CountArguments starts. Example: "FormatString(900042, a, b)" matches with
        /// group 1 = "900042".
        /// </summary>
        private static readonly Regex TextCall = new Regex(@"\b(?:GEx|FormatString)\(\s*(?:(\d+)|""([^""]*)""|\(int\)\s*Language\.LI\.(\w+))");

        [Fact]
        public void EveryTextIdTheCodeUsesHasATextForItsArguments()
        {
            string root = AppContext.BaseDirectory;
            // Climbs one folder at a time until it finds the folder that holds
            // DentalCAM.Helper/translations. The source parts below are read relative to that
            // root.
            while (!Directory.Exists(Path.Combine(root, "DentalCAM.Helper", "translations")))
            {
                root = Path.GetDirectoryName(root);
            }
            string folder = Path.Combine(Language.GetDentalCAMPath(), "translations");
            Directory.CreateDirectory(folder);
            // Overwrites any earlier copy, so the loaded dictionary is the checked-in file.
            File.Copy(Path.Combine(root, "DentalCAM.Helper", "translations", "DentalCAM.txd"), Path.Combine(folder, "DentalCAM.txd"), true);
            Language.LoadTranslationFile();
            Language.SelectLanguage(2);

            Dictionary<string, int> li = TextIndexes(Path.Combine(root, "DentalCAM.ViewModels", "src", "Module", "Language.cs"));
            var missing = new List<string>();
            int numericCalls = 0;
            foreach (string file in new[] { "DentalCAM.ViewModels", "DentalCAM.Views.Dialogs.NewUI" }
                .SelectMany(part => Directory.EnumerateFiles(Path.Combine(root, part, "src"), "*.cs", SearchOption.AllDirectories)))
            {
                string code = File.ReadAllText(file);
                foreach (Match call in TextCall.Matches(code))
                {
                    object key;
                    if (call.Groups[1].Success)
                    {
                        key = int.Parse(call.Groups[1].Value);
                        numericCalls++;
                    }
                    else if (call.Groups[2].Success)
                    {
                        key = call.Groups[2].Value;
                    }
                    else if (li.TryGetValue(call.Groups[3].Value, out int index))
                    {
                        key = index;
                    }
                    else
                    {
                        // Language.LI does not exist yet, so 009 does not compile without it.
                        continue;
                    }
                    int arguments = CountArguments(code, call.Index + call.Length);
                    // Every argument is "x". A text whose placeholder count differs from the
                    // call's argument count comes back as the "!R…: Error!" text that
                    // LanguageTests expects, and an unknown id comes back empty.
                    string text = Language.FormatString(key, Enumerable.Repeat("x", arguments).ToArray());
                    if (text == "" || text.StartsWith("!R"))
                    {
                        // The line number is the count of newlines before the match, plus one.
                        missing.Add($"{key} with {arguments} arguments ({Path.GetFileName(file)}:{code.Take(call.Index).Count(c => c == '\n') + 1})");
                    }
                }
            }

            // Guards against a scan that matched nothing, which would leave missing empty and let
            // the test pass without checking anything.
            Assert.True(numericCalls > 0);
            Assert.True(missing.Count == 0, string.Join(Environment.NewLine, missing));
        }

        // The members of the enum LI in Language.cs with their values (none while it does not exist).
        private static Dictionary<string, int> TextIndexes(string languageFile)
        {
            var indexes = new Dictionary<string, int>();
            // Captures the text between the braces of enum LI. Without such an enum the match
            // fails, its group is empty, and the dictionary stays empty.
            Match body = Regex.Match(File.ReadAllText(languageFile), @"enum\s+LI\b[^{]*\{([^}]*)\}");
            int value = 0;
            foreach (Match member in Regex.Matches(body.Groups[1].Value, @"(\w+)\s*(?:=\s*(\d+))?\s*(?:,|$)"))
            {
                // A member with an explicit value resets the counter; the others take the previous
                // value plus one. Example: "A, B = 5, C" gives 0, 5, 6.
                value = member.Groups[2].Success ? int.Parse(member.Groups[2].Value) : value;
                indexes[member.Groups[1].Value] = value++;
            }
            return indexes;
        }

        // The number of arguments after the first, up to the call's closing parenthesis.
        private static int CountArguments(string code, int i)
        {
            // depth counts brackets opened inside the call. The call's own closing parenthesis
            // takes depth to -1 and ends the loop. Commas at depth 0 separate arguments, so "7, a,
            // f(b, c))" gives 2.
            int depth = 0, arguments = 0;
            for (; depth >= 0; i++)
            {
                char c = code[i];
                if (c == '"' || c == '\'')
                {
                    // Skips string and char literals, so commas or brackets inside them are not
                    // counted. A verbatim string (after @) ends only at a quote that is not
                    // doubled, and the condition steps over each doubled pair. In other literals a
                    // backslash skips the escaped character.
                    bool verbatim = c == '"' && code[i - 1] == '@';
                    for (i++; code[i] != c || (verbatim && code[i + 1] == '"' && ++i > 0); i++)
                    {
                        if (!verbatim && code[i] == '\\')
                        {
                            i++;
                        }
                    }
                }
                else if (c == '(' || c == '[' || c == '{')
                {
                    depth++;
                }
                else if (c == ')' || c == ']' || c == '}')
                {
                    depth--;
                }
                else if (c == ',' && depth == 0)
                {
                    arguments++;
                }
            }
            return arguments;
        }
    }
}
