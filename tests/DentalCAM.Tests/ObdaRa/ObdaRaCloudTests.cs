/*
 * Runs the ObdaRa client against a local CloudService process. The fixture picks a free port,
 * starts the service on it and waits until it answers. It then sets the URL variable before
 * ObdaRaFactory.Create runs, and the client shares one 32-byte key with the tests. The tests read
 * a material database, check that not-found answers become TaltetraCloudException with error -5,
 * decrypt an encrypted job segment with the shared key, and check that a key of the wrong length
 * is refused.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObdaRa;
using ObdaRa.DTOs;
using ObdaRa.Exceptions;
using Xunit;

namespace DentalCAM.Tests.ObdaRa
{
    // Starts the CloudService stand-in on a free loopback port and points ObdaRa at it (DENTALCAM_CLOUD_URL).
    public sealed class CloudServiceFixture : IDisposable
    {
        /// <summary>
        /// The bytes 1 to 32. The decryption test reads this same field, so it always matches the
        /// key the client was created with.
        /// </summary>
        public static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
        private readonly Process _server;
        public IObdaRa Client { get; }

        public CloudServiceFixture()
        {
            // Port 0 lets the system choose a free port. The listener is stopped again so that the
            // service can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();

            var dll = Path.Combine(AppContext.BaseDirectory, "CloudService.dll");
            var dotnet = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet";
            _server = Process.Start(new ProcessStartInfo(dotnet, $"\"{dll}\" --urls {url}") { UseShellExecute = false });
            using (var http = new HttpClient())
            {
                // Polls every 200 ms. Any HTTP response, even an error status, shows the port is
                // open. Once i reaches 100 the exception filter no longer matches, and the
                // connection failure ends the fixture.
                for (var i = 0; ; i++)
                {
                    try
                    {
                        http.GetAsync(url).Wait(); // any answer: the server listens
                        break;
                    }
                    catch (AggregateException) when (i < 100)
                    {
                        Thread.Sleep(200);
                    }
                }
            }

            Environment.SetEnvironmentVariable("DENTALCAM_CLOUD_URL", url);
            var logFolder = Directory.CreateTempSubdirectory("obdara-log").FullName;
            // The log goes to its own temporary folder.
            Client = ObdaRaFactory.Create(logFolder, Key, TaltetraCloudEnvironment.Dev);
        }

        public void Dispose()
        {
            // The client is disposed before the service process is killed.
            Client.Dispose();
            _server.Kill();
            _server.Dispose();
        }
    }

    public class ObdaRaCloudTests : IClassFixture<CloudServiceFixture>
    {
        private readonly IObdaRa _client;

        /// <summary>
        /// xUnit hands every test of this class the same fixture instance, so one service process
        /// and one client serve all of them.
        /// </summary>
        public ObdaRaCloudTests(CloudServiceFixture fixture) => _client = fixture.Client;

        [Fact]
        public async Task Material_database_of_a_version_comes_from_the_service()
        {
            var db = await _client.GetMaterialDatabaseAsync("9.1");
            var material = Assert.Single(db.Materials);
            Assert.Equal(18, Assert.Single(db.BlockSizes).Z);
            // Comparing tuples checks all four values in one assertion.
            Assert.Equal((MaterialGroup.Zirconia, MaterialSubgroup.Translucent, MaterialDiameter.MD98500, ToolGroup.Zirconia),
                (material.Group, material.Subgroup.Value, material.MaterialDiameter.Value, material.ToolGroup));
            var prefab = Assert.Single(material.MaterialColours[0].Prefabs);
            Assert.Equal((TransformationType.MTYP1, ProtectiveAreaType.Circular), (prefab.TransformationType, prefab.ProtectiveAreaType));
        }

        [Fact]
        public async Task Machine_lookup_is_refused_as_not_found()
        {
            var ex = await Assert.ThrowsAsync<TaltetraCloudException>(() => _client.GetMachinesAsync(new List<string> { "12345" }));
            Assert.Equal(-5, ex.Error);
        }

        [Fact]
        public async Task Not_found_status_maps_to_minus_5_with_the_service_message()
        {
            var ex = await Assert.ThrowsAsync<TaltetraCloudException>(() => _client.GetMaterialDatabaseAsync("1.0.0"));
            Assert.Equal((-5, "1.0.0/materials.json not found."), (ex.Error, ex.Message));
        }

        [Fact]
        public void Encrypted_job_segment_decrypts_to_the_signed_json()
        {
            // The result is base64 of a 16-byte IV followed by the AES-CBC ciphertext with PKCS7
            // padding, which is how the bytes are split below.
            var bytes = Convert.FromBase64String(_client.EncryptJobSegment(TaltetraVersion.Parse("9.1.1"), new byte[] { 1, 2, 3 }));
            using var aes = Aes.Create();
            aes.Key = CloudServiceFixture.Key;
            var plain = aes.DecryptCbc(bytes.AsSpan(16), bytes.AsSpan(0, 16), PaddingMode.PKCS7);
            Assert.Equal("{\"DentalCamVersion\":\"9.1.1\",\"Data\":\"AQID\"}", Encoding.UTF8.GetString(plain));
        }

        [Fact]
        public void A_key_that_is_not_32_bytes_is_refused()
        {
            // ParamName must name the key parameter.
            var ex = Assert.Throws<ArgumentException>(() => ObdaRaFactory.Create(Path.GetTempPath(), new byte[16], TaltetraCloudEnvironment.Dev));
            Assert.Equal("key", ex.ParamName);
        }
    }
}
