using System;
using System.IO;
using System.Runtime.CompilerServices;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using Xunit;

namespace DentalCAM.Tests.Core
{
    /// <summary>
    /// The 009 core keeps its state in statics and reads the process environment ("public",
    /// DENTALCAM_CLOUD_URL), so its tests share one start and run apart from the other tests.
    /// </summary>
    [CollectionDefinition("Core", DisableParallelization = true)]
    public class CoreCollection : ICollectionFixture<CoreFixture>
    {
    }

    /// <summary>
    /// A temporary user-data folder, then the start Main.EarlyIni makes (its error path names
    /// MessageBox, so it cannot be called without WPF): parameter addresses, Set.pdt, the job.
    /// </summary>
    public class CoreFixture
    {
        private static readonly string Public = Directory.CreateTempSubdirectory("dentalcam-core").FullName;

        /// <summary>
        /// ApplicationInfo.UserDataPath keeps the first value it reads, and other parts' tests touch
        /// it too (ExceptionHandler does), so the folder is set before any test of this assembly runs.
        /// </summary>
        [ModuleInitializer]
        internal static void SetUserDataFolder()
        {
            Environment.SetEnvironmentVariable("public", Public);
            _ = ApplicationInfo.UserDataPath;
        }

        public CoreFixture()
        {
            // Again: other tests set "public", and some core code reads it afresh (GetUserDataPath).
            Environment.SetEnvironmentVariable("public", Public);
            Directory.CreateDirectory(ApplicationInfo.UserDataPath);
            ParameterAddresses.SetHK();
            Main.ReadParameters();
            GlobalV.Mp = new MP();
        }
    }
}
