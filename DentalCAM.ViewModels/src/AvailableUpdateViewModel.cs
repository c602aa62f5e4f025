/*
 * Presents one available update version with its download link and runs the download when its
 * command fires. The download first asks the Mediator whether it may proceed. Minidiator messages
 * are sent when the asynchronous file download starts and ends. Afterwards the Downloads folder
 * and the installation help are opened.
 */
using ObdaRa.DTOs;
using VhfVersion = ObdaRa.DTOs.TaltetraVersion;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace DentalCAM.ViewModels
{
    public class AvailableUpdateViewModel : ViewModelBase
    {
        public string DownloadLink { get; }

        private VhfVersion _updateVersion;
        public VhfVersion UpdateVersion
        {
            get { return _updateVersion; }
            set
            {
                _updateVersion = value;
                OnPropertyChanged(nameof(UpdateVersion));
            }
        }

        private Visibility _itemVisibility;
        public Visibility ItemVisibility
        {
            get { return _itemVisibility; }
            set
            {
                _itemVisibility = value;
                OnPropertyChanged(nameof(ItemVisibility));
            }
        }

        private bool _isUpdateValid;
        public bool IsUpdateValid
        {
            get { return _isUpdateValid; }
            set { _isUpdateValid = value; OnPropertyChanged(nameof(IsUpdateValid)); }
        }

        public DelegateCommand DownloadUpdateCommand
        {
            get;
            private set;
        }

        public AvailableUpdateViewModel(VhfVersion updateVersion, string downloadLink)
        {
            UpdateVersion = updateVersion;
            ItemVisibility = Visibility.Visible;
            DownloadLink = downloadLink;
        
            DownloadUpdateCommand = new DelegateCommand(x =>
            {
                OnDownloadUpdate();
            });
        }

        private async void OnDownloadUpdate()
        {
            
            // The Mediator's reply for this version is converted to bool; when it is false nothing
            // else happens, including no start or end messages.
            if(Convert.ToBoolean(Mediator.Instance.Send("LicensingTabCheckValidMachines", UpdateVersion)))
            {
                Minidiator.Send("AvailableUpdate.OnDownloadingUpdate");
                try
                {
                    // The file is saved in the downloads folder as dentalcam_ followed by the
                    // version's string form and .exe.
                    await FileDownload.DownloadFileAsync(DownloadLink, Path.Combine(FileDownload.GetDownloadsFolder(), $"dentalcam_{UpdateVersion}.exe"));
                }
                catch (Exception)
                {
                    // On any download error the method returns early, so the folder and help are
                    // not opened; the finally block still sends the downloaded message first,
                    // keeping the start and end messages paired.
                    return;
                }
                finally
                {
                    Minidiator.Send("AvailableUpdate.OnDownloadedUpdate");
                }

                // Runs explorer.exe with the shell:Downloads target through the shell, which opens
                // the user's Downloads folder.
                ProcessStartInfo processStartInfo = new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "shell:Downloads",
                    UseShellExecute = true
                };

                Process.Start(processStartInfo);

                MainTabViewModel.Instance.InvokeHelp("installation");
            }           
        }
    }
}
