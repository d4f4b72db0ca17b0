/*
 * Runs whole synchronizations against the Place server and checks what reaches disk, the server
 * and the callers. Each test grants scenarios through Place, or in one case serves a scenario from
 * its own HttpListener. It then builds a SyncRun, which blocks until the sync ends. The cases
 * cover a first download, progress within a partly read file, the answers to an update question, a
 * cancelled download, and errors from a missing device id or a port with no server.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace Lannoro.Client.Tests
{
    public sealed class SyncTests : IDisposable
    {
        readonly Place place = new Place();
        /// <summary>
        /// Each test gets a new instance, so a new guid and a new Place.
        /// </summary>
        readonly Guid guid = Guid.NewGuid();

        public void Dispose()
        {
            place.Dispose();
        }

        [Fact]
        public void SyncDownloadsMissingScenarioAndMaterialAfterSavingAndAcknowledgingTheWhitelist()
        {
            place.Grant(guid, 1);

            var run = new SyncRun();

            Assert.Equal(Result.Ok, run.result);
            // Only the scenario's file name is asked about, though a material file is also granted
            // and downloaded.
            Assert.Equal(new[] { "Case.scn" }, run.downloadAsked);
            Assert.Null(run.updateAsked);
            Assert.Null(run.whitelistUpdated.used);
            // The one removed entry is named Case.<guid>.scn, from the granted filename Case.scn
            // and the guid.
            Assert.Equal("Case." + guid + ".scn", Assert.Single(run.whitelistUpdated.removed).scenarioName);
            Assert.Equal(3, run.finished.Count);
            Assert.All(run.finished, r => Assert.Equal(FileDownloader.Result.Succeeded, r.result));
            Assert.True(place.Server.HasAcknowledged(Place.Device));
            Assert.True(File.Exists(Config.Get(null).WhitelistFilename()));

            // the downloads lie where FindFilesOnDisk finds them
            var found = new Scenario(null) { scenarioFilename = "Case.scn", materialFilename = "Case.material.xml", guid = guid.ToString() };
            // Both folders come from the same Config the sync used, so the lookup checks the paths
            // where Sync saved.
            found.FindFilesOnDisk(Config.Get(null).ScenarioFolder(), Config.Get(null).MaterialFolder());
            found.LoadRevisionFromHeader();
            Assert.Equal(1, found.revisionInHeader);
            Assert.Equal("material", File.ReadAllText(found.materialFilenameOnDisk));
        }

        [Fact]
        public void ProgressCountsThePartOfTheCurrentFileAlreadyRead()
        {
            // the scenario comes from the test's own listener, which sends half of it and waits
            string prefix = "http://127.0.0.1:" + Place.FreePort() + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            var rest = new ManualResetEvent(false);
            listener.BeginGetContext(ar =>
            {
                var response = listener.EndGetContext(ar).Response;
                // Two bytes are announced, but the second is sent only after rest is set, so the
                // client stays with half the file read.
                response.ContentLength64 = 2;
                response.OutputStream.Write(new byte[] { 1 }, 0, 1);
                rest.WaitOne();
                response.OutputStream.Write(new byte[] { 2 }, 0, 1);
                response.Close();
            }, null);
            place.Server.Grant(Place.Device, String.Format(
                "<scenario guid=\"{0}\" revision=\"1\" license_id=\"18\" name=\"Case\">" +
                "<file type=\"scenario\" url=\"{1}half\" zipname=\"{0}.scn\" filename=\"Case.scn\" /></scenario>", guid, prefix));
            int halfShown = 0;

            // the rest is sent once progress has moved past the start of the scenario
            var run = new SyncRun(tick: (progress, currentFile) =>
            {
                // The threshold sits just under two of three steps, 66.67 percent; with one of the
                // two bytes read, 2.5 of 3 steps is 83.33, shown as 83.
                if (halfShown == 0 && currentFile == "Case.scn" && progress > 66)
                {
                    halfShown = progress;
                    // Setting rest lets the listener send the second byte, so the sync can finish.
                    rest.Set();
                }
            });
            listener.Close();

            // the whitelist, the acknowledgement and half the scenario: 2.5 of 3 files
            Assert.Equal(83, halfShown);
            Assert.Equal(Result.Ok, run.result);
            Assert.Equal(2, run.finished.Count);
            Assert.All(run.finished, r => Assert.Equal(FileDownloader.Result.Succeeded, r.result));
        }

        [Theory]
        [InlineData("Confirm", "Ok", 2)]
        [InlineData("Deny", "Ok", 1)]
        [InlineData("Cancel", "Aborted", 1)]
        public void ChangedRevisionAsksToUpdate(string answer, string expected, int revisionOnDisk)
        {
            place.Grant(guid, 1);
            // A first sync at revision 1 puts the scenario on disk, so the next sync finds a
            // changed revision rather than a missing file.
            Assert.Equal(Result.Ok, new SyncRun().result);
            place.Grant(guid, 2);

            // The answer arrives as a string and is parsed into SyncAnswer; for example Deny still
            // ends with Ok but leaves revision 1 on disk, while Cancel ends with Aborted.
            var run = new SyncRun(update: (SyncAnswer)Enum.Parse(typeof(SyncAnswer), answer));

            Assert.Equal(expected, run.result.ToString());
            Assert.Equal(new[] { "Case.scn" }, run.updateAsked);
            // The header of the file at the configured path shows whether the update was applied.
            Assert.Equal(revisionOnDisk, Scenario.LoadHeaderDirect(Config.Get(null).CreateScenarioFilename("Case.scn", guid.ToString())).revision);
        }

        [Fact]
        public void DownloadCancelledAbortsBeforeTheWhitelistIsSaved()
        {
            place.Grant(guid, 1);

            var run = new SyncRun(download: SyncAnswer.Cancel);

            Assert.Equal(Result.Aborted, run.result);
            // Neither the whitelist file nor the acknowledgement exists, so the sync stopped at
            // the download question, before both steps.
            Assert.False(File.Exists(Config.Get(null).WhitelistFilename()));
            Assert.False(place.Server.HasAcknowledged(Place.Device));
        }

        [Fact]
        public void ServerErrorsReachTheCaller()
        {
            // The next Place resets Config, so the settings changed in this test do not reach
            // other tests.
            Config.DeviceIdSetting = "";
            Assert.Equal(Result.UnknownDevice, new SyncRun().result);

            Config.DeviceIdSetting = Place.Device;
            // A fresh free port with nothing listening on it makes the whitelist request fail to
            // connect.
            Config.WhiteListUrl = "http://127.0.0.1:" + Place.FreePort() + "/whitelist/";
            Assert.Equal(Result.NoConnection, new SyncRun().result);
        }
    }
}
