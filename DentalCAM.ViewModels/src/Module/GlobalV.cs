/*
 * Holds process-wide static state that the rest of the program reads and writes directly: update
 * host addresses, byte flags, parameter arrays, Mp, CNC and an external process handle.
 * WithMpDeepCopy runs a callback against a reset Mp and restores a snapshot afterwards, even when
 * the callback throws.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace DentalCAM.ViewModels.Module
{
    public static class GlobalV
    {
        public static readonly string RELEASE_UPDATE_HOST = "http://203.0.113.10/RELEASE_PATH_PLACEHOLDER/";
        public static readonly string BETA_UPDATE_HOST = "http://203.0.113.10/BETA_PATH_PLACEHOLDER/";
        public static readonly string UPDATE_LOG_FILE_NAME = "Log_UPD.txt";
        // Degrees to radians (pi / 180): radians divided by it give the degrees Create3dRotation takes.
        public const float GradToRad = MathF.PI / 180f;

        public static byte MyComputer;
        public static byte NewRoughStrategie;
        public static byte AutoCalc;
        public static string FontName;
        public static short CharSet;
        public static Parameter[] P;
        public static Parameter[] S;
        public static MP Mp;
        public static CNCdata CNC;
        public static byte BlockEvents;
        public static string DezTren;
        public static byte mCheckForKill;
        public static byte IsMultiJobCalculation;
        public static byte World3D;
        public static byte WorkflowIndex;
        public static byte mEndMe;

        public static byte IsZ4CAM;
        public static bool IsZ4ImportingSTL;
        public static byte Z4BlankExist;

        public static Process currentTPCProcess = null;

        /// <summary>
        /// Mp must be non-null here, or DeepCopy throws before anything changes; the callback sees
        /// a freshly reset Mp, and whatever it does to Mp is discarded afterwards.
        /// </summary>
        public static void WithMpDeepCopy(Action action)
        {
            MP mpTemp;

            mpTemp = Mp.DeepCopy();
            Mp.Reset();

            try
            {
                action();
            }
            finally
            {
                // The snapshot object becomes Mp, so references taken to the old Mp instance
                // during the action still point at the reset object.
                Mp = mpTemp;
            }
        }
    }
}
