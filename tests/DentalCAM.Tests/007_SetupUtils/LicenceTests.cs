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
            modOEM.FileOutput(new string('1', 36), fn);
            var lines = File.ReadAllLines(fn);
            Assert.Equal("D=0", lines[^1]);
            File.Delete(fn);
        }

        [Theory]
        // published TEA test vectors (Shepherd's cyclic series, rows 1 and 2)
        [InlineData(0, 0, 0, 0, 0, 0, 0x41ea3a0a, 0x94baa940)]
        [InlineData(0x94baa940, 0, 0, 0, 0, 0x41ea3a0a, 0x4e8e7829, 0x7d8236d8)]
        public void TeaMatchesPublishedVectors(uint y, uint z, uint k0, uint k1, uint k2, uint k3, uint cy, uint cz)
        {
            int[] data = { (int)y, (int)z }, key = { (int)k0, (int)k1, (int)k2, (int)k3 }, enc = new int[2], dec = new int[2];
            modSGlock.SglTeaEncipher(ref data, ref enc, ref key);
            Assert.Equal(new[] { (int)cy, (int)cz }, enc);
            modSGlock.SglTeaDecipher(ref enc, ref dec, ref key);
            Assert.Equal(data, dec);
        }

        [Fact]
        public void DongleCallsFailWithoutTheDriver()
        {
            var code = new int[12];
            Assert.Throws<DllNotFoundException>(() => modSGlock.SglSearchLock(1));
            Assert.Throws<DllNotFoundException>(() => modSGlock.SglAuthent(ref code));
        }
    }
}
