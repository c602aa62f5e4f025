/*
 * Writes the first Set.pdt into a new user data folder, using the language index and machine
 * series stored in G, and for series 15 creates two tasks for the install folder through
 * modUpdateZ4. Any exception is shown and fails the step.
 */
using System;
using DentalCAM.Utils;
using DentalCAMSetup.Utils.Modules;
using System.IO;
using Microsoft.VisualBasic;

namespace DentalCAMSetup.ViewModels.MainWindowViewModel
{
    using static Conversion;
	using static Environment;

	class CreateSettingsStep : InstalationStep
    {
        public CreateSettingsStep(MainWindowViewModel vm, InstalationStep nextStep) : base(vm, nextStep)
        {
        }

        protected override bool step()
        {
            try
            {
                // True only when the user data folder did not exist before CopyFileStep created it.
                if(CopyFileStep.IsNewUserDataDir)
                {
                    int fileNumber = FileSystem.FreeFile();
                    // Output mode creates or empties Set.pdt. Values are stored times 1000, so
                    // language index 2 gives "P3=2000" and series 15 gives "P18=15000".
                    FileSystem.FileOpen(fileNumber, Path.Combine(modMain.G.UserDataDirPath, "Set.pdt"), OpenMode.Output);
                    FileSystem.PrintLine(fileNumber, "P3=" + (modMain.G.selectedLanguageIndex * 1000).ToString());
                    FileSystem.PrintLine(fileNumber, "P18=" + (modMain.G.InSet.Baureihe * 1000).ToString());
                    if (modMain.G.InSet.Baureihe == 20)
                        FileSystem.PrintLine(fileNumber, "P182=1000");
                    FileSystem.FileClose(fileNumber);
                }


                // This check does not depend on IsNewUserDataDir, so it runs on updates too.
                if (modMain.G.InSet.Baureihe == 15)
                {
                    modUpdateZ4.CreateTaskDC(modMain.G.InSet.DestPath);
                    modUpdateZ4.CreateTaskWU(modMain.G.InSet.DestPath);
                }
            }
            catch(Exception ex)
            {
                ExceptionHandler.ShowException(ex);
                return false;
            }

            return true;
        }
    }
}
