using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Windows;
using Microsoft.Win32;
using System.IO;
using DentalCAMSetup.Utils.Modules;
using Microsoft.VisualBasic;
using Unclassified.TxLib;

namespace DentalCAMSetup.ViewModels.MainWindowViewModel
{
    /// <summary>
    /// View model of the setup window. Loading parses the command line into modMain.G and then
    /// starts the installation straight away.
    /// </summary>
    public class MainWindowViewModel: ViewModelBase
    {
        #region Fields
        private bool _isInstalationModeChecked;
        private bool _isUpdateModeChecked;
        private bool _isInstallDriverChecked;
        private bool _isDentalCAMChecked;
        private bool _isInstallSTLViewerChecked;
        private string _destinationFolder;
        private ObservableCollection<string> _machineTypeList;
        private int _selectedLanguageIndex;
        private int _selectedMachineTypeIndex;
        private int _instalationProgress;
        #endregion Fields

        #region Properties
        public DelegateCommand PressedSwitchButton { get; private set; }
        public DelegateCommand StartProcess { get; private set; }
        public DelegateCommand OnLoadedCommand { get; private set; }
        public DelegateCommand CloseWindowCommand { get; private set; }
        public bool IsInstalationModeChecked
        {
            get { return _isInstalationModeChecked; }
            set
            {
                _isInstalationModeChecked = value;
                OnPropertyChanged(nameof(IsInstalationModeChecked));
            }
        }
        public bool IsUpdateModeChecked
        {
            get { return _isUpdateModeChecked; }
            set
            {
                _isUpdateModeChecked = value;
                // Update mode overwrites the listed default files of an existing user data folder.
                modMain.G.IsPreDllUpdate = value;
                OnPropertyChanged(nameof(IsUpdateModeChecked));
            }
        }
        public bool IsCreateDesktopIconChecked { get => modMain.G.InSet.DesktopShortcut; set => modMain.G.InSet.DesktopShortcut = value; }
        public bool IsInstallDriverChecked
        {
            get { return _isInstallDriverChecked; }
            set
            {
                _isInstallDriverChecked = value;
                OnPropertyChanged(nameof(IsInstallDriverChecked));
            }
        }
        public bool IsDentalCAMChecked
        {
            get { return _isDentalCAMChecked; }
            set
            {
                _isDentalCAMChecked = value;
                OnPropertyChanged(nameof(IsDentalCAMChecked));
            }
        }
        public bool IsInstallSTLViewerChecked
        {
            get { return _isInstallSTLViewerChecked; }
            set
            {
                _isInstallSTLViewerChecked = value;
                OnPropertyChanged(nameof(IsInstallSTLViewerChecked));
            }
        }
        /// <summary>
        /// Mirrors the folder into modMain.G.InSet.DestPath only once DestPath has been set, so a
        /// binding update before OnLoaded leaves it null.
        /// </summary>
        public string DestinationFolder
        {
            get { return _destinationFolder; }
            set
            {
                _destinationFolder = value;
                if (modMain.G.InSet.DestPath != null)
                    modMain.G.InSet.DestPath = _destinationFolder;
                OnPropertyChanged(nameof(DestinationFolder));
            }
        }
        public ObservableCollection<string> MachineTypeList
        {
            get { return _machineTypeList; }
            set
            {
                _machineTypeList = value;
                OnPropertyChanged(nameof(MachineTypeList));
            }
        }
        public int SelectedLanguageIndex
        {
            get { return _selectedLanguageIndex; }
            set
            {
                _selectedLanguageIndex = value;
                // The list shows the languages in the order of G's 1-based index.
                modMain.G.selectedLanguageIndex = value + 1;
                OnPropertyChanged(nameof(SelectedLanguageIndex));
            }
        }
        public int SelectedMachineTypeIndex
        {
            get { return _selectedMachineTypeIndex; }
            set
            {
                _selectedMachineTypeIndex = value;
                // The list holds the machine series numbers; -1 means nothing is selected.
                if (value >= 0)
                    modMain.G.InSet.Baureihe = Convert.ToInt16(MachineTypeList[value]);
                OnPropertyChanged(nameof(SelectedMachineTypeIndex));
            }
        }
        public int InstalationProgress
        {
            get { return _instalationProgress; }
            set
            {
                _instalationProgress = value;
                OnPropertyChanged(nameof(InstalationProgress));
            }
        }
        #endregion Properties

