/*
 * Offers the user a newer version: it holds the version to download, lets the user mute the dialog
 * for that version, downloads the installer and opens the release notes. The start and end of the
 * download are announced through Minidiator. After a successful download, Explorer opens the
 * Downloads folder and the "installation" help topic is shown.
 */
using System;
using System.Diagnostics;
using System.IO;
using ObdaRa.DTOs;
using DentalCAM.Utils;
using DentalCAM.ViewModels.Module;
using ParameterAddresses = DentalCAM.ViewModels.Module.ParameterAddresses;

namespace DentalCAM.ViewModels
{
  public class UpdateWindowViewModel : ViewModelBase
  {
    private bool _isDoNotShowOptionChecked;

    #region Properties

    public DentalCamVersion DownloadVersion { get; }

    public bool IsDoNotShowOptionChecked
    {
      get => _isDoNotShowOptionChecked;
      set { _isDoNotShowOptionChecked = value; OnPropertyChanged(); }
    }

    #endregion Properties

    #region Commands

    public DelegateCommand RunUpdateCommand { get; private set; }
    public DelegateCommand DoNotShowOptionCheckedCommand { get; private set; }
    public DelegateCommand OpenReleaseNotesCommand { get; private set; }

    #endregion Commands

    public UpdateWindowViewModel(DentalCamVersion version)
    {
      // Checked stores the offered version text in the UpdateDialogVersion setting; unchecked
      // stores "0". DownloadVersion is assigned further down, but the lambda only reads it when
      // the command runs.
      DoNotShowOptionCheckedCommand = new DelegateCommand((parameter) =>
      {
        if (IsDoNotShowOptionChecked == true)
        {
          GlobalV.S[(int)ParameterAddresses.HK.Set.UpdateDialogVersion].SetValue(DownloadVersion.Version.ToString());
        }
        else
        {
          GlobalV.S[(int)ParameterAddresses.HK.Set.UpdateDialogVersion].SetValue("0");
        }
      });

      RunUpdateCommand = new DelegateCommand((parameter) => { OnRunUpdate(); });
      OpenReleaseNotesCommand = new DelegateCommand((parameter) => { OnOpenReleaseNotes(); });
      DownloadVersion = version;
    }

    /// <summary>
    /// async void: an exception from the download is caught here, and then the downloads folder and
    /// help page are not opened.
    /// </summary>
    private async void OnRunUpdate()
    {
      Minidiator.Send("UpdateWindow.OnRunningUpdate");
      try
      {
        // The file is saved as dentalcam_ plus the version text, so version 3.2.1 gives
        // dentalcam_3.2.1.exe in the downloads folder.
        await FileDownload.DownloadFileAsync(DownloadVersion.DownloadUrl, Path.Combine(FileDownload.GetDownloadsFolder(), "dentalcam_" + DownloadVersion.Version + ".exe"));
      }
      catch (Exception ex)
      {
        Debug.WriteLine(ex);
        // The end message is sent on both paths, so listeners leave the running state either way.
        Minidiator.Send("UpdateWindow.OnRanUpdate");
        return;
      }
      Minidiator.Send("UpdateWindow.OnRanUpdate");
      ProcessStartInfo info = new ProcessStartInfo { FileName = "explorer.exe", Arguments = "shell:Downloads", UseShellExecute = true };
      Process.Start(info);
      MainTabViewModel.Instance.InvokeHelp("installation");
    }

    void OnOpenReleaseNotes()
    {
      // get version major and minor
      string[] tokens = DownloadVersion.Version.ToString().Split('.');

      // The version text is split on dots, so 3.2.1 passes "3" and "2".
      Main.ShowReleaseNotes(tokens[0], tokens[1]);
    }
  }
}
