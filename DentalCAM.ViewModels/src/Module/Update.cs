/*
 * Copies update content found in the application's SWU\Setup\Data folder into the user data
 * folder, and through mediator messages asks for each blank to be checked for removal before
 * refreshing the view.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
    public static class Update
    {
        public static void PreUpdate()
        {
            string fpSiWUpdatePath = ApplicationInfo.GetDentalCAMPath() + @"\SWU\Setup\Data";
            // Nothing is copied when the update data folder is absent; each item below is copied
            // only if present, overwriting existing files.
            if (!Directory.Exists(fpSiWUpdatePath))
            {
                return;
            }

            if (Directory.Exists(fpSiWUpdatePath + @"\CutSim"))
            {
                DirectoryUtils.CopyDirectory(fpSiWUpdatePath + @"\CutSim", ApplicationInfo.UserDataPath + @"\CutSim");
            }

            if (File.Exists(fpSiWUpdatePath + @"\Release Notes CAM_EN.txt"))
            {
                File.Copy(fpSiWUpdatePath + @"\Release Notes CAM_EN.txt", ApplicationInfo.UserDataPath + @"\Release Notes CAM_EN.txt", true);
            }

            if (File.Exists(fpSiWUpdatePath + @"\Versionshinweise CAM_DE.txt"))
            {
                File.Copy(fpSiWUpdatePath + @"\Versionshinweise CAM_DE.txt", ApplicationInfo.UserDataPath + @"\Versionshinweise CAM_DE.txt", true);
            }
        }


        /// <summary> Fordert für jeden Rohling die Prüfung auf Entfernen an und aktualisiert danach die Ansicht. </summary>
        public static void KillBlockBlanks()
        {
            // The blank count is requested anew on every pass, so the loop follows the count as
            // removals change it.
            for (int i = 0; i < Convert.ToInt32(Mediator.Instance.Send("SendBlankCount", null)); i++)
            {
                Mediator.Instance.Send("MaterialCallCheckForKill", i);
            }

            Mediator.Instance.Send("MaterialCallRefreshView", null);
        }
    }
}
