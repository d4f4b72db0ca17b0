using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Globalization;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;


namespace Lannoro.Client
{
    // this structure represents a scenario from a say and sid/sif array in the white list xml file
    sealed class Scenario
    {
        /// <summary>
        /// Identity of the scenario, and it must parse as a System.Guid. LoadDataFromWhitelist
        /// rejects an empty or malformed value, and LoadRevisionFromHeader compares it against the
        /// guid stored in the archive header.
        /// </summary>
        public string guid;
        public int revision;
        public string group;
        public string licenseId;
        public DateTime expire;
        public string name;
        public string sku;
        public string scenarioUrl;
        public string scenarioZipname;
        public string scenarioFilename;
        public string materialUrl;
        public string materialZipname;
        public string materialFilename;

        /// <summary>
        /// Derived in LoadDataFromWhitelist from the scenario file extension: true only for
        /// ".patientcase", compared case-insensitively.
        /// </summary>
        public bool isPatientCase;

        // find info once
        string productName;
        /// <summary>
        /// Revision read from the header inside the file on disk. It is left untouched when no file
        /// was found on disk.
        /// </summary>
        public int revisionInHeader;
        /// <summary>
        /// Holds an empty string, not null, when FindFilesOnDisk found no file.
        /// LoadRevisionFromHeader relies on that empty string to skip the header read.
        /// </summary>
        public string scenarioFilenameOnDisk;
        public string materialFilenameOnDisk;

        /// <summary>
        /// Name of the encrypted header entry inside every scenario archive. Create writes it and
        /// LoadHeaderDirect reads it, so both must use the same name.
        /// </summary>
        public const string SimstoreFileName = @"simstore.xml.cy8";

        public Scenario(string _productName)
        {
            productName = _productName;
        }

        private Config GetConfig()
        {
            return Config.Get(productName);
        }

        /// <summary>
        /// A license counts as expired only once more than 24 hours have passed since the expire
        /// time. For example, with an expire time of 10:00 UTC, it still counts as valid at 09:59
        /// UTC the next day.
        /// </summary>
        public bool HasExpired()
        {
            // Only check once a day...
            return ((DateTime.UtcNow - this.expire).TotalHours > 24);
        }

        /// <summary>
        /// Builds the display info for a regular scenario. A name of "SDK build_0.19.scn" becomes
        /// "SDK build_0.19".
        /// </summary>
        public ScenarioInfo GetScenarioInfo()
        {            
            ScenarioInfo info = new ScenarioInfo();
            info.guid = guid;
            info.name = Path.GetFileNameWithoutExtension(scenarioFilename);
            info.group = group;

            info.expired = this.HasExpired();
            if(info.expired)
                info.expireInfo = "Expired";
            // Do not show the info string if the license expires in more than a year
            // since apparently this confuses the customers
            else if ((expire - DateTime.UtcNow).TotalDays < 400)
                info.expireInfo = "Expires " + expire.ToLocalTime().ToString("d", CultureInfo.CurrentCulture);
            else
                info.expireInfo = "";

            // if the scenario is on disk then make this known in the info structure and the customer
            // can later ask to have the existing copy over-written.
            info.scenarioFilenameOnDisk = this.scenarioFilenameOnDisk;
            info.materialFilenameOnDisk = this.materialFilenameOnDisk;
            return info;
        }

        /// <summary>
        /// Same as GetScenarioInfo, but for patient cases. No material is involved, and id is
        /// always empty here.
        /// </summary>
        public PatientCaseInfo GetPatientCaseInfo()
        {            
            PatientCaseInfo info = new PatientCaseInfo();
            info.guid = guid;
            info.name = Path.GetFileNameWithoutExtension(scenarioFilename);
            info.id = "";
            info.expired = this.HasExpired();
            if (info.expired)
                info.expireInfo = "Expired";
            // Do not show the info string if the license expires in more than a year
            // since apparently this confuses the customers
            else if ((expire - DateTime.UtcNow).TotalDays < 400)
                info.expireInfo = "Expires " + expire.ToLocalTime().ToString("d", CultureInfo.CurrentCulture);
            else
                info.expireInfo = "";

            // if the scenario is on disk then make this known in the info structure and the customer
            // can later ask to have the existing copy over-written.
            info.scenarioFilenameOnDisk = this.scenarioFilenameOnDisk;
            return info;
        }

