/*
 * Sets up what each client test needs and runs one full synchronization. Place makes a unique temp
 * folder and starts ScenarioServer on a loopback port, serving its media subfolder. It points the
 * static Config at the server's whitelist url, a fixed device id and a data subfolder. Grant puts
 * a scenario archive and a material file into the media folder and grants both to that device.
 * SyncRun starts a Sync with fixed answers and ticks it until it leaves SyncInProgress, keeping
 * the result and what its callbacks and events received.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Lannoro.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lannoro.Client.Tests
{
    // a test's own folders, the stand-in server on a free loopback port, and the client's
    // settings pointed at them
    sealed class Place : IDisposable
    {
        public const string Device = "device-1";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "lannoro-test-" + Guid.NewGuid());
        /// <summary>
        /// FreePort runs once, when the instance is built, so the server and every url of this
        /// Place share one port.
        /// </summary>
        public readonly string Prefix = "http://127.0.0.1:" + FreePort() + "/";
        public readonly ScenarioServer Server;

        public Place()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "media"));
            Server = new ScenarioServer(Prefix, Path.Combine(Folder, "media"));
            // Config is set through static members, which is why the assembly turns off parallel
            // test runs: two Places at once would overwrite each other's settings.
            Config.WhiteListUrl = Prefix + "whitelist/";
            Config.DeviceIdSetting = Device;
            Config.DataFolder = Path.Combine(Folder, "data");
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system pick an unused port; the listener is stopped at
            // once so a server can bind that port afterwards.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // a file of the media folder and its url
        public string Media(string name, out string url)
        {
            // The url is the name after a leading slash, relative to the server, while the file
            // lies under media/ with the same name; parent folders are created so names such as
            // scen/<guid>.scn work.
            url = "/" + name;
            string file = Path.Combine(Folder, "media", name);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return file;
        }

        // makes the scenario's archive of this revision and its material, and grants them to the device
        public void Grant(Guid guid, int revision)
        {
            string scenarioUrl, materialUrl;
            // The empty using block leaves an archive holding only what Create writes, with the
            // given guid and revision.
            using (Scenario.Create(Media("scen/" + guid + ".scn", out scenarioUrl), "script", new Lannoro.Scenario.ScenarioHeader { guid = guid, revision = revision }))
            {
            }
            File.WriteAllText(Media("mat/" + guid + ".zip", out materialUrl), "material");
            // The device's earlier grant is revoked first; ChangedRevisionAsksToUpdate calls Grant
            // twice for the same guid, with revisions 1 and 2.
            Server.Revoke(Device);
            // The zip names use the guid, while Case.scn is the name the download question
            // reports, as SyncTests checks.
            Server.Grant(Device, String.Format(
                "<scenario guid=\"{0}\" revision=\"{1}\" license_id=\"18\" name=\"Case\">" +
                "<file type=\"scenario\" url=\"{2}\" zipname=\"{0}.scn\" filename=\"Case.scn\" />" +
                "<file type=\"material\" url=\"{3}\" zipname=\"{0}.zip\" filename=\"Case.material.xml\" /></scenario>",
                guid, revision, scenarioUrl, materialUrl));
        }

        public void Dispose()
        {
            Server.Dispose();
            // The server is disposed before the folder is deleted, since it serves files from that
            // folder.
            Directory.Delete(Folder, true);
        }
    }

    // one synchronization through Sync, as the program runs it, and what it told its callers
    sealed class SyncRun
    {
        public Result result;
        public List<string> updateAsked;
        public List<string> downloadAsked;
        public WhitelistSyncArgs whitelistUpdated;
        /// <summary>
        /// finished starts empty, so a sync that downloads nothing leaves Count 0; the other fields
        /// stay null unless the matching callback or event runs.
        /// </summary>
        public List<FileDownloaderQueue.DownloadResult> finished = new List<FileDownloaderQueue.DownloadResult>();

        // tick, when given, is told each progress and current file while the sync runs
        public SyncRun(SyncAnswer update = SyncAnswer.Confirm, SyncAnswer download = SyncAnswer.Confirm, Action<int, string> tick = null)
        {
            var sync = new Sync();
            sync.OnWhitelistUpdated += (sender, e) => whitelistUpdated = e;
            sync.OnFileDownloaded += (sender, e) => finished.Add(e.result);
            // The first callback answers the update question and the second the download question;
            // each records the names it was given.
            sync.Start(names => { updateAsked = names; return update; }, names => { downloadAsked = names; return download; });
            var clock = Stopwatch.StartNew();
            int progress;
            string currentFile;
            List<string> failedScenarios;
            // Every Tick's progress must lie from 0 to 100; after 30 seconds an assertion stops a
            // sync that never ends by throwing out of the constructor.
            while ((result = sync.Tick(out progress, out currentFile, out failedScenarios)) == Result.SyncInProgress)
            {
                Assert.InRange(progress, 0, 100);
                if (tick != null)
                    tick(progress, currentFile);
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30), "the sync did not end");
                Thread.Sleep(10);
            }
        }
    }
}
