/*
 * Holds shared values: rotation step sizes, mesh tolerances, a height warning level and a default
 * scaling factor. Appl, Version, STLImportFolder and CloudEnvironmentIndex are static fields, not
 * constants, so any code can reassign them at run time.
 */
using System;

using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
    public class Constants
    {
        public static string Appl;
        public const string Blankfolder = "BD";
        public const short RotationStepS = 1;
        public const short RotationStepL = 5;
        public const short RotationStepXL = 90;//Senkrechte
        public const double HeightWarning = 0.6;

        public const double Tolerances_ImportMeshoptimation = 0.025;//<0.03
        public const double Tolerances_FTstl = 0.06;
        public const double Tolerances_FTCalculatedstl = 0.1;
        public const double Tolerances_CUTsim = 0.03;
        public const double Tolerances_SVcolCalc = 0.25;

        public const double DEFAULT_SCALING = 1.25;

        //Version
        public static string Version = "9.1.1";
        /// <summary>
        /// Set once, when the class is first used, from ApplicationInfo.UserDataPath, and ends with
        /// a backslash so that a file name can be appended directly.
        /// </summary>
        public static string STLImportFolder = ApplicationInfo.UserDataPath + @"\STLimp" + @"\";
        public static int CloudEnvironmentIndex = 2;
    }
}
