/*
 * Keeps a fixed table of supported languages and wraps the Tx translation library to load, select
 * and look up texts. LoadTranslationFile must run first; it fills Tx from the translations folder
 * beside the executing assembly. SelectLanguage then stores the chosen definition in shared static
 * state and switches Tx's culture while keeping the thread's number and date formats. FormatString
 * builds on GetTranslatedStringById, fills $$$ placeholders in order, and reports problems through
 * the TranslationFailed event instead of throwing.
 */
namespace DentalCAM.Localization {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.IO;
    using System.Threading;
    using System.Globalization;
    using Unclassified.TxLib;
    using System.Diagnostics;

    public static class Language {
        private const string PLACEHOLDER = "$$$";

        /// <summary>
        /// SelectLanguage finds entries by Code (1 to 8), not by array index, so codes must stay
        /// unique.
        /// </summary>
        private static LanguageDefinition[] m_languages = {
            new LanguageDefinition(1, "Deutsch", "German", "de-DE", "DE")
            , new LanguageDefinition(2, "English", "English", "en", "EN")
            , new LanguageDefinition(3, "Italiano", "Italian", "it-IT", "IT")
            , new LanguageDefinition(4, "Français", "French", "fr-FR", "FR")
            , new LanguageDefinition(5, "Español ", "Spanish", "es-ES", "ES")
            , new LanguageDefinition(6, "日本語", "Japanese", "ja-JP", "EN")
            , new LanguageDefinition(7, "中文", "Chinese", "zh-Hans-CN", "ZH")
            , new LanguageDefinition(8, "Português", "Portuguese", "pt-PT", "EN")
        };

        public static IEnumerable<LanguageDefinition> Languages { get { return m_languages; } }

        public static event Action<Exception> TranslationFailed;

        /// <summary>
        /// Reads the translation file and sets the primary culture to English
        /// </summary>
        public static void LoadTranslationFile() {
            try {
                Tx.LogFileName = String.Empty;
                Tx.Clear();

                Tx.LoadDirectory(GetDentalCAMPath() + @"\translations", null);

                // Index 1 is the English entry, so the primary culture depends on the order of the
                // array.
                Tx.PrimaryCulture = m_languages[1].CultureName;
                if (Debugger.IsAttached) {
                    Tx.GlobalMode = TxMode.ShowLoosedText;
                }
            } catch (Exception ex) {
                // Load failures are only written to the console and not rethrown, so callers get
                // no sign that loading failed.
                Console.WriteLine(ex);
            }
        }

        public static string GetDentalCAMPath() {
            FileInfo assPath = new FileInfo(GetDentalCAMAssembly().Location);
            return assPath.Directory.FullName;
        }

        public static Assembly GetDentalCAMAssembly() {
            return Assembly.GetExecutingAssembly();
        }

        public class LanguageDefinition {
            public int Code { get; private set; }
            public string Name { get; private set; }
            public string EnglishName { get; private set; }
            public string CultureName { get; private set; }
            public string HelpLanguageId { get; private set; }

            internal LanguageDefinition(int code, string name, string invariantName, string cultureName, string helpLanguageId) {
                this.Code = code;
                this.Name = name;
                this.EnglishName = invariantName;
                this.CultureName = cultureName;
                this.HelpLanguageId = helpLanguageId;
            }

            public override string ToString() {
                return this.Name;
            }
        }

        /// <summary>
        /// This stays null until SelectLanguage succeeds, so GetCurrentLanguage returns null before
        /// then.
        /// </summary>
        public static LanguageDefinition _currentLanguage = null;

        public static LanguageDefinition GetCurrentLanguage() {
            return _currentLanguage;
        }

        /// <summary>
        /// Sets the current language document strings and global culture settings
        /// </summary>
        /// <param name="languageCode"></param>
        public static void SelectLanguage(int languageCode) {
            // First throws if no definition has this code, and the current language is left
            // unchanged.
            _currentLanguage = m_languages.First(info => info.Code == languageCode);
            string cultureName = _currentLanguage.CultureName;

            // save settings
            NumberFormatInfo nfi = CultureInfo.CurrentCulture.NumberFormat;
            DateTimeFormatInfo dti = CultureInfo.CurrentCulture.DateTimeFormat;

            // set tx.lib culture
            Tx.SetCulture(cultureName);

            // setup culture and avoid randomly-mixed date-time formats
            // cultures. 
            CultureInfo selectedCulture = CultureInfo.CreateSpecificCulture(CultureInfo.CurrentCulture.Name);
            selectedCulture.NumberFormat = nfi;
            selectedCulture.DateTimeFormat = dti;
            Thread.CurrentThread.CurrentCulture = selectedCulture;
        }

        public static string GetTranslatedStringById(object dbId) {
            string fullDbKey = dbId.ToString();
            // Numeric IDs become padded keys, so 42 becomes "_DBID.000042". A non-numeric ID such
            // as "abc" is used unchanged as the key.
            if (int.TryParse(dbId.ToString(), out int numericId)) {
                // db id - add prefix + pad for subsequent matching
                fullDbKey = string.Format("_DBID.{0:000000}", numericId);
            }
            string translated = Tx.T(fullDbKey);

            // A result equal to the key is treated as untranslated, and callers see that as an
            // empty string.
            if (translated == fullDbKey) {
                // Not translated.
                return "";
            }

            return translated;
        }

        /// <summary>
        /// Returns the message identified by the ID with all $$$-Wildcards replaced in the given order
        /// </summary>
        /// <param name="dbId"></param>
        /// <param name="arguments">Strings to replace the first n $$$-Wildcards</param>
        /// <returns></returns>
        public static string FormatString(object dbId, params string[] arguments) {
            try {
                var message = GetTranslatedStringById(dbId);
                // An unknown ID raises the event and returns the empty string, not the error
                // marker.
                if (message == "") {
                    TranslationFailed?.Invoke(new Exception("Unknown text ID " + dbId?.ToString()));
                    return message;
                }

                int position = 0;
                foreach (var arg in arguments){
                    var argPosition = message.IndexOf(PLACEHOLDER, position);
                    if (argPosition < 0) {
                        throw new Exception("Too many arguments for translated string");
                    }

                    message = message.Substring(0, argPosition)
                        + arg
                        + message.Substring(argPosition + PLACEHOLDER.Length);

                    // The search resumes after the inserted text, so a $$$ inside an argument is
                    // not replaced. Example: "A $$$ and $$$" with "x$$$" and "y" gives position 6
                    // after the first pass, and the result is "A x$$$ and y".
                    position = argPosition + arg.Length;
                }
                // Placeholders left after the last argument are an error. With no arguments, any
                // $$$ in the message counts.
                if (message.IndexOf(PLACEHOLDER, position) >= 0) {
                    throw new Exception("Too few arguments for translated string");
                }
                
                return message;
            } catch (Exception ex) {
                TranslationFailed?.Invoke(ex);
                return string.Format("!R{0}: Error!", dbId);
            }
        }
    }
}
