using System;
using System.IO;
using Xunit;

namespace Lannoro.Client.Tests
{
    public sealed class SyncTests : IDisposable
    {
        readonly Place place = new Place();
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
            Assert.Equal(new[] { "Case.scn" }, run.downloadAsked);
            Assert.Null(run.updateAsked);
            Assert.Null(run.whitelistUpdated.used);
            Assert.Equal("Case." + guid + ".scn", Assert.Single(run.whitelistUpdated.removed).scenarioName);
            Assert.Equal(3, run.finished.Count);
            Assert.All(run.finished, r => Assert.Equal(FileDownloader.Result.Succeeded, r.result));
            Assert.True(place.Server.HasAcknowledged(Place.Device));
            Assert.True(File.Exists(Config.Get(null).WhitelistFilename()));

            // the downloads lie where FindFilesOnDisk finds them
            var found = new Scenario(null) { scenarioFilename = "Case.scn", materialFilename = "Case.material.xml", guid = guid.ToString() };
            found.FindFilesOnDisk(Config.Get(null).ScenarioFolder(), Config.Get(null).MaterialFolder());
            found.LoadRevisionFromHeader();
            Assert.Equal(1, found.revisionInHeader);
            Assert.Equal("material", File.ReadAllText(found.materialFilenameOnDisk));
        }

        [Theory]
        [InlineData("Confirm", "Ok", 2)]
        [InlineData("Deny", "Ok", 1)]
        [InlineData("Cancel", "Aborted", 1)]
        public void ChangedRevisionAsksToUpdate(string answer, string expected, int revisionOnDisk)
        {
            place.Grant(guid, 1);
            Assert.Equal(Result.Ok, new SyncRun().result);
            place.Grant(guid, 2);

            var run = new SyncRun(update: (SyncAnswer)Enum.Parse(typeof(SyncAnswer), answer));

            Assert.Equal(expected, run.result.ToString());
            Assert.Equal(new[] { "Case.scn" }, run.updateAsked);
            Assert.Equal(revisionOnDisk, Scenario.LoadHeaderDirect(Config.Get(null).CreateScenarioFilename("Case.scn", guid.ToString())).revision);
        }

        [Fact]
        public void DownloadCancelledAbortsBeforeTheWhitelistIsSaved()
        {
            place.Grant(guid, 1);

            var run = new SyncRun(download: SyncAnswer.Cancel);

            Assert.Equal(Result.Aborted, run.result);
            Assert.False(File.Exists(Config.Get(null).WhitelistFilename()));
            Assert.False(place.Server.HasAcknowledged(Place.Device));
        }

        [Fact]
        public void ServerErrorsReachTheCaller()
        {
            Config.DeviceIdSetting = "";
            Assert.Equal(Result.UnknownDevice, new SyncRun().result);

            Config.DeviceIdSetting = Place.Device;
            Config.WhiteListUrl = "http://127.0.0.1:" + Place.FreePort() + "/whitelist/";
            Assert.Equal(Result.NoConnection, new SyncRun().result);
        }
    }
}
