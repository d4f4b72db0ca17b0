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
                    request = (HttpWebRequest)WebRequest.Create(new Uri(new Uri(Config.WhiteListUrl), result.task.task.url));
                }
                using (var response = (HttpWebResponse)request.GetResponse())
                    ReadResponse(response, result);
                result.result = Result.Succeeded;
            }
            catch (Exception e)
            {
                var webException = e as WebException;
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

        static void ReadResponse(HttpWebResponse response, FileDownloaderQueue.DownloadResult result)
        {
            result.statusCode = response.StatusCode;
            using (var body = response.GetResponseStream())
            using (var content = new MemoryStream())
            {
                body.CopyTo(content);
                result.content = content.ToArray();
            }
        }
    }
}
