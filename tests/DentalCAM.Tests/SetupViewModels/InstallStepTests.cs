/*
 * Runs the setup wizard's copy and settings steps without a window, on a temporary tree that holds
 * the setup folder with its release data, a program folder and a user data folder. The constructor
 * points modMain's static paths at this tree and writes a small release in which each file holds
 * "release " plus its name, so copies can be traced. Dispose deletes the whole tree. CopyStep and
 * SettingsStep expose step() so the tests can call the steps in wizard order, copy first.
 */
using System;
using System.IO;
using DentalCAMSetup.Utils.Modules;
using DentalCAMSetup.ViewModels.MainWindowViewModel;
using Xunit;

namespace DentalCAM.Tests.SetupViewModels
{
    /// <summary>
    /// Runs the copy and settings steps of the install on a temporary setup folder, program folder
    /// and user data folder (modMain's paths are set to folders with the platform's separator).
    /// </summary>
    public class InstallStepTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "setupsteps-" + Guid.NewGuid().ToString("N"));
        private readonly string release;

        public InstallStepTests()
        {
            Environment.SetEnvironmentVariable("public", Path.GetTempPath());
            modMain.baseDirectory = Path.Combine(root, "setup") + Path.DirectorySeparatorChar;
            // CopyFileStep names the release folder with a backslash, which is part of the name here.
            release = Path.Combine(modMain.baseDirectory, "Data\\DentalCAMRelease");
            // Each path ends with the platform's separator, because the tests and the steps append
            // names to them directly.
            modMain.G.InSet.DestPath = Path.Combine(root, "dest") + Path.DirectorySeparatorChar;
            modMain.G.UserDataDirPath = Path.Combine(root, "userdata") + Path.DirectorySeparatorChar;
            modMain.G.CamName = "DentalCAM.exe";
            modMain.G.IsPreDllUpdate = false;
            modMain.G.IconLocation = modMain.G.SmallIconLocation = null;
            // The first test shows the split: the launcher, lib.dll and sub go to the program
            // folder. Set.pdt and Archiv go to user data. DentalCNC.exe and MST reach neither
            // folder, and Set.pdt, materials.json and Archiv stay out of the program folder.
            foreach (string file in new[] { "DentalCAM.Launcher.exe", "lib.dll", "Set.pdt", "materials.json", "DentalCNC.exe",
                "Archiv/job.txt", "MST/m.txt", "sub/a.txt" })
                Write(Path.Combine(release, file), "release " + file);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        [Fact]
        public void FreshInstallCopiesProgramAndUserDataApart()
        {
            Assert.True(new CopyStep().Run());

            string dest = modMain.G.InSet.DestPath, userData = modMain.G.UserDataDirPath;
            Assert.True(File.Exists(dest + "DentalCAM.exe"));
            Assert.True(File.Exists(dest + "sub/a.txt"));
            // A fresh install also creates an empty tempFA folder in the program folder and
            // CNCTransfer in user data.
            Assert.True(Directory.Exists(dest + "tempFA"));
            foreach (string left in new[] { "Set.pdt", "materials.json", "DentalCNC.exe", "Archiv", "MST" })
                Assert.False(Path.Exists(dest + left), left);

            Assert.True(File.Exists(userData + "Set.pdt"));
            Assert.True(File.Exists(userData + "Archiv/job.txt"));
            Assert.True(Directory.Exists(userData + "CNCTransfer"));
            foreach (string left in new[] { "DentalCAM.exe", "DentalCNC.exe", "sub", "MST" })
                Assert.False(Path.Exists(userData + left), left);
        }

        [Fact]
        public void TheShippedLauncherTakesTheExeName()
        {
            Assert.True(new CopyStep().Run());
            // The launcher is copied under CamName, so DentalCAM.exe holds its content and no file
            // keeps the launcher's name.
            Assert.Equal("release DentalCAM.Launcher.exe", File.ReadAllText(modMain.G.InSet.DestPath + "DentalCAM.exe"));
            Assert.False(File.Exists(modMain.G.InSet.DestPath + "DentalCAM.Launcher.exe"));

            // When CamName is the launcher's own name, the file keeps that name.
            modMain.G.CamName = "DentalCAM.Launcher.exe";
            Assert.True(new CopyStep().Run());
            Assert.True(File.Exists(modMain.G.InSet.DestPath + "DentalCAM.Launcher.exe"));
        }

        [Fact]
        public void FreshInstallWritesSettingsForLanguageAndSeries()
        {
            // Language index 2 and series 20 are written as P3=2000 and P18=20000, in thousandths,
            // followed by P182=1000.
            modMain.G.selectedLanguageIndex = 2;
            modMain.G.InSet.Baureihe = 20;

            Assert.True(new CopyStep().Run());
            Assert.True(new SettingsStep().Run());

            Assert.Equal(new[] { "P3=2000", "P18=20000", "P182=1000" },
                File.ReadAllLines(modMain.G.UserDataDirPath + "Set.pdt"));
        }

        [Fact]
        public void UpdateKeepsUserSettingsAndRefreshesOnlyTheListedDefaults()
        {
            Write(modMain.G.UserDataDirPath + "Set.pdt", "P3=1000");
            Write(modMain.G.UserDataDirPath + "materials.json", "old");
            // On an update, the existing Set.pdt is kept, materials.json is replaced by the
            // release copy, and no program dll goes to user data.
            modMain.G.IsPreDllUpdate = true;
            modMain.G.InSet.Baureihe = 20;

            Assert.True(new CopyStep().Run());
            Assert.True(new SettingsStep().Run());

            Assert.Equal("P3=1000", File.ReadAllText(modMain.G.UserDataDirPath + "Set.pdt"));
            Assert.Equal("release materials.json", File.ReadAllText(modMain.G.UserDataDirPath + "materials.json"));
            Assert.False(File.Exists(modMain.G.UserDataDirPath + "lib.dll"));
        }

        private static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        // The steps run without the window (and its view model), as the wizard calls them.
        private class CopyStep : CopyFileStep
        {
            /// <summary>
            /// Both constructor arguments are null, so the step runs with no window or view model.
            /// </summary>
            public CopyStep() : base(null, null) { }
            public bool Run() => step();
        }

        private class SettingsStep : CreateSettingsStep
        {
            public SettingsStep() : base(null, null) { }
            public bool Run() => step();
        }
    }
}
