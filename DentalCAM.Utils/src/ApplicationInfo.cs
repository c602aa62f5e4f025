/*
 * Supplies process-wide paths and flags for the application: a per-machine user data folder under
 * the Public folder, the directory holding this assembly, and whether the session is remote.
 * UserDataPath builds its value once through GetUserDataPath and reuses it. IsAlreadyRunning and
 * InTPC are plain flags that other code sets and reads.
 */
using System;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DentalCAM.Utils
{
  public static class ApplicationInfo
  {
    private static string _userDataPath;

    public static string UserDataPath
    {
      get
      {
        // Filled on first read and then cached, so later changes to the environment are not picked
        // up.
        if ( _userDataPath == null )
        {
          _userDataPath = GetUserDataPath();
        }
        return _userDataPath;
      }
    }

    public static bool IsAlreadyRunning { get; set; }

    public static string GetDentalCAMPath ()
    {
      return new System.IO.FileInfo(GetDentalCAMAssembly().Location).Directory.FullName ;
    }

    public static string GetUserDataPath ()
    {
        // Joins the PUBLIC environment variable with two fixed folder names; the trailing
        // backslash lets callers append names by plain concatenation.
        return System.IO.Path.Combine(Environment.GetEnvironmentVariable("public"), "taltetra-telviro", "dentalcam_9\\" );
      
    }

    private static string GetUserProfilePath()
    {
      string userName = GetUserName();
      // Takes the parent of the current profile folder and appends the user name reported by WMI.
      string pathName = System.IO.Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

      return System.IO.Path.Combine(pathName, userName) + "\\";
    }

    private static string GetUserName()
    {
      // Get the username portion of the user profile path,
      // as it might differ from the system user name.
      var searcher = new ManagementObjectSearcher("SELECT UserName FROM Win32_ComputerSystem");
      // Path.GetFileName keeps the text after the last backslash, so "DOMAIN\name" becomes "name";
      // First throws if WMI returns no row.
      return System.IO.Path.GetFileName(searcher.Get().Cast<ManagementBaseObject>().First()["UserName"] as string);
    }

    public static Assembly GetDentalCAMAssembly()
    {
      // Returns the assembly that contains this class, so GetDentalCAMPath yields the folder of
      // this library's file.
      return Assembly.GetExecutingAssembly();
    }

    public static bool InTPC { get; set; }

    /// <summary>
    /// True in a remote desktop session (GetSystemMetrics SM_REMOTESESSION).
    /// </summary>
    public static bool IsRunRemotely => GetSystemMetrics(0x1000) != 0;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
  }
}