        // this routine writes data associated with this scenario instance to the 
        // supplied xml writer. this data is written when saving the WhiteList xml.
        public void SaveDataToWhitelist(XmlWriter w)
        {
            // Any writer failure is logged and turned into AccessDenied, so callers see one
            // exception type for a failed whitelist save.
            try
            {
                w.WriteStartElement("scenario");
                w.WriteAttributeString("guid", guid);
                w.WriteAttributeString("revision", revision.ToString());
                w.WriteAttributeString("group", group);
                w.WriteAttributeString("license_id", licenseId);
                // Stored as Unix time, so it round-trips through UnixTimeToDateTime in
                // LoadDataFromWhitelist.
                w.WriteAttributeString("expire", Lannoro.Util.DateTimeToUnixTime(expire).ToString());
                // Optional attributes are written only when non-empty. The loader maps a missing
                // attribute back to "".
                if(name != "")
                    w.WriteAttributeString("name", name);
                if (sku != "")
                    w.WriteAttributeString("sku", sku);

                w.WriteStartElement("file");
                w.WriteAttributeString("type", "scenario");
                w.WriteAttributeString("url", scenarioUrl);
                w.WriteAttributeString("zipname", scenarioZipname);
                w.WriteAttributeString("filename", scenarioFilename);
                w.WriteEndElement(); // file

                w.WriteStartElement("file");
                w.WriteAttributeString("type", "material");
                w.WriteAttributeString("url", materialUrl);
                w.WriteAttributeString("zipname", materialZipname);
                w.WriteAttributeString("filename", materialFilename);
                w.WriteEndElement(); // file

                w.WriteEndElement(); // scenario
            }
            catch (Exception e)
            {
                Log.WriteException(e);
                throw new Return.AccessDenied();
            }
        }

        // this routine reads data associated with this scenario instance from the 
        // supplied xml reader. It is here the remote scenario and filenames are read.
        public void LoadDataFromWhitelist( XmlTextReader reader )
        {
            /* expected format for this element
             * 
            <scenario guid="be5eab9c-b762-11df-b57d-01ba95c2a9e6" revision="0" group="" license_id="18" expire="1292104124" name="ABC">
                <file type="scenario" url="/media/18/scen/be5eab9c-b762-11df-b57d-01ba95c2a9e6/be5eab9c-b762-11df-b57d-01ba95c2a9e6.scn" zipname="be5eab9c-b762-11df-b57d-01ba95c2a9e6.scn" filename="SDK build_0.19.scn" />
                <file type="material" url="/media/18/mat/9b521d8c-b752-4e53-bcc9-3c4d029c6f6b/9b521d8c-b752-4e53-bcc9-3c4d029c6f6b.zip" zipname="9b521d8c-b752-4e53-bcc9-3c4d029c6f6b.zip" filename="material96.material_definition.xml" />
            </scenario>
             * */

            try
            {
                // Required attributes (guid, revision, license_id) raise CorruptedData when absent
                // or empty. The optional ones (group, name, sku) default to "".
                guid = reader.GetAttribute("guid");
                if (guid == null || guid == "")
                {
                    Log.WriteLine("'guid' not found in white list");
                    throw new Return.CorruptedData();
                }

                // this throws an exception if the format of the string is not as expected
                new System.Guid(guid);

                // Convert.ToInt32 throws on a non-numeric value. The general catch below turns
                // that into CorruptedData.
                string sRev = reader.GetAttribute("revision");
                if (sRev == null || sRev == "")
                {
                    Log.WriteLine("'revision' not found in white list");
                    throw new Return.CorruptedData();
                }
                revision = Convert.ToInt32(sRev);

                licenseId = reader.GetAttribute("license_id");
                if (licenseId == null || licenseId == "")
                {
                    Log.WriteLine("'license_id' not found in white list");
                    throw new Return.CorruptedData();
                }

                group = reader.GetAttribute("group") ?? "";

                // A missing or empty expire attribute means no expiry: DateTime.MaxValue never
                // satisfies HasExpired.
                string expireStr = reader.GetAttribute("expire");
                if (String.IsNullOrEmpty(expireStr))
                    expire = DateTime.MaxValue;
                else
                    expire = Lannoro.Util.UnixTimeToDateTime(Convert.ToInt64(expireStr));

                name = reader.GetAttribute("name") ?? "";
                sku  = reader.GetAttribute("sku") ?? "";

                // Reads forward from the scenario start element to its end element. The reader
                // must be positioned on the start element on entry, and leaves it on the end
                // element. A second file element of the same type overwrites the first.
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element && reader.Name == "file")
                    {
                        // also verifies the existance of a type attribute
                        if (reader.GetAttribute("type") == "scenario")
                        {
                            // note: the urls can be empty strings but must not be nil.
                            scenarioUrl = reader.GetAttribute("url");
                            scenarioZipname = reader.GetAttribute("zipname");
                            scenarioFilename = reader.GetAttribute("filename");
                        }
                        if( reader.GetAttribute("type") == "material" )
                        {
                            // note: the urls can be empty strings but must not be nil.
                            materialUrl = reader.GetAttribute("url");
                            materialZipname = reader.GetAttribute("zipname");
                            materialFilename = reader.GetAttribute("filename");
                        }
                    }
                    // stop loop when this scenario element has been handled. note that the 
                    // filenames and urls can be missing.
                    if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "scenario")
                        break;
                }

