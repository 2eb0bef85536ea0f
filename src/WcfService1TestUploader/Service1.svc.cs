/*
 * Runs a WCF service through which a client mirrors one user's folder tree on the server: it logs
 * the user in against the domain, with an optional one-time code, and then lists, uploads,
 * downloads, moves and deletes files and folders under that user's folders. Most operations first
 * compare the key they are given with appKEY from appSettings, and do nothing or return an empty
 * or default value when the two differ. The logged-in user and the four per-user folders are kept
 * as key=value lines in a config file through SessionStateDST, and every new service instance
 * reads them back in its constructor. A sync run walks the source folder into a list of "D?" and
 * "F?" entries with timestamps, tidies that list, writes it to a timestamped text file and zips
 * the staging folder. Large files travel in Zstandard-compressed blocks: splitNumberOfFiles gives
 * the block count, downloadFileV3 returns one block and AppendMerge appends uploaded blocks one
 * after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;
using System.Configuration;
using System.Web.Hosting;
using System.Data.SQLite;
using Google.Authenticator;
using System.Diagnostics.Eventing.Reader;
using ZstdSharp;

namespace WcfService1TestUploader
{
    public class Service1 : IService1
    {
        /// <summary>
        /// Per-user folder roots loaded from the session file: strSourcePath is the root that
        /// client paths are resolved against and checked to lie in, strSyncFiles holds sync lists,
        /// strZipFiles holds archives and strToCompress is the folder that gets zipped.
        /// </summary>
        private string strSourcePath;
        private string strSyncFiles;
        private string strZipFiles;
        private string strToCompress;
        /// <summary>
        /// Key that each guarded operation compares with its applicationKEY argument; it is read
        /// from appSettings once per instance.
        /// </summary>
        private string appKEY;
        private bool token1 { get; set; }
        /// <summary>
        /// Each service instance makes its own SessionStateDST, and that object reads the shared
        /// session file when it is constructed.
        /// </summary>
        SessionStateDST sessionStateDST = new SessionStateDST();

        /// <summary>
        /// Login name used to build per-user paths in getDSTPath and setLastFullSyncTask, and to
        /// look up the per-user quota.
        /// </summary>
        public string winUserName = "";
        /// <summary>
        /// Pattern that searchFilesAndFoldersInRecycleBin stores and that DirSearch uses when it
        /// lists the files of each subfolder.
        /// </summary>
        string searchPattern = "";
        /// <summary>
        /// Results of DirSearch as "F?path" and "D?path" entries; searchFilesAndFoldersInRecycleBin
        /// clears the list.
        /// </summary>
        List<string> searchList1 = new List<string>();
        /// <summary>
        /// Working list for startSyncRun; each step of the run receives it by ref and changes it in
        /// place.
        /// </summary>
        List<string> al1 = new List<string>();
        
        /// <summary>
        /// Reads the user name and the four folders from the session file, so they hold whatever
        /// SetCachedValue last wrote there, possibly from another instance. If the appKEY setting
        /// is missing, calling ToString on null throws and the instance cannot be built.
        /// </summary>
        public Service1()
        {
            winUserName = sessionStateDST.GetCachedValue("username");
            strSourcePath = sessionStateDST.GetCachedValue("strSourcePath");
            strSyncFiles = sessionStateDST.GetCachedValue("strSyncPath");
            strZipFiles = sessionStateDST.GetCachedValue("strToZipFiles");
            strToCompress = sessionStateDST.GetCachedValue("strToCompress");
            appKEY = ConfigurationManager.AppSettings["appKEY"].ToString();
        }

        // A path the client names must lie in the given folder of the logged-in user.
        private static string pathInsideFolder(string folder, string path)
        {
            // Normalises the folder to a full path that ends in exactly one separator, so a
            // sibling such as D:\Users\bob2 does not count as inside D:\Users\bob. An empty folder
            // gives an empty root, and the check below treats an empty root as a denial.
            string root = folder.Equals("") ? "" : Path.GetFullPath(folder.Replace('\\', '/')).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The path also gets a trailing separator before the comparison, so the folder itself
            // passes: root D:\Users\bob\ and path D:\Users\bob give D:\Users\bob\, which starts
            // with the root. The comparison ignores case, and GetFullPath resolves relative paths
            // against the working directory.
            if (root.Equals("") || !(Path.GetFullPath(path.Replace('\\', '/')) + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Access to the path '" + path + "' is denied.");
            }
            // Returns the caller's string unchanged rather than the normalised form, so callers go
            // on using the path exactly as they passed it.
            return path;
        }

        public int getActualSpaceUsageMB(string applicationKEY)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // Adds up the size of every file under strSourcePath, subfolders included, so the
                // Recycle Bin subfolder counts toward usage.
                long totalBytes = 0;
                string[] files = Directory.GetFiles(strSourcePath, "*.*", SearchOption.AllDirectories);
                foreach (string file in files)
                {
                    var fileInfo = new FileInfo(file);
                    totalBytes += fileInfo.Length;  // add the file size to total
                }
                // Integer division truncates at each step: 5,500,000 bytes become 5371 KB and then
                // 5 MB. Convert.ToInt32 throws if the total passes int range, which takes about 2
                // PB.
                totalBytes = totalBytes / 1024 / 1024;  // convert from Bytes to MB
                return Convert.ToInt32(totalBytes);
            }
            else
            {
                // A wrong key returns 0, the same result as an empty folder.
                return 0;
            }
        }

        public int getUploadSizeLimitInMB(string applicationKEY)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // Needed .NET Library is: System.Configuration;
                string allowSizeInMB = ConfigurationManager.AppSettings["uploadSizeLimitPerUser"].ToString();
                // Drops an "MB" suffix from the setting, so "500MB" becomes "500"; any other
                // non-numeric text makes Convert.ToInt32 throw.
                allowSizeInMB = allowSizeInMB.Replace("MB", "");
                wDrive.XmlManagement xmlMngmt = new wDrive.XmlManagement();
                // A per-user limit from the space-usage XML replaces the global setting when one
                // is found; an empty string means the user has no entry there.
                string maxAllowedInMB = xmlMngmt.getMaxDiskSpaceAllowedByUserInMB(winUserName);
                if (!maxAllowedInMB.Equals(""))
                {
                    allowSizeInMB = maxAllowedInMB;
                }
                return Convert.ToInt32(allowSizeInMB);
            }
            else
            {
                return 0;
            }
        }

        public string startSyncRun(string applicationKEY)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // The steps run in a fixed order on the same list: a recursive walk that collects
                // full paths, removal of duplicates, stripping of the root path, moving directory
                // entries ahead of file entries, and finally writing the list, whose file name is
                // returned.
                startSync(applicationKEY, ref al1, strSourcePath);
                removeDuplicates(applicationKEY, ref al1);
                removeStartPath(applicationKEY, strSourcePath, ref al1);
                sortSyncFile(applicationKEY, ref al1);
                return writeSyncFile(applicationKEY, ref al1);
            }
            else
            {
                return "";
            }
            
        }

        public string getAppPoolUser(string applicationKEY)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // Returns the Windows identity the current thread runs under, which shows the
                // result of impersonateWebUser when that ran on the same thread.
                return System.Security.Principal.WindowsIdentity.GetCurrent().Name;
            }
            else
            {
                return "";
            }
            
        }

        public void moveOnServer(string applicationKEY, string from, string to)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // The source's attributes decide between moving a folder and moving a file, and
                // both source and target must lie inside strSourcePath. GetAttributes throws if
                // the source does not exist.
                if ((File.GetAttributes(pathInsideFolder(strSourcePath, from)) & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    System.IO.Directory.Move(from, pathInsideFolder(strSourcePath, to));
                }
                else
                {
                    System.IO.File.Move(from, pathInsideFolder(strSourcePath, to));
                }
            }
        }
        public bool getUploadFolderEmptyOrNot(string applicationKEY)
        {
            if (appKEY.Equals(applicationKEY))
            {
                bool noFiles = !Directory.EnumerateFiles(strSourcePath).Any();
                bool noFolders = !Directory.EnumerateDirectories(strSourcePath).Any();
                // Taken together, the branches return noFiles: true when the top level of
                // strSourcePath holds no files, whether or not it has subfolders. Files inside
                // subfolders are not checked.
                if (noFiles == false && noFolders == false)
                {
                    return false;
                }
                else if (noFiles == true && noFolders == false)
                {
                    return true;
                }
                else if (noFiles == false)
                {
                    if (noFolders == true) return false;
                }
                else if (noFiles == true)
                {
                    if (noFolders == true) return true;
                }
            }
            // Reached only with a wrong key, which gives false.
            return false;
        }

        public string changeAppIdentUsr(string applicationKEY)
        {
            return "";
        }

        public string impersonateWebUser(string applicationKEY, string WinUserName, string WinPassword, string WinDomain) //Use the default domain name here.
        {
            if (appKEY.Equals(applicationKEY))
            {
                // User impersonation start **********************************************
                IntPtr handle = IntPtr.Zero; //Pass a handle here.
                // ImpersonateLoggedOnUser is called only when LogonUser returns a positive value,
                // and the handle is closed right after that call.
                if (ImpersonateWebUserCls.LogonUser(WinUserName, WinDomain, WinPassword, 3, 0, out handle) > 0)
                {
                    ImpersonateWebUserCls.ImpersonateLoggedOnUser(handle);
                    ImpersonateWebUserCls.CloseHandle(handle);
                }
                // User impersonation stop **********************************************
                return Environment.UserName;
            }
            // A wrong key gives an empty string. Otherwise the method returns
            // Environment.UserName, whether or not the logon succeeded.
            return "";
            
        }

        public void sortSyncFile(string applicationKEY, ref List<string> al1)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // Pairwise pass: whenever an "F?" entry sits before a later "D?" entry, the two
                // swap, so at the end every directory entry comes before every file entry. Order
                // within each group is not kept: [F?a, D?b, F?c, D?d] becomes [D?b, F?a, F?c, D?d]
                // and then [D?b, D?d, F?c, F?a].
                for (int k = 0; k < al1.Count; k++)
                {
                    for (int l = k + 1; l < al1.Count; l++)
                    {
                        if (al1[k].ToString().StartsWith("F?") && al1[l].ToString().StartsWith("D?"))
                        {
                            string tmpStr = al1[k].ToString();
                            al1[k] = al1[l].ToString();
                            al1[l] = tmpStr;
                        }
                    }
                }
            }
        }

        public bool checkIfFileExistsOnSRVV2(string applicationKEY, string fileNameBlock)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // fileNameBlock is appended to strSourcePath as given. The login stores
                // strSourcePath with a trailing backslash, so the name must be relative and start
                // without a separator.
                if (File.Exists(strSourcePath + fileNameBlock))
                {
                    return true;
                }
                return false;
            }
            else
            {
                return false;
            }
            
        }

        public bool checkIfFolderExistsOnSRVV2(string applicationKEY, string fileNameBlock)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // Uses the same concatenation as the file check but tests for a folder.
                if (Directory.Exists(strSourcePath + fileNameBlock))
                {
                    return true;
                }
                return false;
            }
            else
            {
                return false;
            }

        }

        public void deleteFileOnServer(string applicationKEY, string fileName)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // A missing file is not an error for File.Delete, but a path outside strSourcePath
                // throws UnauthorizedAccessException to the caller.
                File.Delete(pathInsideFolder(strSourcePath, fileName));
            }
        }
        
        public bool checkIfExistInRecycleBinSRV(string applicationKEY, string syncFileName)
        {
            bool bRetVal = false;
            if (appKEY.Equals(applicationKEY))
            {
                // The bin is the "Recycle Bin" subfolder of strSourcePath. The name may be a file
                // or a folder, and a match on either gives true.
                string path = strSourcePath + "Recycle Bin\\" + syncFileName;
                try
                {
                    if (File.Exists(path))
                    {
                        bRetVal = true;
                    }
                }
                catch (Exception) { }
                try { 
                if (System.IO.Directory.Exists(path))
                {
                    bRetVal = true;
                }
                }
                catch (Exception) { }
            }
            return bRetVal;
        }

        public void deleteContentOfRecycleBin(string applicationKEY)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // Empties the bin but keeps the folder itself; GetFiles throws if the bin folder
                // does not exist.
                DirectoryInfo dir = new DirectoryInfo(strSourcePath + "Recycle Bin\\");
                foreach (FileInfo file in dir.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo subDirectory in dir.GetDirectories())
                {
                    // The true argument deletes each subfolder together with everything in it.
                    subDirectory.Delete(true);
                }
            }
        }

        public bool startSync(string applicationKEY, ref List<string> al1, string startPath)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // The walk is depth first: a subfolder's contents go into the list before that
                // subfolder's own "D?" entry, and all subfolders of a level come before that
                // level's files. Each entry is prefix?full path?local write time in
                // ddMMyyyy-HHmmss form, and '?' cannot appear in Windows file names, so the three
                // fields split cleanly.
                List<string> directories = new List<string>(Directory.EnumerateDirectories(startPath, "*.*", SearchOption.TopDirectoryOnly));
                for (int i = 0; i < directories.Count; i++)
                {
                    startSync(applicationKEY, ref al1, directories[i]);
                    DateTime dt1 = System.IO.Directory.GetLastWriteTime(directories[i]);
                    al1.Add("D?" + directories[i] + "?" + dt1.ToString("ddMMyyyy-HHmmss"));
                }
                List<string> files = new List<string>(Directory.EnumerateFiles(startPath, "*.*", SearchOption.TopDirectoryOnly));
                for (int j = 0; j < files.Count; j++)
                {
                    DateTime dt1 = System.IO.File.GetLastWriteTime(files[j]);
                    al1.Add("F?" + files[j] + "?" + dt1.ToString("ddMMyyyy-HHmmss"));
                }
                // True only means the key matched; errors during the walk reach the caller as
                // exceptions.
                return true;
            }
            else
            {
                return false;
            }
            
        }

        public void removeDuplicates(string applicationKEY, ref List<string> al1)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // Compares every pair of entries by exact string equality, timestamp included, so
                // the same path with two different times stays in the list twice.
                for (int i = 0; i < al1.Count; i++)
                {
                    for (int j = i + 1; j < al1.Count; j++)
                    {
                        if (al1[i].ToString().Equals(al1[j].ToString()))
                        {
                            al1.Remove(al1[j].ToString());
                        }
                    }
                }
            }
        }

        public void removeStartPath(string applicationKEY, string startPath, ref List<string> al1)
        {
            if (appKEY.Equals(applicationKEY))
            {
                for (int i = 0; i < al1.Count; i++)
                {
                    // String.Replace removes every ordinal, case-sensitive occurrence of
                    // startPath, not only the leading one: with startPath D:\Users\bob\, the entry
                    // D?D:\Users\bob\docs?time becomes D?docs?time.
                    al1[i] = al1[i].ToString().Replace(startPath, "");
                }
            }
        }
        
        public string writeSyncFile(string applicationKEY, ref List<string> al1)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // The list is written in its current order, which startSyncRun has already made
                // directories-first with the root removed.
                String[] stringArray = new string[al1.Count];
                for (int m = 0; m < al1.Count; m++)
                {
                    stringArray[m] = al1[m].ToString();
                }
                // Write the sync file name
                string filedate = DateTime.Now.ToString("ddMMyyyy-HHmmss");
                // Write files statistic file in this directory
                System.IO.File.WriteAllLines(strSyncFiles + "\\syncSRV+" + filedate + ".txt", stringArray);
                // Zip all of the sync files
                System.IO.File.Copy(strSyncFiles + "\\syncSRV+" + filedate + ".txt", strToCompress + "syncSRV+" + filedate + ".txt");
                // Zips the whole strToCompress folder, not just the new list, so anything already
                // staged there goes into the archive as well. CreateFromDirectory throws if a zip
                // with that name exists, for example after two runs in the same second.
                ZipFile.CreateFromDirectory(strToCompress, strZipFiles + "syncSRV+" + filedate + ".zip");
                // Only the .txt name is returned; the archive in strZipFiles has the same name
                // with .zip, and downloadSyncFile can fetch it.
                return "syncSRV+" + filedate + ".txt";
            }
            else
            {
                return "";
            }
            
        }

        public string getDSTPath(string applicationKEY)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // Built from appSettings and the login name rather than strSourcePath, so it
                // matches the path the login stores and ignores any value set by setDSTPath.
                return ConfigurationManager.AppSettings["strSourcePath"].ToString() + winUserName + "\\";
            }
            return "";
            
        }

        public void setDSTPath(string applicationKEY, string dstPath)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // Changes only this instance's field. The session file keeps the login value, so
                // the next service instance reads the old path again.
                strSourcePath = dstPath;
            }
        }

        public void createDirectory(string applicationKEY, string path)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // Every exception is ignored, including a denial for a path outside strSourcePath,
                // so the caller gets no sign of failure.
                try
                {
                    // Try to create the directory.
                    System.IO.Directory.CreateDirectory(pathInsideFolder(strSourcePath, path)); //-> Creats also with sub-Directories if not exist!
                }
                catch (Exception) { }
            }
        }

        public void deleteDirectory(string applicationKEY, string path)
        {
            if (appKEY.Equals(applicationKEY))
            {
                try
                {
                    // Deletes recursively; any exception, such as a missing folder or a path
                    // outside strSourcePath, is ignored.
                    Directory.Delete(pathInsideFolder(strSourcePath, path), true);
                }
                catch (Exception) { }
            }
        }

        public void DirSearch(string applicationKEY, string sDir)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // List to hold all the results before they are added to the global variables
                try
                {
                    // For each subfolder, its files that match searchPattern are added first, then
                    // the subfolder itself, and then its own subfolders through recursion. Files
                    // lying directly in sDir are not listed, and an exception ends that level's
                    // loop silently.
                    foreach (string d in Directory.GetDirectories(sDir))
                    {
                        foreach (string f in Directory.GetFiles(d, searchPattern))
                        {
                            searchList1.Add("F?" + f);
                        }
                        searchList1.Add("D?" + d);
                        DirSearch(applicationKEY, d);
                    }
                }
                catch (System.Exception) { }
            }
        }

        public void setLastWriteTimeBlock(string applicationKEY, string fileNameBlock, DateTime writeTime)
        {
            if (appKEY.Equals(applicationKEY))
            {
                string fullPathOnServer = strSourcePath + fileNameBlock;
                try { 
                    File.SetLastWriteTime(fullPathOnServer, writeTime);
                }
                catch (Exception) { }
                // After setting the time, every file under the WWW subfolder whose extension is
                // not .html, .jpg or .png is deleted. The extension is lower-cased first, so .JPG
                // files are kept too. A missing WWW folder gives an empty list, and delete errors
                // here are not caught.
                string[] files = Directory.Exists(strSourcePath + "WWW") ? System.IO.Directory.GetFiles(strSourcePath + "WWW", "*.*", SearchOption.AllDirectories) : new string[0];
                for (int i = 0; i < files.Length; i++)
                {
                    if (!Path.GetExtension(files[i]).ToLower().Equals(".html"))
                        if (!Path.GetExtension(files[i]).ToLower().Equals(".jpg"))
                                if (!Path.GetExtension(files[i]).ToLower().Equals(".png"))
                                    {
                                        System.IO.File.Delete(files[i]);
                                    }
                }

            }
        }

        public void createZeroFile(string applicationKEY, string fullSRVDSTFilePath)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // File.Create truncates an existing file to zero length, and Dispose releases the
                // handle at once so that later appends can open the file.
                File.Create(pathInsideFolder(strSourcePath, fullSRVDSTFilePath)).Dispose();
            }
        }

        public void AppendMerge(string applicationKEY, byte[] mem1, string destPathOnSRV, string fileName)
        {
            byte[] mem2 = Decompress(mem1);
            if (appKEY.Equals(applicationKEY))
            {

            string destPath;
            // destPathOnSRV is joined to fileName without adding a separator, so it needs its own
            // trailing one.
            destPath = pathInsideFolder(strSourcePath, destPathOnSRV + fileName);

            // Append mode creates the file if it is missing and adds each block at the end. Blocks
            // must therefore arrive in index order, and an existing file keeps its old content
            // unless createZeroFile emptied it first.
            if (!Directory.Exists(destPathOnSRV))
            {
                System.IO.Directory.CreateDirectory(destPathOnSRV);
            }

            //write file and flush
            using (FileStream fs = new FileStream(destPath, FileMode.Append))
                fs.Write(mem2, 0, mem2.Length);
            }
        }

        public int splitNumberOfFiles(string applicationKEY, string pathAndFileNameBlock)
        {
            int numberOfIterations = 0;
            if (appKEY.Equals(applicationKEY))
            {
                using (FileStream fs = new FileStream(pathAndFileNameBlock, FileMode.Open))
                {
                    // Counts whole megabytes, truncated, so 1,048,575 bytes count as 0 MB. The
                    // path is opened exactly as given.
                    int size = (int)(fs.Length / 1024) / 1024;  // Convert to MB from bytes
                    numberOfIterations = 1;
                    int checkValueInMB = 10;
                    // Files of 255 MB or less go as one piece; larger files get one block per 10
                    // MB, rounded up. For 1000 MB, 1000/10 = 100 with nothing left over, giving
                    // 100 blocks; for 1005 MB the remaining 5 MB add one block, giving 101.
                    if (size > 255)
                    {
                        numberOfIterations = size / checkValueInMB;
                        if (size - (numberOfIterations * checkValueInMB) > 0)
                        {
                            numberOfIterations++;
                        }
                    }
                }
            }
            // A wrong key returns 0.
            return numberOfIterations;
        }

        public byte[] downloadFileV3(string applicationKEY, string fileName, string destPathOnSRV, int nNoofFiles, int getIndex)
        {
            if (appKEY.Equals(applicationKEY))
            {

                FileStream fileStream = null;
                MemoryStream ms = null;

                using (fileStream = new FileStream(pathInsideFolder(strSourcePath, destPathOnSRV + fileName), FileMode.Open))
                {
                    // Block size is the file length divided by nNoofFiles and rounded up, so the
                    // last block can be shorter: 25 bytes in 4 parts gives blocks of 7, and index
                    // 3 reads bytes 21 to 24, which is 4 bytes.
                    int nBlockSize = (int)Math.Ceiling(((double)(fileStream.Length) / (double)nNoofFiles));
                    ms = new MemoryStream();
                    int bytesRead = 0;
                    var buffer = new byte[nBlockSize];
                    // The long casts keep the offset from overflowing int on large files.
                    fileStream.Seek((long)getIndex * (long)nBlockSize, SeekOrigin.Begin);
                    // Does a single Read. An index past the end reads 0 bytes and falls through to
                    // an empty array.
                    if ((bytesRead = fileStream.Read(buffer, 0, nBlockSize)) > 0)
                    {
                        ms.Write(buffer, 0, bytesRead);
                        // The block is sent Zstandard-compressed, and the receiver has to
                        // Decompress it, just as AppendMerge does with uploaded blocks.
                        return Compress(ms.ToArray());
                    }
                    ms.Close();
                    ms.Dispose();
                }
            }
            return new byte[0];
        }

        public bool checkIfFileZeroBytes(string applicationKEY, string fullSRVDSTFilePath)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // Uses the path as given. FileInfo.Length throws FileNotFoundException when the
                // file does not exist.
                FileInfo fileInfo = new FileInfo(fullSRVDSTFilePath);

                if (fileInfo.Length == 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            
        }

        public DateTime getLastWriteTimeBlock(string applicationKEY, string fileNameBlock)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // File.GetLastWriteTime does not throw for a missing file; it returns a fixed
                // early time instead.
                return File.GetLastWriteTime(strSourcePath + fileNameBlock);
            }
            // A wrong key gives DateTime.MinValue, which is the value of new DateTime().
            return new DateTime();
        }

        public string searchFilesAndFoldersInRecycleBin(string applicationKEY, string search)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // Sets the pattern and clears the result list that DirSearch works with.
                searchPattern = search;
                searchList1.Clear();
                // The search covers all of strSourcePath and its subfolders, not only the bin. A
                // path comes back only when exactly one file matches; otherwise folders are
                // searched the same way, and no match or several matches give an empty string.
                string[] files = Directory.GetFiles(strSourcePath, search, SearchOption.AllDirectories);
                try { 
                if (files.Length == 1)
                {
                    return files[files.Length - 1];
                }
                }
                catch (Exception) { }
                string[] folders = Directory.GetDirectories(strSourcePath, search, SearchOption.AllDirectories);
                try { 
                if (folders.Length == 1)
                {
                    return folders[folders.Length - 1];
                }
                }
                catch (Exception) { }
                return "";
            }
            return "";
            
        }

        public bool checkIfRecycleBinIsEmpty(string applicationKEY)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // True when the bin holds no files and no folders; a missing bin folder throws
                // DirectoryNotFoundException.
                return !Directory.EnumerateFileSystemEntries(strSourcePath + "Recycle Bin\\").Any();
            }
            return false ;
        }

        public bool tokenRet()
        {
            return false;
        }

        public string GetData(int value)
        {
            return string.Format("You entered: {0}", value);
        }

        public byte[] downloadFile(string applicationKEY, string filename)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // pathInsideFolder returns filename unchanged, so the FileInfo and the stream open
                // the same path, and filename must be a full path inside strSourcePath.
                FileInfo fi = new FileInfo(pathInsideFolder(strSourcePath, filename));
                long iSize = fi.Length;

                BinaryReader br = new BinaryReader(new FileStream(filename, FileMode.Open, FileAccess.Read));
                // Reads the whole file into one array. Files of 2 GB or more do not fit the int
                // count.
                byte[] b = br.ReadBytes((int)iSize);
                br.Close();
                return b;
            }
            // A wrong key returns 25 zero bytes, not an empty array.
            return new byte[25];
        }
        public static byte[] Compress(byte[] data)
        {

            // Compresses the whole input in one call at Zstandard level 4, and the compressor is
            // disposed right after.
            var compressor = new Compressor(4);
            byte[] resultOfCompress = compressor.Wrap(data).ToArray();
            compressor.Dispose();
            
            return resultOfCompress;
        }

        public static byte[] Decompress(byte[] data)
        {

            // Reverses Compress. The input has to be Zstandard data, such as blocks made by
            // Compress on the other side.
            var decompressor = new Decompressor();
            byte[] resultOfDecompress = decompressor.Unwrap(data).ToArray();
            decompressor.Dispose();
            
            return resultOfDecompress;
        }

        public byte[] downloadFilePath(string applicationKEY, string filename, string strSRVPath)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // strSRVPath and filename are joined with a backslash; the result must be a full
                // path inside strSourcePath. Reading and the 25-byte fallback work as in
                // downloadFile.
                FileInfo fi = new FileInfo(pathInsideFolder(strSourcePath, strSRVPath + "\\" + filename));
                long iSize = fi.Length;

                BinaryReader br = new BinaryReader(new FileStream(strSRVPath + "\\" + filename, FileMode.Open, FileAccess.Read));
                byte[] b = br.ReadBytes((int)iSize);
                br.Close();
                return b;
            }
            return new byte[25];
        }

        public byte[] downloadSyncFile(string applicationKEY, string filename)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // Checked against strZipFiles, where the sync archives are kept. filename is
                // relative to that folder, for example the .zip name that matches what
                // writeSyncFile returned.
                FileInfo fi = new FileInfo(pathInsideFolder(strZipFiles, strZipFiles + filename));
                long iSize = fi.Length;

                BinaryReader br = new BinaryReader(new FileStream(strZipFiles + filename, FileMode.Open, FileAccess.Read));
                byte[] b = br.ReadBytes((int)iSize);
                br.Close();
                return b;
            }
            return new byte[25];
        }
        
        public string UploadSyncFile(string applicationKEY, byte[] f, string fileName)
        {
            if (appKEY.Equals(applicationKEY))
            {
                try
                {
                    System.IO.MemoryStream ms1 = new System.IO.MemoryStream(f);
                    // FileMode.Create overwrites an earlier upload with the same name.
                    FileStream fs1 = new FileStream(pathInsideFolder(strZipFiles, strZipFiles + fileName), FileMode.Create);
                    ms1.WriteTo(fs1);
                    ms1.Close();
                    fs1.Close();
                    fs1.Dispose();
                    // Unpacks into strSyncFiles. ExtractToDirectory throws if an entry's file
                    // already exists there, and the exception message is then returned in place of
                    // OK.
                    ZipFile.ExtractToDirectory(strZipFiles + fileName, strSyncFiles);
                    return "OK";
                }
                catch (Exception ex1)
                {
                    return ex1.Message.ToString();
                }
            }
            else
            {
                return "";
            }
        }
        
        public bool AuthenticateUserAgainstActiveDirectory(string applicationKEY, string winUsername, string winPassword, string otpCode)
        {
            
            // Only the user named on the first line of UserAllowedToLogin.config can log in, and
            // the comparison is exact and case-sensitive. An empty file throws
            // IndexOutOfRangeException.
            string allowedUserName = File.ReadAllLines(HostingEnvironment.MapPath("~/UserAllowedToLogin.config"))[0].Trim();
            if (appKEY.Equals(applicationKEY) && winUsername.Equals(allowedUserName))
            {
                //// Use the SQLite connection string from configfile
                SQLiteConnection conn = new SQLiteConnection(ConfigurationManager.AppSettings["sqlConn"].ToString());
                //// Construct the user list for testing agains OTP secret codes
                string otpUserName = "";
                string otpSecretCode = "";
                try
                {
                    conn.Open();
                    // The name is bound as a parameter. If several rows match the LIKE, the last
                    // row read supplies the secret.
                    SQLiteCommand comm = new SQLiteCommand("select * from tblUsersOTP where userName like @userName;", conn);
                    comm.Parameters.AddWithValue("@userName", winUsername);
                    SQLiteDataReader sqlread = comm.ExecuteReader();
                    while (sqlread.Read())
                    {
                        otpUserName = Convert.ToString(sqlread["userName"]);
                        otpSecretCode = Convert.ToString(sqlread["otpSecretCode"]);
                    }
                    sqlread.Close();
                }
                catch (Exception)
                {
                    // A database error rejects the login before the domain is contacted.
                    return false;
                }
                finally
                {
                    conn.Close();
                }
                //// Check if AD authentication fails
                bool bRetVal = false;
                try
                {
                    // Checks credentials against the domain named in the LOGINDOMAIN setting. If
                    // that server is down, bRetVal stays false and the login fails.
                    using (PrincipalContext pc = new PrincipalContext(ContextType.Domain, ConfigurationManager.AppSettings["LOGINDOMAIN"].ToString()))
                    {
                        bRetVal = pc.ValidateCredentials(winUsername, winPassword);
                    }
                }
                catch (PrincipalServerDownException)
                {
                    //// AD logon server down
                }

                if (bRetVal)
                {
                    // Users who have an OTP row must also give a valid code; users without one log
                    // in on the password alone.
                    if (!otpUserName.Trim().Equals(""))
                    {
                        //// Read OTP secret, if able to get one, validate the OTP code as well
                        TwoFactorAuthenticator twoFactorAuthenticator = new TwoFactorAuthenticator();

                        // Checks the supplied one-time code against the stored secret.
                        if (twoFactorAuthenticator.ValidateTwoFactorPIN(otpSecretCode, otpCode))
                        {

                            // On success, the session file receives the user name and four
                            // per-user folders, each made of the setting value, the user name and
                            // a backslash, and later instances load them in their constructor.
                            token1 = true;
                            winUserName = winUsername;
                            sessionStateDST.SetCachedValue("username", winUsername);
                            sessionStateDST.SetCachedValue("strSourcePath", ConfigurationManager.AppSettings["strSourcePath"].ToString() + winUsername + "\\");
                            sessionStateDST.SetCachedValue("strSyncPath", ConfigurationManager.AppSettings["strSyncPath"].ToString() + winUsername + "\\");
                            sessionStateDST.SetCachedValue("strToCompress", ConfigurationManager.AppSettings["strToCompress"].ToString() + winUsername + "\\");
                            sessionStateDST.SetCachedValue("strToZipFiles", ConfigurationManager.AppSettings["strToZipFiles"].ToString() + winUsername + "\\");

                            // Now try to initialize the directories for sync
                            // strSourcePath is the destination where file syncing will perform into
                            // strToZipFiles is the destination zip file for transfer
                            // strToCompress is the source directory for zip file creation and for file copying (from there it is zipped into strToZipFiles) - no destination directory needed, created on demand
                            // strSyncFiles is the statistics directory of sync-files on server-side
                            // Create the proper directories
                            if (!Directory.Exists(sessionStateDST.GetCachedValue("strSourcePath")))
                            {
                                Directory.CreateDirectory(sessionStateDST.GetCachedValue("strSourcePath"));
                            }
                            if (!Directory.Exists(sessionStateDST.GetCachedValue("strSyncPath")))
                            {
                                Directory.CreateDirectory(sessionStateDST.GetCachedValue("strSyncPath"));
                            }
                            if (!Directory.Exists(sessionStateDST.GetCachedValue("strToCompress")))
                            {
                                Directory.CreateDirectory(sessionStateDST.GetCachedValue("strToCompress"));
                            }
                            if (!Directory.Exists(sessionStateDST.GetCachedValue("strToZipFiles")))
                            {
                                Directory.CreateDirectory(sessionStateDST.GetCachedValue("strToZipFiles"));
                            }
                            // Returns the domain result, which is true on this path.
                            return bRetVal;
                        }
                        else
                        {
                            // A wrong code writes an empty strSourcePath to the session file.
                            // Later instances then start with an empty root, and pathInsideFolder
                            // denies every path until the next good login.
                            token1 = true;
                            sessionStateDST.SetCachedValue("strSourcePath", "");
                            return false;
                        }
                    }
                    else
                    {
                        // Without an OTP row, the session file and folders are set up as after a
                        // valid code.
                        token1 = true;
                        sessionStateDST.SetCachedValue("username", winUsername);
                        sessionStateDST.SetCachedValue("strSourcePath", ConfigurationManager.AppSettings["strSourcePath"].ToString() + winUsername + "\\");
                        sessionStateDST.SetCachedValue("strSyncPath", ConfigurationManager.AppSettings["strSyncPath"].ToString() + winUsername + "\\");
                        sessionStateDST.SetCachedValue("strToCompress", ConfigurationManager.AppSettings["strToCompress"].ToString() + winUsername + "\\");
                        sessionStateDST.SetCachedValue("strToZipFiles", ConfigurationManager.AppSettings["strToZipFiles"].ToString() + winUsername + "\\");

                        // Now try to initialize the directories for sync
                        // strSourcePath is the destination where file syncing will perform into
                        // strToZipFiles is the destination zip file for transfer
                        // strToCompress is the source directory for zip file creation and for file copying (from there it is zipped into strToZipFiles) - no destination directory needed, created on demand
                        // strSyncFiles is the statistics directory of sync-files on server-side
                        // Create the proper directories
                        if (!Directory.Exists(sessionStateDST.GetCachedValue("strSourcePath")))
                        {
                            Directory.CreateDirectory(sessionStateDST.GetCachedValue("strSourcePath"));
                        }
                        if (!Directory.Exists(sessionStateDST.GetCachedValue("strSyncPath")))
                        {
                            Directory.CreateDirectory(sessionStateDST.GetCachedValue("strSyncPath"));
                        }
                        if (!Directory.Exists(sessionStateDST.GetCachedValue("strToCompress")))
                        {
                            Directory.CreateDirectory(sessionStateDST.GetCachedValue("strToCompress"));
                        }
                        if (!Directory.Exists(sessionStateDST.GetCachedValue("strToZipFiles")))
                        {
                            Directory.CreateDirectory(sessionStateDST.GetCachedValue("strToZipFiles"));
                        }
                        return bRetVal;
                    }
                }

                else
                {
                    // A failed domain check also clears strSourcePath in the session file.
                    token1 = true;
                    sessionStateDST.SetCachedValue("strSourcePath", "");
                    return bRetVal;
                }
            }
            // A wrong key or any user other than the allowed one returns false and leaves the
            // session file unchanged.
            return false;
        }

        public bool checkIfDirectory(string applicationKEY, string path)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // Creates every missing level of the parent folder of path, then returns true.
                // path itself is neither tested nor created.
                string sPath = pathInsideFolder(strSourcePath, path);
                System.IO.FileInfo fi = new System.IO.FileInfo(sPath);

                // Create subdirectories, if needed
                fi.Directory.Create();
                return true;
            }
            else
            {
                return false;
            }
            
        }

        public string UploadFile(string applicationKEY, byte[] f, string fileName)
        {
            if (appKEY.Equals(applicationKEY))
            {
                try
                {
                    System.IO.MemoryStream ms1 = new System.IO.MemoryStream(f);
                    // fileName is relative to strSourcePath and may include subfolders, which must
                    // already exist (checkIfDirectory can create them). FileMode.Create replaces
                    // an existing file.
                    FileStream fs1 = new FileStream(pathInsideFolder(strSourcePath, strSourcePath + fileName), FileMode.Create);
                    ms1.WriteTo(fs1);
                    ms1.Close();
                    fs1.Close();
                    fs1.Dispose();
                    return "OK";
                }
                catch (Exception ex1)
                {
                    // Failures come back as the exception message instead of OK, so callers have
                    // to compare the returned string.
                    return ex1.Message.ToString();
                }
            }
            else
            {
                return "";
            }
            
        }

        public void setLastFullSyncTask(string applicationKEY, DateTime dt1)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // The path is built from appSettings and winUserName, not from strSyncFiles; the
                // two agree when the login stored the same user.
                if (File.Exists(ConfigurationManager.AppSettings["strSyncPath"].ToString() + winUserName + "\\varLastFullSync.txt"))
                {
                    File.Delete(ConfigurationManager.AppSettings["strSyncPath"].ToString() + winUserName + "\\varLastFullSync.txt");
                }
                // Written as ddMMyyyy-HHmmss, the same pattern that getLastFullSyncTask parses.
                File.WriteAllText(ConfigurationManager.AppSettings["strSyncPath"].ToString() + winUserName + "\\varLastFullSync.txt", dt1.ToString("ddMMyyyy-HHmmss"));
            }
        }

        public DateTime getLastFullSyncTask(string applicationKEY)
        {
            if (appKEY.Equals(applicationKEY))
            {
                try
                {
                    System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("de-CH");
                    // Any read or parse failure, for example when no full sync has been recorded
                    // yet, returns DateTime.MinValue.
                    return DateTime.ParseExact(File.ReadAllText(strSyncFiles + "varLastFullSync.txt"), "ddMMyyyy-HHmmss", provider);
                }
                catch (Exception)
                {
                    return new DateTime();
                }
            }
            else
            {
                return new DateTime();
            }
        }
        
        public void deleteSyncSource(string applicationKEY)
        {
            if (appKEY.Equals(applicationKEY))
            {
                DirectoryInfo dir = new DirectoryInfo(strSyncFiles);
                foreach (FileInfo file in dir.GetFiles())
                {
                    // varLastFullSync.txt is kept, so the time of the last full sync survives this
                    // cleanup.
                    if (!file.Name.Equals("varLastFullSync.txt"))
                    {
                        file.Delete();
                    }
                }
                foreach (DirectoryInfo subDirectory in dir.GetDirectories())
                {
                    subDirectory.Delete(true);
                }

                // strZipFiles and strToCompress are emptied completely, their subfolders included.
                DirectoryInfo zipFilesDir = new DirectoryInfo(strZipFiles);
                foreach (FileInfo file1 in zipFilesDir.GetFiles())
                {
                    file1.Delete();
                }
                foreach (DirectoryInfo subDirectory1 in zipFilesDir.GetDirectories())
                {
                    subDirectory1.Delete(true);
                }

                DirectoryInfo toCompressDir = new DirectoryInfo(strToCompress);
                foreach (FileInfo file1 in toCompressDir.GetFiles())
                {
                    file1.Delete();
                }
                foreach (DirectoryInfo subDirectory1 in toCompressDir.GetDirectories())
                {
                    subDirectory1.Delete(true);
                }
            }
        }
        
        public void deleteAllSyncFiles(string applicationKEY)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // Removes every subfolder of strSourcePath first and then the files at its top
                // level, leaving the root folder in place.
                DeleteDirectoryForced(applicationKEY, strSourcePath);

                IEnumerable<string> all = Directory.EnumerateFiles(strSourcePath);
                foreach (string f in all)
                {
                    File.Delete(f);
                }
            }
        }

        public void DeleteDirectoryForced(string applicationKEY, string path)
        {
            if (appKEY.Equals(applicationKEY))
            {
                IEnumerable<string> all = System.IO.Directory.EnumerateDirectories(path, "*.*", SearchOption.AllDirectories);

                foreach (string dir in all)
                {
                    DeleteDirectoryForced(applicationKEY, dir);

                    // On an IOException or UnauthorizedAccessException the delete is tried once
                    // more; if it fails again, the exception goes to the caller.
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch (IOException)
                    {
                        Directory.Delete(dir, true);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        Directory.Delete(dir, true);
                    }
                }
            }
        }

        public string UploadFilePath(string applicationKEY, byte[] f, string fileName, string strSRVPath)
        {
            if (appKEY.Equals(applicationKEY))
            {
                try
                {
                    System.IO.MemoryStream ms1 = new System.IO.MemoryStream(f);
                    // strSRVPath and fileName are joined with a backslash. The result must be a
                    // full path inside strSourcePath whose folder already exists.
                    FileStream fs1 = new FileStream(pathInsideFolder(strSourcePath, strSRVPath + "\\" + fileName), FileMode.Create);
                    ms1.WriteTo(fs1);
                    ms1.Close();
                    fs1.Close();
                    fs1.Dispose();
                    return "OK";
                }
                catch (Exception ex1)
                {
                    return ex1.Message.ToString();
                }
            }
            else
            {
                return "";
            }
            
        }

        public string getUserName(string applicationKEY)
        {
            if (appKEY.Equals(applicationKEY))
            {
                // Read from the session file rather than the instance field, so it shows the
                // latest login write, even one made by another instance.
                return sessionStateDST.GetCachedValue("username").ToString();
            }
            else
            {
                return "";
            }
            
        }


        public CompositeType GetDataUsingDataContract(CompositeType composite)
        {
            if (composite == null)
            {
                throw new ArgumentNullException("composite");
            }
            // Appends the suffix only when BoolValue is set, and returns the same object it
            // received.
            if (composite.BoolValue)
            {
                composite.StringValue += "Suffix";
            }
            return composite;
        }
    }

    public class SessionStateDST
    {
        /// <summary>
        /// A single file shared by all instances, whose first five lines hold username,
        /// strSourcePath, strSyncPath, strToCompress and strToZipFiles as key=value, in that order.
        /// </summary>
        public static string path = HostingEnvironment.MapPath("~/SessionVars.config");
        /// <summary>
        /// Each field keeps the whole key=value line. Split('=')[1] takes the text between the
        /// first and a second '=', so a value cannot contain '='. A file with fewer than five lines
        /// throws.
        /// </summary>
        public String username = "username=" + File.ReadAllLines(path)[0].Split('=')[1];
        public String strSourcePath = "strSourcePath=" + File.ReadAllLines(path)[1].Split('=')[1];
        public String strSyncPath = "strSyncPath=" + File.ReadAllLines(path)[2].Split('=')[1];
        public String strToCompress = "strToCompress=" + File.ReadAllLines(path)[3].Split('=')[1];
        public String strToZipFiles = "strToZipFiles=" + File.ReadAllLines(path)[4].Split('=')[1];

        public void SetCachedValue(string key, string val)
        {
            // An unknown key changes no field, but the file is still rewritten.
            if (key.Equals("username"))
            {
                username = "username=" + val;
            }
            if (key.Equals("strSourcePath"))
            {
                strSourcePath = "strSourcePath=" + val;
            }
            if (key.Equals("strSyncPath"))
            {
                strSyncPath = "strSyncPath=" + val;
            }
            if (key.Equals("strToCompress"))
            {
                strToCompress = "strToCompress=" + val;
            }
            if (key.Equals("strToZipFiles"))
            {
                strToZipFiles = "strToZipFiles=" + val;
            }
            // Reads the file again and replaces its first five lines with this object's fields, so
            // a value another instance wrote after this object was built is replaced by this
            // object's older copy. Lines after the fifth are kept.
            string[] lines = File.ReadAllLines(path);
            lines[0] = username;
            lines[1] = strSourcePath;
            lines[2] = strSyncPath;
            lines[3] = strToCompress;
            lines[4] = strToZipFiles;
            File.WriteAllLines(path, lines);
        }

        public string GetCachedValue(string key)
        {
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                // Matches the text before the first '='. The first matching line wins, and a
                // missing key gives an empty string.
                if (lines[i].Split('=')[0].Equals(key))
                {
                    return lines[i].Split('=')[1];
                }
            }
            return "";
        }

    }
}
