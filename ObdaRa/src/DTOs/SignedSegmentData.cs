/*
 * Pairs a required DentalCam version with raw segment bytes; JobEncryption turns it into JSON,
 * encrypts it, and restores it on decryption.
 */
using System.Text.Json.Serialization;

namespace ObdaRa.DTOs
{
    public class SignedSegmentData
    {
        public SignedSegmentData(TaltetraVersion dentalCamVersion, byte[] data)
        {
            DentalCamVersion = dentalCamVersion;
            Data = data;
        }

        public TaltetraVersion DentalCamVersion { get; set; }
        public byte[] Data { get; set; }
    }
}
