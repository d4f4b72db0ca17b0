/*
 * Holds one device's whitelist. LoadFromStream reads the server's XML into Scenario objects, and
 * ValidateNewWhitelist rejects a list meant for another device or a clock that is behind the last
 * sync. The query methods split the scenarios by what Scenario.FindFilesOnDisk and
 * LoadScenarioHeaderInfo record. Save writes the same XML back to the product's whitelist file,
 * and SaveHiddenData stores the timestamp that the next validation compares against. Every path
 * comes from the Config cached for productName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Lannoro.Client
{
    // the scenarios that this device is licensed for, as the scenario server lists them:
    // <whitelist device_id="..."> holding one <scenario> element each
    sealed class Whitelist
    {
        string productName;
        string deviceId;
        List<Scenario> scenarios = new List<Scenario>();

        public Whitelist(string productName)
        {
            this.productName = productName;
        }

        private Config GetConfig()
        {
            return Config.Get(productName);
        }

        public void LoadFromStream(Stream stream)
        {
            try
            {
                // Scenario elements count only after the whitelist element, and a document whose
                // root has another name, such as <list/>, ends in WhitelistNotFound.
                bool found = false;
                var reader = new XmlTextReader(stream);
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                        continue;
                    if (reader.Name == "whitelist")
                    {
                        found = true;
                        // A missing device_id leaves deviceId null, which then fails the device
                        // check unless the configured DeviceId is null too.
                        deviceId = reader.GetAttribute("device_id");
                    }
                    else if (found && reader.Name == "scenario")
                    {
                        var scenario = new Scenario(productName);
                        scenario.LoadDataFromWhitelist(reader);
                        scenarios.Add(scenario);
                    }
                }
                if (!found)
                    throw new Return.WhitelistNotFound();
            }
            catch (XmlException e)
            {
                // Malformed XML is logged and reported as CorruptedData rather than as the
                // XmlException.
                Log.WriteException(e);
                throw new Return.CorruptedData();
            }
        }

        public void ValidateNewWhitelist()
        {
            if (deviceId != GetConfig().DeviceId())
            {
                Log.WriteLine(String.Format("White list is for device '{0}', not for this device", deviceId));
                throw new Return.DeviceIDError();
            }

            // a clock turned back behind the last sync would make expired licences look valid again
            string hiddenFile = GetConfig().HiddenDataFilename();
            if (File.Exists(hiddenFile))
            {
                using (var file = File.OpenRead(hiddenFile))
                using (var crypt = new Crypt(file, Crypt.Direction.Decrypt))
                {
                    // The file holds one Int64 of ticks, as SaveHiddenData writes it; eight bytes
                    // encrypt to a single 16-byte AES block with PKCS7 padding.
                    var lastSync = new DateTime(new BinaryReader(crypt).ReadInt64(), DateTimeKind.Utc);
                    // Reading to the end checks the padding, so a file that was damaged or written
                    // under another key is reported as CorruptedData instead of its ticks being
                    // used.
                    if (!crypt.FlushFinal())
                        throw new Return.CorruptedData();
                    // A current timestamp earlier than the stored one, for example after the clock
                    // has been set back a day, fails with ClockError.
                    if (Util.GetTimestamp() < lastSync)
                    {
                        Log.WriteLine("The clock is behind the time of the last sync: " + lastSync.ToString("u"));
                        throw new Return.ClockError();
                    }
                }
            }
        }

        public void FindFilesOnDisk()
        {
            foreach (var scenario in scenarios)
                scenario.FindFilesOnDisk(GetConfig().ScenarioFolder(), GetConfig().MaterialFolder());
        }

        public void LoadScenarioHeaderInfo()
        {
            foreach (var scenario in scenarios)
                scenario.LoadRevisionFromHeader();
        }

        public List<Scenario> GetListOfScenariosMissingOnDisk()
        {
            return scenarios.FindAll(s => s.scenarioFilenameOnDisk == "");
        }

        public List<Scenario> FindScenariosToUpdate()
        {
            // A scenario needs an update when its file is on disk but the revision in its header
            // differs from the whitelist's revision, whether higher or lower.
            return scenarios.FindAll(s => s.scenarioFilenameOnDisk != "" && s.revisionInHeader != s.revision);
        }

        public List<Scenario> GetListOfScenariosFoundOnDiskAsScenarioList()
        {
            return scenarios.FindAll(s => s.scenarioFilenameOnDisk != "" && !s.isPatientCase);
        }

        public List<Scenario> GetListOfPatientCasesFoundOnDiskAsScenarioList()
        {
            return scenarios.FindAll(s => s.scenarioFilenameOnDisk != "" && s.isPatientCase);
        }

        // writes the whitelist in the form it was loaded in to the product's whitelist file
        public void Save()
        {
            try
            {
                string filename = GetConfig().WhitelistFilename();
                Directory.CreateDirectory(Path.GetDirectoryName(filename));
                using (XmlWriter w = XmlWriter.Create(filename, new XmlWriterSettings { Indent = true }))
                {
                    w.WriteStartElement("whitelist");
                    w.WriteAttributeString("device_id", deviceId);
                    foreach (var scenario in scenarios)
                        scenario.SaveDataToWhitelist(w);
                    w.WriteEndElement();
                }
            }
            catch (Return.AccessDenied)
            {
                // AccessDenied passes through unchanged; any other failure, such as a folder that
                // cannot be created, is logged and turned into AccessDenied.
                throw;
            }
            catch (Exception e)
            {
                Log.WriteException(e);
                throw new Return.AccessDenied();
            }
        }

        // the task that tells the server that this device stored the whitelist
        public void MakeAcknowledgement(ref FileDownloaderQueue.DownloadTaskQueue ackTask)
        {
            ackTask.task.url = Config.WhiteListUrl + GetConfig().DeviceId() + "/ack";
            ackTask.taskName = "";
        }

        // stores the time of this sync, which ValidateNewWhitelist checks the clock against
        public void SaveHiddenData()
        {
            using (var file = File.Create(GetConfig().HiddenDataFilename()))
            using (var crypt = new Crypt(file, Crypt.Direction.Encrypt))
            {
                new BinaryWriter(crypt).Write(Util.GetTimestamp().Ticks);
                // FlushFinal writes the padded final block, so the file holds the single 16-byte
                // block that ValidateNewWhitelist reads back.
                crypt.FlushFinal();
            }
        }
    }
}