        public MainWindowViewModel()
        {
            // The parameter is the mode index from the view: 0 for installation, anything else for
            // update.
            PressedSwitchButton = new DelegateCommand(parameter => OnInstalationOrUpdateButtonPressed(parameter));
            StartProcess = new DelegateCommand(parameter => OnStartProcess());
            OnLoadedCommand = new DelegateCommand(parameter => OnLoaded());
            // Exits the whole process at once with code 0, so no installation step gets a chance
            // to revert.
            CloseWindowCommand = new DelegateCommand(parameter => Environment.Exit(0));
            MachineTypeList = new ObservableCollection<string>();
        }
        #region Methods
        private void OnLoaded()
        {
            // Parse commandline args
            try
            {
                // Create dictionary containing all flags and their parameters, even those omitted
                var argsDict = ParseCommandLineArgs(GetCommandLineArgs());
                // The parser throws if a required flag is missing, so the catch below ends the
                // process with -1. A missing machine model gives series 0.
                modMain.G.CamName = argsDict[Flags.ExeName].ToString();
                modMain.G.InSet.DestPath = argsDict[Flags.Destination].ToString();
                modMain.G.InSet.InstallerPath = argsDict[Flags.InstallerPath].ToString();
                modMain.G.IconLocation = argsDict[Flags.Icon].ToString();
                modMain.G.SmallIconLocation = argsDict[Flags.SmallIcon].ToString();
                modMain.G.InSet.DesktopShortcut = Convert.ToBoolean(argsDict[Flags.DesktopShortcut]);
                modMain.G.InSet.StartMenuShortcut = Convert.ToBoolean(argsDict[Flags.StartMenuShortcut]);
                modMain.G.InSet.StartupShortcut = Convert.ToBoolean(argsDict[Flags.StartupShortcut]);
                string lang = argsDict[Flags.Language].ToString();
                string machineModel = argsDict[Flags.MachineModel].ToString();
                modMain.G.InSet.Baureihe = machineModel == "" ? (short)0 : Convert.ToInt16(machineModel);
                // Any --mode value other than exactly "silent" counts as an interactive run.
                modMain.G.isSilentInstallation = argsDict[Flags.Mode].ToString() == "silent";

                // DestPath has to end with '\', else code will not work
                modMain.G.InSet.DestPath += (modMain.G.InSet.DestPath.EndsWith("\\") ? "" : "\\");
                // For example, "--exename DentalCAM.exe" gives the title "DentalCAM Setup". The
                // dialog in the catch uses this title and shows an empty one if parsing fails
                // before this line.
                modMain.G.WindowTitle = Path.GetFileNameWithoutExtension(modMain.G.CamName) + " Setup";
                modMain.G.FontName = "Arial Narrow";

                // Load OEM json file, if it exists
                modOEM.LoadOEM("");

                // Load dental cam licence flag
                modMain.G.InSet.DentalCAM = modOEM.DentalCAMlicence();

                // The index is 1-based; an unknown or missing language falls back to English (2),
                // the main program's default. For example, "de-DE" gives 1. Set.pdt later stores
                // it times 1000.
                var languages = new string[] { "de-DE", "en", "it-IT", "fr-FR", "es-ES", "ja-JP", "zh-Hans-CN" };
                modMain.G.selectedLanguageIndex = Array.IndexOf(languages, lang) + 1;
                if (modMain.G.selectedLanguageIndex == 0)
                    modMain.G.selectedLanguageIndex = 2;

                modLog.LogMessage("Executed with args: " + GetCommandLineArgs());
                // Installation starts as soon as the window loads, with no user input in between.
                StartProcess.Execute(null);
            }
            catch(Exception exception)
            {
                MessageBox.Show(
                    Tx.T("MainWindow.Error during loading") + Environment.NewLine + exception.ToString(), 
                    modMain.G.WindowTitle,
                    MessageBoxButton.OK, 
                    MessageBoxImage.Error
                );
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// Starts an instalation automatically
        /// </summary>
        private void OnStartProcess()
        {
            InstalationWizard.StartProcess(this);
        }
        /// <summary>
        /// Changes displayed wizzard.
        /// Invoked when to either install or update function (on gui) is pressed
        /// </summary>
        /// <param name="parameter">Instalasion mode => if 0 -> show instalation, else update</param>
        private void OnInstalationOrUpdateButtonPressed(object parameter)
        {
            // Throws if the parameter is null or not an integer.
            if (int.Parse(parameter.ToString()) == 0)
                IsUpdateModeChecked = false;
            else
                IsInstalationModeChecked = false;
        }
        #region Utility
        /// <summary>
        /// Reads the raw command line of this process through WMI, so the quotes and spacing are
        /// kept as typed. Returns null if no process matches.
        /// </summary>
        private string GetCommandLineArgs()
        {
            var currentProcess = Process.GetCurrentProcess();
            using (var commandLine = new ManagementObjectSearcher(
                "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + currentProcess.Id))
            using (var result = commandLine.Get())
            {
                return result.Cast<ManagementBaseObject>().SingleOrDefault()?["CommandLine"]?.ToString();
            }
        }
        /// <summary>
        /// Parse command line arguments into a dictionary containing all flags and parameters, even for flags that don't appear on the command line
        /// </summary>
        internal static Dictionary<string, object> ParseCommandLineArgs(string commandLine)
        {
            // Mandatory args with parameter
            var mandatoryWithParamsFlags = new string[] 
            { 
                Flags.ExeName, 
                Flags.Destination, 
                Flags.InstallerPath 
            };
            // Optional args
            var optionalFlags = new string[] 
            { 
                Flags.Icon,
                Flags.SmallIcon,
                Flags.DesktopShortcut, 
                Flags.StartMenuShortcut, 
                Flags.StartupShortcut,
                Flags.Language,
                Flags.MachineModel,
                Flags.Mode
            };
            // The order of this array is the order the parser expects on the command line.
            var allFlags = Enumerable.Concat(mandatoryWithParamsFlags, optionalFlags).ToArray();

            // Parse all flags into key value pairs in a dictionary
            var flagDict = new Dictionary<string, object>();
            var flagStartIndex = 0;
            // If WMI returns null, the IndexOf call below throws a NullReferenceException.

            for (int i = 0; i < allFlags.Length; i++)
            {
                // Get current flag and its parameters
                flagStartIndex = commandLine.IndexOf(allFlags[i]);
                // "--icon" is also the start of "--iconSmall": found only there, --icon is absent
                if (allFlags[i] == Flags.Icon && flagStartIndex == commandLine.IndexOf(Flags.SmallIcon))
                    flagStartIndex = -1;
                // Check if at least mandatory flags are present on command line
                if(flagStartIndex == -1 && mandatoryWithParamsFlags.Contains(allFlags[i]))
                {
                    throw new ArgumentException($"Flag \"{allFlags[i]}\" was not found in the argument list.", allFlags[i]);
                }
                // Get next argument after current argument that is present on command line. E.g.: given the args "--a --b AAA --d XXX --e --c YYY", this would be "--c"
                var nextFlagIndex = i;
                // Skips the later flags that are absent, so the value ends at the next one that is
                // present. If none is present, nextFlagIndex stops at the last index and the value
                // is the rest of the line.
                while(nextFlagIndex < allFlags.Length - 1 && commandLine.IndexOf(allFlags[nextFlagIndex + 1]) == -1)
                {
                    nextFlagIndex++;
                }
                
                if (allFlags[i] == Flags.DesktopShortcut || allFlags[i] == Flags.StartMenuShortcut || allFlags[i] == Flags.StartupShortcut)
                {
                    // Shortcut args have no parameters and are only present if shortcut shall be create
                    flagDict[allFlags[i]] = flagStartIndex != -1;
                }
                else
                {
                    // Check whether the optional flags are not present
                    if (flagStartIndex == -1 &&
                        (allFlags[i] == Flags.Icon || allFlags[i] == Flags.SmallIcon || allFlags[i] == Flags.Language || allFlags[i] == Flags.MachineModel || allFlags[i] == Flags.Mode)
                    )
                    {
                        flagDict[allFlags[i]] = "";
                    }
                    // If no later flag is on the command line, the flag value is the rest
                    else if (nextFlagIndex == allFlags.Length - 1)
                    {
                        // The +1 skips the separator after the flag name, then the surrounding
                        // quotes are trimmed.
                        flagDict[allFlags[i]] = commandLine
                            .Substring(flagStartIndex + allFlags[i].Length + 1)
                            .Trim()
                            .Trim('"');
                    }
                    else
                    {
                        // The current flag value is everything between it and the next flag found on the command line
                        flagDict[allFlags[i]] = commandLine
                            .Substring(
                                flagStartIndex + allFlags[i].Length + 1,
                                commandLine.IndexOf(allFlags[nextFlagIndex + 1]) - (flagStartIndex + allFlags[i].Length) - 2
                            )
                            .Trim()
                            .Trim('"');
                    }
                }
            }
            return flagDict;
        }
        #endregion Utility
        #endregion Methods
        // Command line args. Set for autosetup (Z4)
        private struct Flags
        {
            public static readonly string ExeName = "--exename";
            public static readonly string Destination = "--dest";
            public static readonly string InstallerPath = "--inst";
            public static readonly string Icon = "--icon";
            public static readonly string SmallIcon = "--iconSmall";
            public static readonly string DesktopShortcut = "--desktop";
            public static readonly string StartMenuShortcut = "--startmenu";
            public static readonly string StartupShortcut = "--startup";
            public static readonly string Language = "--lang";
            public static readonly string MachineModel = "--machineModel";
            public static readonly string Mode = "--mode";
        }
    }
}
