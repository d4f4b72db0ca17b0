/*
 * Fetches one task's URL on the calling thread and fills a DownloadResult with its status code,
 * body and outcome, while Abort may be called from another thread. The gate lock orders the two.
 * Abort before Download starts makes it return Aborted without making a request. Abort during it
 * aborts the request, and the failure that follows is reported as Aborted rather than Failed.
 * progress is updated as the body arrives, for a polling thread to read.
 */
using System;
using System.IO;
using System.Net;

namespace Lannoro.Client
{
    // downloads one task over HTTP
    sealed class FileDownloader
    {
        public enum Result { Succeeded, Failed, Aborted }

        // a url that is not absolute is resolved against Config.WhiteListUrl
        public sealed class DownloadTask
        {
            public string url;
        }

        readonly object gate = new object();
        HttpWebRequest request;
        bool aborted;

        // 0 to 100: the part of the body read so far, where the server gives its length
        public volatile int progress;

        // fills in the result of its task: the body and status code, also of an error answer
        public void Download(FileDownloaderQueue.DownloadResult result)
        {
            try
            {
                lock (gate)
                {
                    if (aborted)
                    {
                        result.result = Result.Aborted;
                        return;
                    }
                    // An absolute task url replaces the base, while a relative one is resolved
                    // against it: "d1" against a base ending in "/whitelist/" gives
                    // ".../whitelist/d1".
                    request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(Config.WhiteListUrl), result.task.task.url));
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                    ReadResponse(response, result);
                result.result = Result.Succeeded;
            }
            catch (Exception e)
            {
                var webException = e as WebException;
                // An error status such as 404 arrives as a WebException carrying the response, so
                // its code and body are still kept, though the result becomes Failed.
                if (webException != null && webException.Response != null)
                {
                    using (var response = (HttpWebResponse)webException.Response)
                        ReadResponse(response, result);
                }
                result.ex = e;
                lock (gate)
                    result.result = aborted ? Result.Aborted : Result.Failed;
            }
        }

        public void Abort()
        {
            lock (gate)
            {
                aborted = true;
                if (request != null)
                    request.Abort();
            }
        }

        void ReadResponse(HttpWebResponse response, FileDownloaderQueue.DownloadResult result)
        {
            result.statusCode = response.StatusCode;
            using (var body = response.GetResponseStream())
            using (var content = new MemoryStream())
            {
                var buffer = new byte[81920];
                int read;
                while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                {
                    content.Write(buffer, 0, read);
                    // ContentLength is -1 when the server sends no length, so progress then stays
                    // unchanged; with a length of 200000, a first read returning 81920 bytes gives
                    // 40.
                    if (response.ContentLength > 0)
                        progress = (int)(100 * content.Length / response.ContentLength);
                }
                result.content = content.ToArray();
            }
        }
    }
}
