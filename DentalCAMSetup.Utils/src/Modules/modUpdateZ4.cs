using System;
using Microsoft.Win32.TaskScheduler;

namespace DentalCAMSetup.Utils.Modules
{
    /// <summary>
    /// Needed to create the update tasks
    /// </summary>
    public static class modUpdateZ4 
    {
        /// <summary>
        /// Registers or replaces a hidden task that runs the update setup at highest privileges in
        /// the interactive user's session. DF must end with a path separator because it is joined
        /// directly to "SWU".
        /// </summary>
        public static void CreateTaskDC(String DF)
        {
            // Get the service on the local machine
            using (TaskService ts = new TaskService())
            {
                TaskFolder tf = ts.GetFolder(@"\");
                // Create a new task definition and assign properties
                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = @"This task is needed to run the DentalCAM update.";
                td.RegistrationInfo.Author = @"taltetra telviro AG";
                td.Principal.LogonType = TaskLogonType.InteractiveToken;
                td.Principal.RunLevel = TaskRunLevel.Highest;

                // Settings
                td.Settings.Enabled = true;
                // StartWhenAvailable lets a missed run start as soon as possible. No trigger is
                // added, so the task runs only when started explicitly.
                td.Settings.StartWhenAvailable = true;
                td.Settings.Hidden = true;

                // Add an action that runs the update setup
                td.Actions.Add(new ExecAction(DF + @"SWU\Setup\Setup.exe", @" -AutoRun Z4DP", null));

                // Register the task in the root folder
                tf.RegisterTaskDefinition(@"taltetra DentalCAM Update", td, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.InteractiveToken, null);
            }
        }

        /// <summary>
        /// Registers or replaces a visible task that runs WindowsUpdate.vbs through cscript at
        /// highest privileges. DF must end with a separator, and the script path is quoted so a DF
        /// containing spaces still works.
        /// </summary>
        public static void CreateTaskWU(String DF)
        {
            // Get the service on the local machine
            using (TaskService ts = new TaskService())
            {
                TaskFolder tf = ts.GetFolder(@"\");
                // Create a new task definition and assign properties
                TaskDefinition td = ts.NewTask();
                td.RegistrationInfo.Description = @"This task is needed to run the Windows Update.";
                td.RegistrationInfo.Author = @"taltetra telviro AG";
                td.Principal.LogonType = TaskLogonType.InteractiveToken;
                td.Principal.RunLevel = TaskRunLevel.Highest;

                // Settings
                td.Settings.Enabled = true;
                td.Settings.StartWhenAvailable = true;
                td.Settings.Hidden = false;

                // Add an action that runs the Windows Update script
                ExecAction ae = new ExecAction(@"%systemroot%\system32\cscript.exe", @"""" + DF + "WU\\" + @"WindowsUpdate.vbs"" //NoLogo", null);
                ae.WorkingDirectory = DF + @"WU";
                td.Actions.Add(ae);

                // Register the task in the root folder
                tf.RegisterTaskDefinition(@"taltetra Windows Update", td, TaskCreation.CreateOrUpdate, null, null, TaskLogonType.InteractiveToken, null);
            }
        }
    }
}
