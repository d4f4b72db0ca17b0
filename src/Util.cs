/*
 * Wraps SharpZipLib reading, writing and extraction so that every archive opened, created or
 * unpacked here uses the password from Lannoro.Util.GetZipPassword. Library and IO failures are
 * turned into the program's Return exceptions, mostly CorruptedData or AccessDenied. The file also
 * creates uniquely named temp folders under the configured Lannoro temp folder and deletes them
 * recursively. UnzipToTempFolder calls CreateTempFolder when handed an empty folder and hands the
 * new path back through its ref argument, so the caller can pass it to RemoveTempFolder later.
 */
using System;
using System.IO;
using System.Security;

using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;


namespace Lannoro.Client
{
    sealed class Util
    {
        /// extract the zip file to a folder specified. if an empty string is given then a temporary folder is created.
        public static void UnzipToTempFolder(string filename, ref string folder)
        {
            try
            {
                // Only an empty string asks for a new temp folder; any other value is used as the
                // extraction target as given.
                if (folder == "")
                {
                    folder = CreateTempFolder();
                }

                FastZip fastZip = new FastZip();
                fastZip.Password = Lannoro.Util.GetZipPassword();
                fastZip.ExtractZip(filename, folder, "");
            }
            catch (Return.AccessDenied)
            {
                // AccessDenied, which CreateTempFolder can throw, passes through unchanged, while
                // every other failure is reported as CorruptedData.
                throw;
            }
            catch
            {
                throw new Return.CorruptedData();
            }
        }

        // open entry within zip file for read
        public static Stream FindZipEntry(ZipFile zip, string name)
        {
            try
            {
                // With ignoreCase false the entry name must match exactly, including case; a
                // negative index means the entry is missing and is reported as CorruptedData,
                // which the catch below rethrows unchanged.
                int indexInZip = zip.FindEntry(name, false);
                if (indexInZip < 0)
                    throw new Return.CorruptedData();
                // The returned stream reads from the open ZipFile, so in Scenario it is disposed
                // inside the using block of the ZipFile it came from.
                return zip.GetInputStream(indexInZip);
            }
            catch (FileNotFoundException)
            {
                throw new Return.FileNotFound();
            }
            catch (SecurityException)
            {
                throw new Return.AccessDenied();
            }
            catch (Return.CorruptedData)
            {
                throw;
            }
        }

        // open zip file for read
        public static ZipFile GetZip(string filename)
        {
            try
            {
                ZipFile zip = new ZipFile(filename);
                // The caller owns the returned ZipFile and must dispose it.
                zip.Password = Lannoro.Util.GetZipPassword();
                return zip;
            }
            catch (FileNotFoundException)
            {
                throw new Return.FileNotFound();
            }
            catch (SecurityException)
            {
                throw new Return.AccessDenied();
            }
            catch
            {
                throw;
            }
        }

        // create zip file.
        public static ZipOutputStream CreateZip(string filename)
        {
            try
            {
                // FileMode.Create truncates an existing file, and IsStreamOwner makes closing the
                // ZipOutputStream also close this FileStream.
                var zipOut = new ZipOutputStream(new FileStream(filename, FileMode.Create, FileAccess.Write))
                {
                    Password = Lannoro.Util.GetZipPassword(),
                    IsStreamOwner = true
                };
                // Level 3 on the 0 to 9 scale favours speed over the smallest output.
                zipOut.SetLevel(3); //  0=not compressed, 3=pretty good compression

                return zipOut;
            }
            catch (SecurityException)
            {
                throw new Return.AccessDenied();
            }
            catch (IOException)
            {
                throw new Return.AccessDenied();
            }
        }

        // extract the full zip file to the supplied folder
        public static void UnzipToFolder(string filename, string folder)
        {
            try
            {
                FastZip fastZip = new FastZip();
                fastZip.Password = Lannoro.Util.GetZipPassword();

                fastZip.ExtractZip(filename, folder, "");
            }
            catch
            {
                throw new Return.CorruptedData();
            }
        }

        // compress the folder to give zip
        public static void ZipFromFolder(string filename, string folder)
        {
            try
            {
                FastZip fastZip = new FastZip();
                fastZip.Password = Lannoro.Util.GetZipPassword();

                // The true argument makes the archive include subfolders.
                fastZip.CreateZip(filename, folder, true, "");
            }
            catch (Exception e)
            {
                Log.WriteException(e);
                throw new Return.AccessDenied();
            }
        }

        // all temp folders are created here. the folder name is unique and is matched by having the "t" prefix.
        public static string CreateTempFolder()
        {
            string tempFolder = Config.LannoroTempFolder();
            string newTempFolder = "";
            try
            {
                bool ok = false;
                while (!ok)
                {
                    // The "t" prefix marks temp folders, for example t3f2a…, inside the Lannoro
                    // temp folder.
                    newTempFolder = tempFolder + "\\t" + System.Guid.NewGuid().ToString();
                    // A file with the same name also counts as taken, and the loop keeps drawing
                    // new guids until a free name turns up.
                    if (!Directory.Exists(newTempFolder) && !File.Exists(newTempFolder))
                    {
                        Directory.CreateDirectory(newTempFolder);
                        ok = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteException(e);
                throw new Return.AccessDenied();
            }
            return newTempFolder;
        }

        public static void RemoveTempFolder(string folder)
        {
            try
            {
                // The recursive delete removes the folder and its contents, and any failure,
                // including a missing folder, is logged and reported as AccessDenied.
                Directory.Delete(folder, true);
            }
            catch (Exception e)
            {
                Log.WriteException(e);
                throw new Return.AccessDenied();
            }
        }

        public static DateTime GetTimestamp()
        {
            return DateTime.UtcNow;
        }
    }
}
