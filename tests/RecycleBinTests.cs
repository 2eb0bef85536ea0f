/*
 * Checks the recycle bin under the user's folder. An uploaded file and a created folder are found
 * by name, and a search returns their path or an empty string. A wrong key empties nothing, and
 * the right key empties the bin but keeps the folder.
 */
using System.IO;
using System.Text;
using Xunit;

namespace WcfService1TestUploader.Tests
{
    [Collection("host")]
    public class RecycleBinTests
    {
        private readonly HostFixture host;

        public RecycleBinTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void RecycleBinIsSearchedAndEmptied()
        {
            host.LogIn();
            string userFolder = host.Client.getDSTPath(host.AppKey);
            string bin = userFolder + "Recycle Bin\\";
            host.Client.createDirectory(host.AppKey, bin + "deletedFolder");
            Assert.Equal("OK", host.Client.UploadFilePath(host.AppKey, Encoding.UTF8.GetBytes("deleted"), "deletedFile.txt", bin));

            Assert.True(host.Client.checkIfExistInRecycleBinSRV(host.AppKey, "deletedFile.txt"));
            Assert.True(host.Client.checkIfExistInRecycleBinSRV(host.AppKey, "deletedFolder"));
            Assert.False(host.Client.checkIfRecycleBinIsEmpty(host.AppKey));
            // The returned path is userFolder, which already ends in a backslash, followed by
            // /Recycle Bin/ and the name.
            Assert.Equal(userFolder + "/Recycle Bin/deletedFile.txt", host.Client.searchFilesAndFoldersInRecycleBin(host.AppKey, "deletedFile.txt"));
            Assert.Equal(userFolder + "/Recycle Bin/deletedFolder", host.Client.searchFilesAndFoldersInRecycleBin(host.AppKey, "deletedFolder"));
            Assert.Equal("", host.Client.searchFilesAndFoldersInRecycleBin(host.AppKey, "noSuchName"));

            host.Client.deleteContentOfRecycleBin("wrong-key");
            Assert.True(File.Exists(host.Folder("strSourcePath") + "Recycle Bin/deletedFile.txt"));

            host.Client.deleteContentOfRecycleBin(host.AppKey);
            // The Recycle Bin folder itself stays; only its entries are removed.
            Assert.Empty(Directory.GetFileSystemEntries(host.Folder("strSourcePath") + "Recycle Bin"));
            Assert.True(host.Client.checkIfRecycleBinIsEmpty(host.AppKey));
        }
    }
}
