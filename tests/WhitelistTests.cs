/*
 * Tests Whitelist loading, saving and validation with XML built in memory and the files named by
 * Config, which Place points at a temp folder. Load parses a string through LoadFromStream.
 * Element builds a scenario entry with a new guid and a given expire time in Unix seconds. The
 * tests check that expiry survives a save and load, that malformed XML or a wrong root element is
 * rejected, and that validation checks the device id and the last sync time kept in the hidden
 * data.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Lannoro.Client.Tests
{
    public sealed class WhitelistTests : IDisposable
    {
        readonly Place place = new Place();

        public void Dispose()
        {
            place.Dispose();
        }

        static Whitelist Load(string xml)
        {
            var whitelist = new Whitelist(null);
            whitelist.LoadFromStream(new MemoryStream(Encoding.UTF8.GetBytes(xml)));
            return whitelist;
        }

        static string Element(long expire)
        {
            return "<scenario guid=\"" + Guid.NewGuid() + "\" revision=\"1\" license_id=\"18\" expire=\"" + expire + "\">" +
                "<file type=\"scenario\" url=\"\" zipname=\"\" filename=\"Case.scn\" /></scenario>";
        }

        [Fact]
        public void ExpireSurvivesSaveAndLoadToTheSecond()
        {
            long now = Lannoro.Util.DateTimeToUnixTime(DateTime.UtcNow);
            // The three expiries are a fixed past time and times 23 and 25 hours before now, one
            // on each side of the 24-hour limit.
            var saved = Load("<whitelist device_id=\"device-1\">" + Element(1292104124) + Element(now - 23 * 3600) + Element(now - 25 * 3600) + "</whitelist>");
            saved.Save();

            var loaded = new Whitelist(null);
            using (var file = File.OpenRead(Config.Get(null).WhitelistFilename()))
                loaded.LoadFromStream(file);
            // No scenario file exists on disk, so all three entries come back as missing, in XML
            // order, which the indexes below rely on.
            loaded.FindFilesOnDisk();
            var scenarios = loaded.GetListOfScenariosMissingOnDisk();

            Assert.Equal(new DateTime(2010, 12, 11, 21, 48, 44, DateTimeKind.Utc), scenarios[0].expire);
            Assert.Equal(now - 23 * 3600, Lannoro.Util.DateTimeToUnixTime(scenarios[1].expire));
            // a licence counts as expired once more than 24 hours have passed
            Assert.False(scenarios[1].HasExpired());
            Assert.True(scenarios[2].HasExpired());
        }

        [Theory]
        [InlineData("<whitelist device_id=\"device-1\"><scenario", typeof(Return.CorruptedData))]
        [InlineData("<list device_id=\"device-1\" />", typeof(Return.WhitelistNotFound))]
        public void LoadRejectsMalformedXmlAndAMissingWhitelist(string xml, Type error)
        {
            Assert.Throws(error, () => Load(xml));
        }

        [Fact]
        public void ValidateRejectsAnotherDeviceAndAClockBehindTheLastSync()
        {
            // device-2 differs from the device-1 that Place puts in Config, so validation throws
            // DeviceIDError.
            Assert.Throws<Return.DeviceIDError>(() => Load("<whitelist device_id=\"device-2\" />").ValidateNewWhitelist());

            var whitelist = Load("<whitelist device_id=\"device-1\" />");
            whitelist.Save();
            // Saving the whitelist and the hidden data records a last sync at the current time,
            // which validation then accepts.
            whitelist.SaveHiddenData();
            whitelist.ValidateNewWhitelist();

            // the last sync as the hidden data holds it lies an hour ahead of this clock
            using (var file = File.Create(Config.Get(null).HiddenDataFilename()))
            using (var crypt = new Crypt(file, Crypt.Direction.Encrypt))
            {
                new BinaryWriter(crypt).Write(DateTime.UtcNow.AddHours(1).Ticks);
                crypt.FlushFinal();
            }
            Assert.Throws<Return.ClockError>(() => whitelist.ValidateNewWhitelist());
        }
    }
}
