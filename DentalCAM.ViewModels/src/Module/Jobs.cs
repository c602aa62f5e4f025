/*
 * Keeps the static JobList of JobViewModel entries and answers the mediator request
 * "JobArchiveGetJobs" with it. Every 3 seconds it drops one job whose folder has disappeared.
 * InitializeJobs fills the list, either from the archive folder two levels deep or from a single
 * given folder. The DispatcherTimer is created in the static constructor, so it binds to the
 * dispatcher of the thread that first uses Jobs, and Tick runs there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
  using static ParameterAddresses;

  public static class Jobs
  {
    private const string TRANSFERRED_CAM_FILES_DIR_NAME = "Transferred CAM Files";

    private static DispatcherTimer jobFolderMonitorTimer;
    
    #region Properties
    public static List<JobViewModel> JobList{ get; set; }
    #endregion
    
    #region Constructors
    static Jobs()
    {
      DentalCAM.Utils.Mediator.Instance.Register("JobArchiveGetJobs", parameter =>
      {
        return JobList;
      });
      
      JobList = new List<JobViewModel>();
      jobFolderMonitorTimer = new DispatcherTimer();
      jobFolderMonitorTimer.Tick += jobFolderMonitorTimer_Tick;
      jobFolderMonitorTimer.Interval = TimeSpan.FromMilliseconds(3000);
      jobFolderMonitorTimer.Start();
    }
    #endregion

    #region Events

    private static void jobFolderMonitorTimer_Tick(object sender, EventArgs e)
    {
      JobViewModel currentJobViewModel = Mediator.Instance.Send("CalculationTabCurrentJobViewModel") as JobViewModel;
      foreach (JobViewModel job in JobList)
      {
        bool isTransferFolderVisible = Directory.Exists(Path.Combine(GlobalV.S[(int)HK.Set.TransferFolder].GetVal().ToString(), TRANSFERRED_CAM_FILES_DIR_NAME)) &&
          Directory.EnumerateDirectories(Path.Combine(GlobalV.S[(int)HK.Set.TransferFolder].GetVal().ToString(), TRANSFERRED_CAM_FILES_DIR_NAME)).Any();

        // A job is dropped only when its folder is gone and the "Transferred CAM Files" folder
        // under the transfer path is missing or has no subfolders; a job currently shown in the
        // calculation tab is stopped first.
        if (!Directory.Exists(job.Job.Folderpath) && isTransferFolderVisible == false)
        {
          if ((currentJobViewModel != null) && (job.Job.Folderpath == currentJobViewModel.Job.Folderpath))
          {
            job.StopCalculation(false);
          }

          JobList.Remove(job);
          // Returning right after Remove keeps foreach from continuing over the changed list,
          // which would throw, so at most one job leaves per tick.
          return;
        }
      }
    }
    #endregion

    public static void InitializeJobs(string foldername = null, bool clear = false)
    {
      if (clear)
      {
        JobList.Clear();
      }

      if (foldername == null)
      {
        List<string> dirList = System.IO.Directory.GetDirectories(GlobalV.S[(int)HK.Set.ArchiveFolder].GetVal().ToString()).ToList();
        for (int dirCount = dirList.Count - 1; dirCount >= 0; dirCount--)
        {
          List<string> folders = System.IO.Directory.GetDirectories(dirList[dirCount]).ToList();
          for (int folderCount = folders.Count - 1; folderCount >= 0; folderCount--)
          {
            // Only folders whose last path part contains "BZ" (case-sensitive) count; they are
            // added in reverse of the order GetDirectories returns, and without clear a repeated
            // call adds duplicates.
            if (folders[folderCount].Substring(folders[folderCount].LastIndexOf('\\')).IndexOf("BZ") != -1)
            {
              JobList.Add(new JobViewModel(folders[folderCount]));
            }
          }
        }
        return;
      }

      JobList.Add(new JobViewModel(foldername));
    }
  }
}
