using System;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace DentalCAM.ViewModels.Module
{
    public static class FileDownload
    {
        /// <summary>
        /// Known folder ID for the user's Downloads folder.
        /// </summary>
        private static readonly Guid _downloadsFolderGuid = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, IntPtr hToken, out string pszPath);

        /// <summary>
        /// Gets the path of downloads folder
        /// </summary>
        /// <returns>Path of downloads folder</returns>
        public static string GetDownloadsFolder()
        {
            // Any nonzero HRESULT falls back to UserProfile\Downloads, which may not exist.
            if (SHGetKnownFolderPath(_downloadsFolderGuid, 0, IntPtr.Zero, out string path) != 0)
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            }

            return path;
        }

        /// <summary>
        /// Downloads File from URL to specified Path/File
        /// </summary>
        /// <param name="url">URL</param>
        /// <param name="destinationPath">Destination Path/Filename</param>
        public static async Task DownloadFileAsync(string url, string destinationPath)
        {
            // System.Net HttpClient
            using (var client = new HttpClient())
            {
                // Read output from HttpClient
                using (var responseStreamTask = await client.GetAsync(url))
                using (var stream = await responseStreamTask.EnsureSuccessStatusCode().Content.ReadAsStreamAsync())
                {
                    // Opened only after a successful response arrives; an existing file is overwritten,
                    // and a failed status throws before the file is touched.
                    using (var fs = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await stream.CopyToAsync(fs);
                    }
                }
            }
        }
    }
}
