/*
 * Tests Language's placeholder filling against a small translation file that is written into the
 * translations folder before each test. The file holds English and German texts for one id and an
 * English-only text for another. Each test instance adds its own failures list to the
 * TranslationFailed event, so a test can count the failures reported during it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DentalCAM.Localization;
using Xunit;

namespace DentalCAM.Tests.Localization
{
    public class LanguageTests
    {
        private readonly List<Exception> failures = new List<Exception>();

        public LanguageTests()
        {
            string folder = Path.Combine(Language.GetDentalCAMPath(), "translations");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "languagetest.txd"),
                "<translation><culture name=\"en\"><text key=\"_DBID.900042\">Copy $$$ to $$$</text><text key=\"_DBID.004242\">Paste</text></culture>" +
                "<culture name=\"de-DE\"><text key=\"_DBID.900042\">Kopiere $$$ nach $$$</text></culture></translation>");
            Language.LoadTranslationFile();
            Language.TranslationFailed += failures.Add;
        }

        [Fact]
        public void FillsPlaceholdersInOrderInTheSelectedLanguage()
        {
            Language.SelectLanguage(2);
            Assert.Equal("Copy a to b", Language.FormatString(900042, "a", "b"));
            Language.SelectLanguage(1);
            // The id is given as text here. The "$$$" passed as an argument is not filled again,
            // so the second placeholder still receives "b".
            Assert.Equal("Kopiere $$$ nach b", Language.FormatString("900042", "$$$", "b"));
            Assert.Empty(failures);
        }

        [Fact]
        public void PadsANumericIdGivenAsText()
        {
            Language.SelectLanguage(2);
            // The id "4242" finds the key _DBID.004242, padded to six digits.
            Assert.Equal("Paste", Language.GetTranslatedStringById("4242"));
        }

        [Fact]
        public void ReportsWrongArgumentCountsAndUnknownIds()
        {
            Language.SelectLanguage(2);
            Assert.Equal("!R900042: Error!", Language.FormatString(900042, "a", "b", "c"));
            Assert.Equal("!R900042: Error!", Language.FormatString(900042, "a"));
            Assert.Equal("", Language.FormatString(900043));
            // The three failed calls above (too many arguments, too few, an unknown id) together
            // raise three events.
            Assert.Equal(3, failures.Count);
        }
    }
}
