/*
 * Turns a job segment's bytes into a string for a required version.
 */
using ObdaRa.DTOs;

namespace ObdaRa.Internal.Encryption;

internal interface IJobEncryption
{
    string EncryptJobSegment(TaltetraVersion requiredDentalCamVersion, byte[] segmentData);
}
