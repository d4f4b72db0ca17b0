using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace Lannoro.Client.Tests
{
    public sealed class DownloadTests : IDisposable
    {
        readonly Place place = new Place();

        public void Dispose()
        {
            place.Dispose();
        }

        List<FileDownloaderQueue.DownloadResult> Download(List<FileDownloaderQueue.DownloadTaskQueue> tasks, List<string> finished)
        {
            var queue = new FileDownloaderQueue(tasks);
            queue.OnFileDownloaded += (sender, e) => finished.Add(e.result.task.taskName);
            int current;
            string name;
            // GetProgress returns true once the queue is done; there is no time limit here, so a
            // queue that never ends keeps the test waiting.
            while (!queue.GetProgress(out current, out name))
                Thread.Sleep(10);
            return queue.GetResults();
        }

        [Fact]
        public void QueueSavesEachFileUnderItsNameInOrder()
        {
            var tasks = new List<FileDownloaderQueue.DownloadTaskQueue>();
            foreach (var name in new[] { "one", "two" })
            {
                string url;
                File.WriteAllText(place.Media("files/" + name + ".zip", out url), name);
                // task = { url = url } is a nested initializer: it sets url on the task object
                // DownloadTaskQueue already holds instead of assigning a new one.
                tasks.Add(new FileDownloaderQueue.DownloadTaskQueue { task = { url = url }, taskName = name, fileName = Path.Combine(place.Folder, "got", name) });
            }
            var finished = new List<string>();

            var results = Download(tasks, finished);

            // The finished order, and results[i] being the same object as tasks[i], show the queue
            // works through its tasks in list order and hands back each task object.
            Assert.Equal(new[] { "one", "two" }, finished);
            Assert.Equal(2, results.Count);
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(FileDownloader.Result.Succeeded, results[i].result);
                Assert.Same(tasks[i], results[i].task);
                Assert.Equal(tasks[i].taskName, File.ReadAllText(tasks[i].fileName));
            }
        }

        [Fact]
        public void MissingFileFailsWithNotFoundAndLeavesNoFile()
        {
            string saveAs = Path.Combine(place.Folder, "got", "missing");
            // Nothing is written to media/files/missing.zip, so the server has no file for this
            // url.
            var task = new FileDownloaderQueue.DownloadTaskQueue { task = { url = "/files/missing.zip" }, taskName = "missing", fileName = saveAs };

            var result = Assert.Single(Download(new List<FileDownloaderQueue.DownloadTaskQueue> { task }, new List<string>()));

            Assert.Equal(FileDownloader.Result.Failed, result.result);
            Assert.Equal(HttpStatusCode.NotFound, result.statusCode);
            Assert.False(File.Exists(saveAs));
        }
    }
}
