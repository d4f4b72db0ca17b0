using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace Lannoro.Client
{
    // downloads its tasks one after another on a worker thread
    sealed class FileDownloaderQueue
    {
        public sealed class DownloadTaskQueue
        {
            public FileDownloader.DownloadTask task = new FileDownloader.DownloadTask();
            public string taskName = "";
            // where the body is saved; empty: kept in memory only
            public string fileName = "";
        }

        public sealed class DownloadResult
        {
            public FileDownloader.Result result;
            public DownloadTaskQueue task;
            public byte[] content;
            public HttpStatusCode statusCode;
            public Exception ex;
        }

        // raised from GetProgress, on the caller's thread, for each task that has finished since
        // the last call; so none comes after Abort
        public event EventHandler<FileDownloadEventArg> OnFileDownloaded;

        readonly object gate = new object();
        readonly List<DownloadTaskQueue> tasks;
        readonly List<DownloadResult> results = new List<DownloadResult>();
        int reported;
        bool finished;
        bool aborted;
        FileDownloader current;

        public FileDownloaderQueue(List<DownloadTaskQueue> tasks)
        {
            this.tasks = tasks;
            new Thread(Run) { IsBackground = true }.Start();
        }

        void Run()
        {
            foreach (var task in tasks)
            {
                var result = new DownloadResult { task = task };
                lock (gate)
                {
                    if (aborted)
                        break;
                    current = new FileDownloader();
                }
                current.Download(result);
                if (result.result == FileDownloader.Result.Succeeded && !String.IsNullOrEmpty(task.fileName))
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(task.fileName)));
                        File.WriteAllBytes(task.fileName, result.content);
                    }
                    catch (Exception e)
                    {
                        result.result = FileDownloader.Result.Failed;
                        result.ex = e;
                    }
                }
                lock (gate)
                {
                    results.Add(result);
                    current = null;
                }
            }
            lock (gate)
                finished = true;
        }

        // true once every task has finished. currentFileProgress is the part of the task under
        // way that has been read, from 0 to 100, currentFileName its taskName.
        public bool GetProgress(out int currentFileProgress, out string currentFileName)
        {
            List<DownloadResult> newlyFinished;
            bool done;
            lock (gate)
            {
                currentFileProgress = current != null ? current.progress : 0;
                currentFileName = results.Count < tasks.Count ? tasks[results.Count].taskName : "";
                newlyFinished = results.GetRange(reported, results.Count - reported);
                reported = results.Count;
                done = finished;
            }
            foreach (var result in newlyFinished)
            {
                if (OnFileDownloaded != null)
                    OnFileDownloaded(this, new FileDownloadEventArg(result));
            }
            return done;
        }

        // one result a task, in the tasks' order
        public List<DownloadResult> GetResults()
        {
            lock (gate)
                return new List<DownloadResult>(results);
        }

        public void Abort()
        {
            lock (gate)
            {
                aborted = true;
                if (current != null)
                    current.Abort();
            }
        }
    }
}
