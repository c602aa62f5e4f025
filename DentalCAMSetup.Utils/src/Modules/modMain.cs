using System;
using System.IO;

namespace DentalCAMSetup.Utils.Modules
{
    /// <summary>
    /// The install state: the command line fills G, the install steps read it.
    /// </summary>
    public static class modMain
    {
        /// <summary>
        /// Folder of the setup executable with a trailing separator, as the steps append "Data\..." to it.
        /// </summary>
        public static string baseDirectory = AppContext.BaseDirectory;

        public static Globals G = new Globals();

        /// <summary>
        /// The machine the licence string is checked against; 0 until a machine is known.
        /// </summary>
        public static CNCData CNC = new CNCData();

        public class Globals
        {
            public string CamName;
            public string IconLocation;
            public string SmallIconLocation;
            public string WindowTitle;
            public string FontName;
            public int selectedLanguageIndex;
            public bool isSilentInstallation;
            public bool IsPreDllUpdate;
            public int RunAutoSetup;
            public InstallSettings InSet = new InstallSettings();

            /// <summary>
            /// The main program's user data folder (%PUBLIC%\taltetra-telviro\dentalcam_9\), with the trailing
            /// separator the steps rely on.
            /// </summary>
            public string UserDataDirPath = DentalCAM.Utils.ApplicationInfo.GetUserDataPath();

            public string PublisherName = "taltetra telviro AG";
            public string ShortApplicationName => Path.GetFileNameWithoutExtension(CamName);
            public string CurrentRegistryPath => "SOFTWARE\\" + PublisherName + "\\" + ShortApplicationName;
        }

        public class InstallSettings
        {
            public string DestPath;
            public string InstallerPath;
            public bool DesktopShortcut;
            public bool StartMenuShortcut;
            public bool StartupShortcut;
            public short Baureihe;
            public byte DentalCAM;
        }

        public class CNCData
        {
            public int CNCNr;
            public int Baureihe;
        }
    }
}
