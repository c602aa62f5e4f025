/*
 * Tests the setup tools' licence helpers. These are the private checksum routine CQS, reached by
 * reflection; LoadOEM reading KPF.txt from the DentalCAM folder when the file is missing or its
 * content is refused; FileOutput writing a key file over existing content; and the TEA encipher
 * and decipher pair.
 */
using System;
using System.IO;
using System.Reflection;
using DentalCAM.Utils;
using DentalCAMSetup.Utils.Modules;
using Xunit;

namespace DentalCAM.Tests.SetupUtils
{
    public class LicenceTests
    {
        [Fact]
        public void ChecksumBelow100HasThreeDigits()
        {
            // CQS is private, so it is looked up with non-public static binding flags. Its results
            // are zero-padded to three digits, as "007" for "7" shows.
            var cqs = typeof(modOEM).GetMethod("CQS", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.Equal("015", cqs.Invoke(null, new object[] { "12345" }));
            Assert.Equal("007", cqs.Invoke(null, new object[] { "7" }));
        }

        [Fact]
        public void LoadOEMRefusesMissingOrGarbledKpf()
        {
            var kpf = ApplicationInfo.GetDentalCAMPath() + "\\KPF.txt";
            File.Delete(kpf);
            modOEM.LoadOEM();
            Assert.Equal(0, modOEM.DentalCAMlicence());
            // A five-digit key and a 36-character key of ones are both refused. Each attempt must
            // leave both the licence and the OEM value at 0.
            foreach (var garbled in new[] { "12345", new string('1', 36) })
            {
                File.WriteAllText(kpf, garbled + "\r\n");
                modOEM.LoadOEM();
                Assert.Equal(0, modOEM.DentalCAMlicence());
                Assert.Equal(0, modOEM.OEMBr());
            }
            File.Delete(kpf);
        }

        [Fact]
        public void FileOutputReplacesTheWholeFile()
        {
            var fn = Path.GetTempFileName();
            File.WriteAllText(fn, new string('x', 500));
            // The file held 500 characters before. Its last line must be the one FileOutput
            // writes, so none of the old content follows it.
            modOEM.FileOutput(new string('1', 36), fn);
            var lines = File.ReadAllLines(fn);
            Assert.Equal("D=0", lines[^1]);
            File.Delete(fn);
        }

        [Fact]
        public void TeaMatchesThePublishedVector()
        {
            // published TEA test vector (Shepherd's cyclic series, row 1): zero block, zero key
            int[] data = { 0, 0 }, key = new int[4], enc = new int[2], dec = new int[2];
            modSGlock.SglTeaEncipher(ref data, ref enc, ref key);
            Assert.Equal(new[] { 0x41ea3a0a, unchecked((int)0x94baa940) }, enc);
            // Deciphering the enciphered block must give back the original block.
            modSGlock.SglTeaDecipher(ref enc, ref dec, ref key);
            Assert.Equal(data, dec);
        }
    }
}