                // After the loop, a missing url or zipname becomes "". Only the scenario filename
                // is mandatory. An empty material filename means the scenario has no material, and
                // StartDownloadScenarios then queues no material download.
                if (scenarioUrl == null)
                    scenarioUrl = "";
                if (scenarioZipname == null)
                    scenarioZipname = "";
                if (scenarioFilename == null || scenarioFilename == "")
                {
                    Log.WriteLine(String.Format("white list element for guid '{0}' did not contain a scenario file name", guid));
                    throw new Return.CorruptedData();
                }

                if (materialUrl == null)
                    materialUrl = "";
                if (materialZipname == null)
                    materialZipname = "";
                if (materialFilename == null)
                    materialFilename = "";

                isPatientCase = (Path.GetExtension(scenarioFilename).ToLower() == ".patientcase");
            }
            catch (Return.CorruptedData)
            {
                // Rethrown as is so the specific log message above is not followed by a second,
                // generic one.
                throw;
            }
            catch (Exception e)
            {
                Log.WriteException(e);
                throw new Return.CorruptedData();
            }
        }

        // this routine finds the scenario and material files in the supplied folder.
        // the filenames are external names as indicated by the whitelist. Note that
        // the on disk filename is guid_filename. The material filename can be empty
        // at this stage. We can not look for material files since the scenario file
        // used after decryption.
        public void FindFilesOnDisk(string scenarioFolder, string materialFolder)
        {
            // the plugin selects the scenario files in Documents...Scenario
            scenarioFilenameOnDisk = GetConfig().CreateScenarioFilename(this.scenarioFilename, this.guid);
            // Resets the on-disk name to "" when the file is absent, so later checks treat "" as
            // "not on disk".
            if(!File.Exists(scenarioFilenameOnDisk))
                scenarioFilenameOnDisk = "";

            materialFilenameOnDisk = GetConfig().CreateMaterialFilename(this.materialFilename, this.guid);
            if (!File.Exists(materialFilenameOnDisk))
                materialFilenameOnDisk = "";
        }

        // this method loads the revision number from a scenario header. This is
        // to determine if it is necessary to load .mat files.
        public void LoadRevisionFromHeader()
        {
            // note that this does not account for locale where the decrypted scenario header
            // should be saved on disk in the stored locale as well...
            if (this.scenarioFilenameOnDisk == "")
                return;

            // Throws CorruptedData if the archive, the header entry or its decryption is bad. The
            // null check is a further guard.
            var header = LoadHeaderDirect(this.scenarioFilenameOnDisk);
            if(header == null )
            {
                throw new Return.CorruptedData();
            }

            // A header whose guid differs from the whitelist entry is treated as corruption, not
            // as a different revision.
            if (header.guid != new System.Guid(guid))
            {
                Log.WriteLine(string.Format( "Header guid was wrong in file '{0}' within scenario file '{1}'", SimstoreFileName, this.scenarioFilenameOnDisk ));
                throw new Return.CorruptedData();
            }

            revisionInHeader = header.revision;
        }

        /// <summary>
        /// Opens the archive with the shared zip password and decrypts the header entry. Every
        /// failure surfaces as CorruptedData. A missing entry is reported by FindZipEntry as
        /// CorruptedData.
        /// </summary>
        public static Lannoro.Scenario.ScenarioHeader LoadHeaderDirect(string scenarioFilename)
        {
            Lannoro.Scenario.ScenarioHeader header = new Lannoro.Scenario.ScenarioHeader();
            try
            {
                // open cya file
                using (ZipFile zip = new ZipFile(scenarioFilename))
                {
                    // The password must be set before any entry stream is opened.
                    zip.Password = Lannoro.Util.GetZipPassword();

                    // open simstore in cya file
                    using (Stream inFile = Util.FindZipEntry(zip, SimstoreFileName))
                    {
                        // make stream object that deciphers stream
                        using (var crypt = new Crypt(inFile, Crypt.Direction.Decrypt))
                        {
                            // read header from the hidden file
                            if (!header.fromXml(new XmlTextReader(crypt)))
                            {
                                // The header is parsed before FlushFinal. FlushFinal then confirms
                                // that the decrypted stream ended correctly, so a wrong key that
                                // still yields parseable XML is rejected.
                                throw new Return.CorruptedData();
                            }

                            // assert that header is actually decrypted!
                            if (!crypt.FlushFinal())
                            {
                                throw new Return.CorruptedData();
                            }
                        }
                    }
                }
            }
            catch ( Return.CorruptedData )
            {
                throw;
            }
            catch
            {
                Log.WriteLine("Corrupted simstore.xml.cy8 file: " + scenarioFilename);
                throw new Return.CorruptedData();
            }
            return header;
        }

        // return an open zip file that is ready for a script file to be added.
        // on error "null" is returned..
        public static ICSharpCode.SharpZipLib.Zip.ZipOutputStream Create(string filename, string script, Lannoro.Scenario.ScenarioHeader header)
        {
            // Writes two encrypted entries, the header first and then the guid plus script, and
            // returns the open stream for further entries. The caller owns the stream and must
            // close it to finish the archive.
            ICSharpCode.SharpZipLib.Zip.ZipOutputStream zip = null;
            try
            {
                zip = Util.CreateZip(filename);

                byte[] buf = new byte[256];

                // add our file to the zip archive that contains the guid of the scenario and the 
                // lua script itself. Scenario.cpp and Editor.cpp expects it like this!

                // open a stream in memory, this stream represents the multiplexed file that is to
                // be created
                using (var inFile = new MemoryStream())
                {
                    // create output cypher that encrypts the file we write next
                    using (Crypt crypt = new Crypt(inFile, Crypt.Direction.Encrypt))
                    {

                        // create xml in the multiplexed file specified. this is the header xml.
                        var settings = new XmlWriterSettings();

                        // The header XML is UTF-8. LoadHeaderDirect reads it back with an
                        // XmlTextReader over the decrypted stream.
                        settings.Encoding = System.Text.Encoding.UTF8;

                        // set XML formatting to be human readable
                        settings.Indent = true;
                        settings.IndentChars = "\t";

                        // encrypt the supplied xml data and write it into the multiplexed file specified
                        using (XmlWriter w = XmlWriter.Create(crypt, settings))
                            header.asXml(w);

                        // The entry is added only after FlushFinal succeeds. Encryption finishes
                        // inside the using block, before inFile is measured and copied.
                        if (!crypt.FlushFinal())
                        {
                            throw new Return.AccessDenied();
                        }
                    }

                    // add the created file to the ZIP archive. This file is the header xml file.
                    var ze = new ZipEntry(SimstoreFileName);
                    ze.DateTime = DateTime.Now;
                    // Size is set from the finished memory stream. The entry is written only after
                    // the Crypt is disposed, so the length is final.
                    ze.Size = inFile.Length;
                    zip.PutNextEntry(ze);
                    // Rewinds the memory stream, since the writes left it positioned at the end.
                    inFile.Seek(0, SeekOrigin.Begin);
                    StreamUtils.Copy(inFile, zip, buf);
                    zip.CloseEntry();
                }

                // open a stream in memory, this stream represents the multiplexed file that is to
                // be created
                using (var inFile = new MemoryStream())
                {
                    // create output cypher that encrypts the file we write next
                    using (Crypt crypt = new Crypt(inFile, Crypt.Direction.Encrypt))
                    {
                        // Write the GUID in plain text.
                        byte[] guidBytes = header.guid.ToByteArray();
                        // The 16 guid bytes come first, followed by the UTF-8 script, both inside
                        // the same encrypted entry.
                        crypt.Write(guidBytes, 0, guidBytes.Length);

                        // write script into file
                        byte[] scriptBytes = System.Text.Encoding.UTF8.GetBytes(script);
                        crypt.Write(scriptBytes, 0, scriptBytes.Length);

                        crypt.FlushFinal();
                    }

                    // add the created file to the ZIP archive. This file is the encrypted guid and lua script
                    var ze = new ZipEntry("Scenario.xml.cy8");
                    ze.DateTime = DateTime.Now;
                    ze.Size = inFile.Length;
                    zip.PutNextEntry(ze);
                    inFile.Seek(0, SeekOrigin.Begin);
                    StreamUtils.Copy(inFile, zip, buf);
                    zip.CloseEntry();
                }
            }
            catch (Return.AccessDenied)
            {
                // Rethrown unchanged so a failed header encryption reaches the caller as
                // AccessDenied.
                throw;
            }
            catch (Exception e)
            {
                Log.WriteException(e, "Unexpected exception occurred when encrypting script");
            }
            return zip;
        }

        // load entire comment file in zip as a string, return that string
        public static string LoadCommentDirect(string scenarioFilename)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // Comment.txt is decoded as UTF-8.
                var utf8 = Encoding.UTF8;
                using (ZipFile zip =new ZipFile(scenarioFilename))
                {
                    zip.Password = Lannoro.Util.GetZipPassword();

                    using (Stream file = Util.FindZipEntry(zip, "Comment.txt"))
                    {
                        byte[] buf = new byte[256];
                        // A stateful Decoder is used so a multi-byte UTF-8 character split across
                        // two 256-byte reads is still decoded correctly.
                        Decoder decoder = utf8.GetDecoder();
                        // Sized for the worst case of one 256-byte buffer, so GetChars never
                        // overflows the char array.
                        char[] chars = new char[utf8.GetMaxCharCount(buf.Length)];
                        int read_bytes = 0;
                        do
                        {
                            read_bytes = file.Read(buf, 0, buf.Length);
                            if (read_bytes > 0)
                            {
                                int char_count = decoder.GetChars(buf, 0, read_bytes, chars, 0);
                                sb.Append(chars, 0, char_count);
                            }
                        }
                        while (read_bytes > 0);
                        file.Close();
                    }
                }
            }
            catch (Return.CorruptedData)
            {
            }
            catch (Exception e)
            {
                // A missing Comment.txt makes FindZipEntry throw CorruptedData, which the catch
                // above swallows, so the method returns "". Other failures are logged and rethrown
                // as CorruptedData.
                Log.WriteException(e, "Corrupted scenario file: " + scenarioFilename);
                throw new Return.CorruptedData();
            }
            return sb.ToString();
        }
    }
}
