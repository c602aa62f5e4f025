/*
 * Immutable entry from the versions list that pairs a parsed TaltetraVersion with its download URL
 * and a beta-test flag, which defaults to false.
 */
using System;

namespace ObdaRa.DTOs
{
    public class DentalCamVersion
    {
        public DentalCamVersion(TaltetraVersion version, string downloadUrl, bool betaTest = false)
        {
            Version = version;
            DownloadUrl = downloadUrl;
            BetaTest = betaTest;
        }
        
        public TaltetraVersion Version { get; }
        public string DownloadUrl { get; }
        public bool BetaTest { get; }
    }
}
