/*
 * Checks MainWindowViewModel.ParseCommandLineArgs. The three required options are read with their
 * quotes removed. Optional options left out of the line still appear in the result, with empty
 * text. A bare flag such as --desktop comes back as true. A line without --inst throws
 * ArgumentException.
 */
using System;
using DentalCAMSetup.ViewModels.MainWindowViewModel;
using Xunit;

namespace DentalCAM.Tests.SetupViewModels
{
    /// <summary>
    /// Reads setup command lines as the window's load hands them over from WMI (program path first).
    /// </summary>
    public class CommandLineTests
    {
        /// <summary>
        /// The program path comes first, followed by the three options that every accepted line
        /// carries.
        /// </summary>
        private const string Required = "\"C:\\setup\\Setup.exe\" --exename DentalCAM.Launcher.exe --dest \"C:\\Program Files\\DentalCAM\" --inst \"C:\\setup\"";

        [Fact]
        public void OptionalFlagsMayBeLeftOut()
        {
            var args = MainWindowViewModel.ParseCommandLineArgs(Required);
            Assert.Equal("DentalCAM.Launcher.exe", args["--exename"]);
            Assert.Equal("C:\\Program Files\\DentalCAM", args["--dest"]);
            Assert.Equal("C:\\setup", args["--inst"]);
            // An option that was not given is still a key in the result, with empty text.
            Assert.Equal("", args["--mode"]);

            args = MainWindowViewModel.ParseCommandLineArgs(Required + " --iconSmall \"s.ico\" --desktop --lang de-DE --machineModel 15");
            Assert.Equal("", args["--icon"]);
            Assert.Equal("s.ico", args["--iconSmall"]);
            // A flag with no value is stored as the boolean true, not as text.
            Assert.Equal(true, args["--desktop"]);
            Assert.Equal("de-DE", args["--lang"]);
            Assert.Equal("15", args["--machineModel"]);
            Assert.Equal("", args["--mode"]);
        }

        [Fact]
        public void MissingInstallerPathIsRefused()
        {
            Assert.Throws<ArgumentException>(() => MainWindowViewModel.ParseCommandLineArgs(
                "Setup.exe --exename DentalCAM.Launcher.exe --dest \"C:\\Program Files\\DentalCAM\""));
        }
    }
}
