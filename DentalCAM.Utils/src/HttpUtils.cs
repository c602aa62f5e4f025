/*
 * Async HTTP helpers on one shared HttpClient. One streams a download to disk with optional
 * fractional progress, one copies a stream while reporting cumulative bytes, and one sends a
 * simple request and returns body text and status code.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;

namespace DentalCAM.Utils
{
  public static class HttpUtils
  {
    /// <summary>
    /// Shared by every call instead of one client per request.
    /// </summary>
    private static readonly HttpClient client = new HttpClient();

    public static async Task HttpDownloadAsync(IProgress<double> progress, string endpoint, string downloadLocation, string downloadFileName = "download")
    {
      long? totalBytes = null;
      // ResponseHeadersRead starts streaming before the body is loaded into memory. A non-success
      // status throws before any file is created.
      using (var response = await client.GetAsync(endpoint, (HttpCompletionOption.ResponseHeadersRead)))
      {
        response.EnsureSuccessStatusCode();
        totalBytes = response.Content.Headers.ContentLength;
        // CreateNew throws if the file already exists, so an earlier download is never
        // overwritten.
        using (Stream destination = new FileStream(downloadLocation + "\\" + downloadFileName, FileMode.CreateNew))
        using (Stream download = await response.Content.ReadAsStreamAsync())
        {
          // Without a progress sink or a Content-Length header no fraction can be computed, so a
          // plain copy is used.
          if (progress == null || !totalBytes.HasValue)
          {
            await download.CopyToAsync(destination);
          }
          else
          {
            // Turns byte counts into a fraction; for example, 40960 of 81920 bytes reports 0.5.
            // Progress posts to the synchronization context captured at this point.
            Progress<long> progressWrapper = new Progress<long>(totalBytesToDownload =>
            {
              progress.Report( (double)totalBytesToDownload / (double) totalBytes );
            });
            // Reported once before any data arrives, so listeners start at zero.
            progress.Report(0.0);

            await CopyToAsync(download, destination, 81920, progressWrapper);
          }
        }
      }
    }

    /// <summary>
    /// Reports the running total after each written chunk. ConfigureAwait(false) keeps
    /// continuations from returning to the caller's synchronization context.
    /// </summary>
    public static async Task CopyToAsync(this Stream source, Stream destination, int bufferSize, IProgress<long> progress)
    {
      var buffer = new byte[bufferSize];
      long totalBytesRead = 0;
      int bytesRead;
      while ((bytesRead = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) != 0)
      {
        await destination.WriteAsync(buffer, 0, bytesRead).ConfigureAwait(false);
        totalBytesRead += bytesRead;
        progress.Report(totalBytesRead);
      }
    }

    public enum RequestType
    {
      GET, POST, PUT, DELETE
    }

    /// <summary>
    /// Sends one request and returns body and status without throwing on error codes. POST and PUT
    /// send the parameters form-url-encoded and so need a non-null dictionary; GET and DELETE
    /// ignore it.
    /// </summary>
    public static async Task<(string, HttpStatusCode)> HttpRequestAsync(string endpoint, RequestType type, Dictionary<string,string> parameters = null )
    {
      HttpResponseMessage response = null;
      switch ( type )
      {
        case RequestType.POST:
          response = await client.PostAsync(endpoint, new FormUrlEncodedContent(parameters));
          break;

        case RequestType.PUT:
          response = await client.PutAsync(endpoint, new FormUrlEncodedContent(parameters));
          break;

        case RequestType.DELETE:
          response = await client.DeleteAsync(endpoint);
          break;

        case RequestType.GET:
          response = await client.GetAsync(endpoint);
          break;
      }
      return ( await response.Content.ReadAsStringAsync(), response.StatusCode );
    }
  }
}
