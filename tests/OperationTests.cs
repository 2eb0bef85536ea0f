/*
 * Exercises the service's file operations against the shared host. xUnit builds a new
 * OperationTests for every test, so the constructor logs in each time and reads the user's folder
 * path. That path ends in a backslash and is prefixed to relative names. Many tests also aim
 * reads, writes, moves and deletes at a file in the temporary folder above the user folders. They
 * check that each such call faults or does nothing, leaving the text "outside" in place. Because
 * tests share folders, some of them first clear, or later restore, what they depend on.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Xunit;

namespace WcfService1TestUploader.Tests
{
    [Collection("host")]
    public class OperationTests
    {
        private readonly HostFixture host;
        private readonly IService1 client;
        private readonly string key;
        private readonly string userFolder;

        public OperationTests(HostFixture host)
        {
            this.host = host;
            client = host.Client;
            key = host.AppKey;
            host.LogIn();
            userFolder = client.getDSTPath(key);
        }

        // A file outside the user's folders, which no operation may read, change or remove.
        private string Outside(string name)
        {
            // Temp holds the four data folders, so this file lies next to them but inside none of
            // them; an existing file is overwritten.
            File.WriteAllText(Path.Combine(host.Temp, name), "outside");
            return Path.Combine(host.Temp, name);
        }

        [Fact]
        public void SessionFacts()
        {
            // The host is started by this test process, so the service runs as the same OS user.
            Assert.Equal(Environment.UserName, client.getAppPoolUser(key));
            Assert.Equal("", client.getDSTPath("wrong-key"));
            Assert.Equal("", client.getAppPoolUser("wrong-key"));
        }

        [Fact]
        public void SpaceQuota()
        {
            // The source folder is emptied first so that the usage counts only the two uploads
            // below.
            client.deleteAllSyncFiles(key);
            Assert.Equal("OK", client.UploadFile(key, new byte[1536 * 1024], "quota1.bin"));
            Assert.Equal("OK", client.UploadFile(key, new byte[1536 * 1024], "quota2.bin"));
            // Two uploads of 1536 KiB are 1,572,864 bytes each, which makes 3,145,728 bytes,
            // exactly 3 MiB.
            Assert.Equal(3, client.getActualSpaceUsageMB(key));
            Assert.Equal(1000, client.getUploadSizeLimitInMB(key));

            string quotas = Path.Combine(host.Site, "SpaceUsageManagement.xml");
            string listed = File.ReadAllText(quotas);
            // Replacing the user's name removes the user from the quota file, and the limit is
            // expected to fall back to 500 without restarting the host.
            File.WriteAllText(quotas, listed.Replace(HostFixture.User, "someoneelse"));
            try
            {
                Assert.Equal(500, client.getUploadSizeLimitInMB(key));
            }
            finally
            {
                File.WriteAllText(quotas, listed);
            }
        }

        [Fact]
        public void WholeFiles()
        {
            byte[] data = Encoding.UTF8.GetBytes("whole file");
            Assert.Equal("OK", client.UploadFile(key, data, "whole.txt"));
            // downloadFile takes a full path, while UploadFile takes a name relative to the user's
            // folder.
            Assert.Equal(data, client.downloadFile(key, userFolder + "whole.txt"));

            string folder = userFolder + "pathFolder";
            client.createDirectory(key, folder);
            Assert.Equal("OK", client.UploadFilePath(key, data, "inFolder.txt", folder));
            Assert.Equal(data, client.downloadFilePath(key, "inFolder.txt", folder));
            // Uploading into a missing folder returns a message that names it, rather than a
            // fault.
            Assert.Contains("noSuchFolder", client.UploadFilePath(key, data, "inFolder.txt", userFolder + "noSuchFolder"));

            string outside = Outside("whole.txt");
            Assert.ThrowsAny<FaultException>(() => client.downloadFile(key, outside));
            Assert.ThrowsAny<FaultException>(() => client.downloadFilePath(key, "whole.txt", host.Temp));
            // A refused upload is expected to answer with something other than OK rather than a
            // fault.
            Assert.NotEqual("OK", client.UploadFilePath(key, data, "whole.txt", host.Temp));
            Assert.Equal("outside", File.ReadAllText(outside));
        }

        [Fact]
        public void ChunkedTransfer()
        {
            string sparse = host.Folder("strSourcePath") + "sparse.bin";
            foreach (int megabytes in new[] { 255, 256 })
            {
                using (FileStream file = new FileStream(sparse, FileMode.Create))
                {
                    // SetLength gives the file its size without writing data, so 255 and 256 MiB
                    // cost little disk where the file system keeps sparse files.
                    file.SetLength(megabytes * 1024L * 1024L);
                }
                // The file is written through the test's own view of the source folder, and the
                // service sees it under userFolder. One part is expected at 255 MiB and 26 parts
                // at 256 MiB.
                Assert.Equal(megabytes == 255 ? 1 : 26, client.splitNumberOfFiles(key, userFolder + "sparse.bin"));
            }
            client.deleteFileOnServer(key, userFolder + "sparse.bin");

            byte[] data = new byte[100000];
            new Random(1).NextBytes(data);
            Assert.Equal("OK", client.UploadFile(key, data, "chunked.bin"));
            // The merged folder is not created beforehand, so AppendMerge is expected to create
            // it.
            string merged = userFolder + "merged\\";
            for (int i = 0; i < 3; i++)
            {
                // Parts 0, 1 and 2 of 3 are appended in order, and the merged file must equal the
                // original 100000 bytes.
                client.AppendMerge(key, client.downloadFileV3(key, "chunked.bin", userFolder, 3, i), merged, "chunked.bin");
            }
            Assert.Equal(data, client.downloadFile(key, merged + "chunked.bin"));

            string outside = Outside("chunked.bin");
            Assert.ThrowsAny<FaultException>(() => client.downloadFileV3(key, "chunked.bin", host.Temp + "/", 1, 0));
            // The part is fetched from the user's folder; only the merge target lies outside, so
            // the fault comes from AppendMerge.
            Assert.ThrowsAny<FaultException>(() => client.AppendMerge(key, client.downloadFileV3(key, "chunked.bin", userFolder, 3, 0), host.Temp + "/", "chunked.bin"));
            Assert.Equal("outside", File.ReadAllText(outside));
        }

        [Fact]
        public void ZeroByteFiles()
        {
            client.createZeroFile(key, userFolder + "zero.bin");
            Assert.True(client.checkIfFileZeroBytes(key, userFolder + "zero.bin"));
            Assert.Equal("OK", client.UploadFile(key, new byte[1], "one.bin"));
            Assert.False(client.checkIfFileZeroBytes(key, userFolder + "one.bin"));
            Assert.ThrowsAny<FaultException>(() => client.createZeroFile(key, Outside("zero.bin")));
            Assert.Equal("outside", File.ReadAllText(host.Temp + "/zero.bin"));
        }

        [Fact]
        public void SyncRunListing()
        {
            client.createDirectory(key, userFolder + "syncFolder");
            Assert.Equal("OK", client.UploadFilePath(key, new byte[1], "syncFile.txt", userFolder + "syncFolder"));
            string syncFile = client.startSyncRun(key);
            // The listing's name is syncSRV+ followed by eight digits, a dash, six digits and then
            // .txt.
            Assert.Matches(@"^syncSRV\+\d{8}-\d{6}\.txt$", syncFile);

            string[] lines = File.ReadAllLines(host.Folder("strSyncPath") + syncFile);
            // Lines take the form D?path for folders and F?path?time for files. Paths start with
            // '/' relative to the user's folder, and times give the last write time as
            // ddMMyyyy-HHmmss.
            Assert.Contains(lines, line => line.StartsWith("D?/syncFolder?"));
            Assert.Contains("F?/syncFolder/syncFile.txt?" + File.GetLastWriteTime(host.Folder("strSourcePath") + "syncFolder/syncFile.txt").ToString("ddMMyyyy-HHmmss"), lines);
            // Every folder line must come before the first file line.
            Assert.True(Array.FindLastIndex(lines, line => line.StartsWith("D?")) < Array.FindIndex(lines, line => line.StartsWith("F?")));

            // The zip with the same base name is expected to hold the listing.
            byte[] zip = client.downloadSyncFile(key, syncFile.Replace(".txt", ".zip"));
            using (ZipArchive archive = new ZipArchive(new MemoryStream(zip)))
            {
                Assert.Contains(archive.Entries, entry => entry.Name == syncFile);
            }

            MemoryStream upload = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, which is when
            // the zip's central directory is written.
            using (ZipArchive archive = new ZipArchive(upload, ZipArchiveMode.Create, true))
            {
                using (StreamWriter writer = new StreamWriter(archive.CreateEntry("syncClient.txt").Open()))
                {
                    writer.Write("F?/clientFile.txt?01012024-000000");
                }
            }
            Assert.Equal("OK", client.UploadSyncFile(key, upload.ToArray(), "syncClient.zip"));
            // The uploaded zip is expected to be unpacked into the sync folder.
            Assert.True(File.Exists(host.Folder("strSyncPath") + "syncClient.txt"));

            client.setLastFullSyncTask(key, DateTime.Now);
            client.deleteSyncSource(key);
            // After deleteSyncSource, only varLastFullSync.txt, written by setLastFullSyncTask,
            // may remain in the sync folder. The compress and zip folders must be empty.
            Assert.Equal(new[] { host.Folder("strSyncPath") + "varLastFullSync.txt" }, Directory.GetFileSystemEntries(host.Folder("strSyncPath")));
            Assert.Empty(Directory.GetFileSystemEntries(host.Folder("strToZipFiles")));
            Assert.Empty(Directory.GetFileSystemEntries(host.Folder("strToCompress")));
        }

        [Fact]
        public void LastFullSync()
        {
            // With the file removed, getLastFullSyncTask is expected to return default(DateTime),
            // midnight on 1 January of year 1.
            File.Delete(host.Folder("strSyncPath") + "varLastFullSync.txt");
            Assert.Equal(new DateTime(), client.getLastFullSyncTask(key));
            DateTime time = new DateTime(2026, 12, 13, 14, 15, 16);
            // The 700 ms are expected to be dropped, so the value read back equals the time to the
            // whole second.
            client.setLastFullSyncTask(key, time.AddMilliseconds(700));
            Assert.Equal(time, client.getLastFullSyncTask(key));
        }

        [Fact]
        public void FilesAndFolders()
        {
            client.createDirectory(key, userFolder + "outer\\inner");
            Assert.True(client.checkIfFolderExistsOnSRVV2(key, "outer\\inner"));
            // Given a file path, checkIfDirectory creates the file's parent folders and answers
            // true.
            Assert.True(client.checkIfDirectory(key, userFolder + "made\\by\\check\\file.txt"));
            Assert.True(client.checkIfFolderExistsOnSRVV2(key, "made\\by\\check"));
            Assert.Equal("OK", client.UploadFile(key, new byte[1], "outer\\file.txt"));
            Assert.True(client.checkIfFileExistsOnSRVV2(key, "outer\\file.txt"));

            client.moveOnServer(key, userFolder + "outer\\file.txt", userFolder + "moved.txt");
            client.moveOnServer(key, userFolder + "outer\\inner", userFolder + "movedFolder");
            Assert.True(client.checkIfFileExistsOnSRVV2(key, "moved.txt"));
            Assert.False(client.checkIfFileExistsOnSRVV2(key, "outer\\file.txt"));
            Assert.True(client.checkIfFolderExistsOnSRVV2(key, "movedFolder"));
            Assert.False(client.checkIfFolderExistsOnSRVV2(key, "outer\\inner"));

            client.deleteFileOnServer(key, userFolder + "moved.txt");
            client.deleteDirectory(key, userFolder + "movedFolder");
            Assert.False(client.checkIfFileExistsOnSRVV2(key, "moved.txt"));
            Assert.False(client.checkIfFolderExistsOnSRVV2(key, "movedFolder"));

            string outside = Outside("moved.txt");
            Assert.ThrowsAny<FaultException>(() => client.moveOnServer(key, outside, userFolder + "moved.txt"));
            // A move aimed out of the user's folders faults, which is why made\by is still there
            // further down.
            Assert.ThrowsAny<FaultException>(() => client.moveOnServer(key, userFolder + "made\\by", host.Temp + "/by"));
            Assert.ThrowsAny<FaultException>(() => client.deleteFileOnServer(key, outside));
            Assert.ThrowsAny<FaultException>(() => client.checkIfDirectory(key, host.Temp + "/madeOutside/file.txt"));
            // Creating or deleting a folder outside does not fault; the asserts below show the
            // call is simply not carried out.
            client.createDirectory(key, host.Temp + "/madeOutside");
            Directory.CreateDirectory(host.Temp + "/keptOutside");
            client.deleteDirectory(key, host.Temp + "/keptOutside");
            Assert.True(File.Exists(outside));
            Assert.True(client.checkIfFolderExistsOnSRVV2(key, "made\\by"));
            Assert.False(Directory.Exists(host.Temp + "/madeOutside"));
            Assert.True(Directory.Exists(host.Temp + "/keptOutside"));

            Assert.False(client.getUploadFolderEmptyOrNot(key));
            client.deleteAllSyncFiles(key);
            Assert.Empty(Directory.GetFileSystemEntries(host.Folder("strSourcePath")));
            Assert.True(client.getUploadFolderEmptyOrNot(key));
            Assert.Equal("OK", client.UploadFile(key, new byte[1], "only.txt"));
            Assert.False(client.getUploadFolderEmptyOrNot(key));
        }

        [Fact]
        public void LastWriteTime()
        {
            DateTime time = new DateTime(2025, 1, 2, 3, 4, 5);
            // Removing WWW first means the createDirectory call below starts from no folder.
            client.deleteDirectory(key, userFolder + "WWW");
            Assert.Equal("OK", client.UploadFile(key, new byte[1], "time.txt"));
            client.setLastWriteTimeBlock(key, "time.txt", time);
            Assert.Equal(time, client.getLastWriteTimeBlock(key, "time.txt"));

            client.createDirectory(key, userFolder + "WWW");
            Assert.Equal("OK", client.UploadFile(key, new byte[1], "WWW\\page.html"));
            Assert.Equal("OK", client.UploadFile(key, new byte[1], "WWW\\photo.JPG"));
            Assert.Equal("OK", client.UploadFile(key, new byte[1], "WWW\\notes.txt"));
            client.setLastWriteTimeBlock(key, "WWW\\page.html", time);
            Assert.Equal(time, client.getLastWriteTimeBlock(key, "WWW\\page.html"));
            Assert.True(client.checkIfFileExistsOnSRVV2(key, "WWW\\page.html"));
            Assert.True(client.checkIfFileExistsOnSRVV2(key, "WWW\\photo.JPG"));
            // Inside WWW, the .html and .JPG files are reported as existing and the .txt file is
            // not.
            Assert.False(client.checkIfFileExistsOnSRVV2(key, "WWW\\notes.txt"));
        }
    }
}
