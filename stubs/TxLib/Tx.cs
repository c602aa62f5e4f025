// Stand-in for the TxLib translation library (namespace Unclassified.TxLib), which no registry serves.
// Real work: loads the XML dictionary files of a folder, looks keys up along the culture chain
// (requested culture, its neutral culture, the primary culture) and fills {name} placeholders.
// A key without a text comes back unchanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace Unclassified.TxLib
{
    public enum TxMode
    {
        Normal,
        ShowKey,
        ShowLoosedText
    }

    public static class Tx
    {
        // culture name -> key -> text
        private static readonly Dictionary<string, Dictionary<string, string>> dictionaries =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        private static string currentCulture = CultureInfo.CurrentUICulture.Name;

        public static string LogFileName { get; set; }
        public static string PrimaryCulture { get; set; }
        public static TxMode GlobalMode { get; set; }

        public static void Clear()
        {
            dictionaries.Clear();
        }

        public static void SetCulture(string cultureName)
        {
            currentCulture = cultureName;
        }

        /// <summary>
        /// Loads every dictionary file (*.txd, *.xml) of the folder whose name starts with the prefix.
        /// The folder may be written with either separator. A file holds
        /// &lt;translation&gt;&lt;culture name="de-DE"&gt;&lt;text key="K"&gt;…&lt;/text&gt;…&lt;/culture&gt;…&lt;/translation&gt;;
        /// a culture element without a name takes the culture from the file name (prefix.de-DE.txd).
        /// </summary>
        public static void LoadDirectory(string path, string filePrefix)
        {
            path = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            if (!Directory.Exists(path))
                return;
            foreach (string file in Directory.GetFiles(path))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                string name = Path.GetFileNameWithoutExtension(file);
                if ((ext != ".txd" && ext != ".xml") || (filePrefix != null && !name.StartsWith(filePrefix, StringComparison.OrdinalIgnoreCase)))
                    continue;
                int dot = name.IndexOf('.');
                string fileCulture = dot >= 0 ? name.Substring(dot + 1) : null;
                foreach (XElement culture in XDocument.Load(file).Root.Elements("culture"))
                {
                    string cultureName = (string)culture.Attribute("name") ?? fileCulture ?? "";
                    if ((bool?)culture.Attribute("primary") == true)
                        PrimaryCulture = cultureName;
                    if (!dictionaries.TryGetValue(cultureName, out var texts))
                        dictionaries[cultureName] = texts = new Dictionary<string, string>();
                    foreach (XElement text in culture.Elements("text"))
                        texts[(string)text.Attribute("key")] = text.Value;
                }
            }
        }

        public static string T(string key)
        {
            if (GlobalMode == TxMode.ShowKey)
                return key;
            foreach (string culture in CultureChain())
            {
                if (culture != null && dictionaries.TryGetValue(culture, out var texts) && texts.TryGetValue(key, out var text))
                    return text;
            }
            return key;
        }

        /// <summary>Looks the key up and replaces each {name} by its value; the pairs alternate name, value.</summary>
        public static string T(string key, params string[] nameValuePairs)
        {
            string text = T(key);
            for (int i = 0; i + 1 < nameValuePairs.Length; i += 2)
                text = text.Replace("{" + nameValuePairs[i] + "}", nameValuePairs[i + 1]);
            return text;
        }

        private static IEnumerable<string> CultureChain()
        {
            yield return currentCulture;
            int dash = currentCulture.IndexOf('-');
            if (dash > 0)
                yield return currentCulture.Substring(0, dash);
            yield return PrimaryCulture;
        }
    }

    public static class TxExtensions
    {
        /// <summary>The text of the key, as Tx.T gives it.</summary>
        public static string Tx(this string key)
        {
            return Unclassified.TxLib.Tx.T(key);
        }
    }
}
