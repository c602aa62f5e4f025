using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;

using DentalCAM.Utils;

namespace DentalCAM.ViewModels.Module
{
  public class Job
  {
    public string JobID { get; set; }

    public string CalculationDate { get; set; }

    public bool IsReadyForCalculation { get; set; }

    public Blank Blank { get; private set; }

    public string Folderpath { get; private set; }

    /// <summary>
    /// Initializes a new instance of the Job class. Use ReadJobInformation to read job information from the job catalog.
    /// </summary>
    public Job()
    {
      Blank = new Blank();
    }

    /// <summary>
    /// Reads job information from the specified job folder.
    /// </summary>
    /// <param name="foldername">Path to the job folder.</param>
    public void ReadJobInformation(string foldername)
    {
      Folderpath = foldername;
      
      // Older jobs keep the blank data directly in the job folder instead of a Blank subfolder.
      var blankDir = foldername + "\\Blank\\";
      if (!Directory.Exists(blankDir))
      {
        blankDir = foldername;
      }

      // The trailing separator is added after the existence check, and Folderpath is used later
      // for comparing jobs, so its form must stay the same.
      if (!Folderpath.EndsWith("\\"))
      {
        Folderpath = Folderpath + "\\";
      }

      if (!blankDir.EndsWith("\\"))
      {
        blankDir = blankDir + "\\";
      }

      Blank.ReadBlank(blankDir);
      if (File.Exists(blankDir + "\\BD.dcm"))
      {
        using (StreamReader SR = IOStreamHelper.CreateReader(blankDir + "\\BD.dcm"))
        {
          while (!SR.EndOfStream)
          {
            string line = SR.ReadLine();
            if (line.Length >= 3)
            {
              string key = line.Substring(0, 3);
              if (key == "AW=")
              {
                break;
              }

              switch (key)
              {
                case "JD=":
                  JobID = line.Substring(3);
                  break;
                case "CD=":
                  CalculationDate = line.Substring(3);
                  break;
                default:
                  break;
              }
            }
          }

          Blank.InitializeWork((short)Blank.NumberOfWorks, 1, 1, SR, 1);
        }
      }
      else
      {
        Job job = JsonConvert.DeserializeObject<Job>(IOStreamHelper.ReadAllText(blankDir + "\\BD.json"));
        // In the JSON format the ID comes from the folder name after its first four characters,
        // e.g. "job_17" gives "17".
        JobID = new DirectoryInfo(Folderpath).Name.Substring(4);
        CalculationDate = job.CalculationDate;
        Blank.InitializeWork((short)Blank.NumberOfWorks, 1, 1, null, 1);
      }
    }

    /// <summary>
    /// Returns job id from the full path to the job directory
    /// if no id is found, return -1
    /// </summary>
    /// <param name="jobDir">Path to the data of given job</param>
    public static int GetIdFromPath(string jobDir)
    {
      string lastNamedSegment = jobDir.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                                      .LastOrDefault(segment => segment.StartsWith("job_"));
      
      if (lastNamedSegment != null)
      {
        // Convert.ToInt32 throws if the text after "job_" is not numeric; the -1 return only
        // covers paths that contain no job_ segment.
        return Convert.ToInt32(lastNamedSegment.Substring("job_".Length));
      }

      return -1;
    }
  }
}
