/*
 * Declares the WCF contract that clients use to call a file-sync service. Each method marked as an
 * operation becomes a remote request, and CompositeType is the only custom type carried in
 * messages. Every operation except GetData, tokenRet and GetDataUsingDataContract takes
 * applicationKEY as its first argument, so an implementation receives it on every file, folder,
 * recycle-bin, path and account call. File contents travel as whole byte arrays in both
 * directions. Several values come in get/set pairs that share that key argument.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace WcfService1TestUploader
{
    /// <summary>
    /// Operation names default to the method names, so renaming a method changes the operation that
    /// existing clients must call.
    /// </summary>
    [ServiceContract]
    public interface IService1
    {
        [OperationContract]
        string GetData(int value);

        [OperationContract]
        int getActualSpaceUsageMB(string applicationKEY);

        [OperationContract]
        int getUploadSizeLimitInMB(string applicationKEY);

        /// <summary>
        /// Unlike most operations here, this one takes no applicationKEY argument.
        /// </summary>
        [OperationContract]
        bool tokenRet();

        [OperationContract]
        void deleteSyncSource(string applicationKEY);

        [OperationContract]
        int splitNumberOfFiles(string applicationKEY, string pathAndFileNameBlock);
        
        [OperationContract]
        byte[] downloadFileV3(string applicationKEY, string fileName, string destPathOnSRV, int nNoofFiles, int getIndex);

        [OperationContract]
        bool checkIfFileZeroBytes(string applicationKEY, string fullSRVDSTFilePath);
        
        /// <summary>
        /// Paired by name and type with getLastFullSyncTask, which returns a DateTime for the same
        /// key argument.
        /// </summary>
        [OperationContract]
        void setLastFullSyncTask(string applicationKEY, DateTime dt1);
        
        [OperationContract]
        DateTime getLastFullSyncTask(string applicationKEY);

        [OperationContract]
        void createZeroFile(string applicationKEY, string fullSRVDSTFilePath);

        /// <summary>
        /// Although it returns void, the operation is not marked one-way, so the caller waits for
        /// the reply and receives any fault the service raises.
        /// </summary>
        [OperationContract]
        void AppendMerge(string applicationKEY, byte[] mem1, string destPathOnSRV, string fileName);
        
        [OperationContract]
        DateTime getLastWriteTimeBlock(string applicationKEY, string fileNameBlock);
        
        /// <summary>
        /// Mirrors getLastWriteTimeBlock: both take the same block name, and this one supplies the
        /// DateTime that the other returns.
        /// </summary>
        [OperationContract]
        void setLastWriteTimeBlock(string applicationKEY, string fileNameBlock, DateTime writeTime);

        [OperationContract]
        string startSyncRun(string applicationKEY);
        
        [OperationContract]
        bool checkIfDirectory(string applicationKEY, string path);

        /// <summary>
        /// The whole file comes back in one reply, so its size is bounded by the binding's message
        /// size limits.
        /// </summary>
        [OperationContract]
        byte[] downloadFilePath(string applicationKEY, string filename, string strSRVPath);
        
        /// <summary>
        /// The content is sent in the same message as the target name and server path, so the
        /// binding's receive limit caps the upload size.
        /// </summary>
        [OperationContract]
        string UploadFilePath(string applicationKEY, byte[] f, string fileName, string strSRVPath);
        
        [OperationContract]
        void createDirectory(string applicationKEY, string path);
        
        [OperationContract]
        void deleteAllSyncFiles(string applicationKEY);
        
        [OperationContract]
        void deleteDirectory(string applicationKEY, string path);
        
        [OperationContract]
        void deleteContentOfRecycleBin(string applicationKEY);
        
        [OperationContract]
        bool checkIfRecycleBinIsEmpty(string applicationKEY);
        
        [OperationContract]
        string searchFilesAndFoldersInRecycleBin(string applicationKEY, string search);
        
        [OperationContract]
        bool checkIfExistInRecycleBinSRV(string applicationKEY, string syncFileName);
        
        [OperationContract]
        void moveOnServer(string applicationKEY, string from, string to);
        
        [OperationContract]
        bool checkIfFileExistsOnSRVV2(string applicationKEY, string fileNameBlock);
        
        [OperationContract]
        bool checkIfFolderExistsOnSRVV2(string applicationKEY, string fileNameBlock);
        
        [OperationContract]
        byte[] downloadSyncFile(string applicationKEY, string filename);
        
        [OperationContract]
        bool getUploadFolderEmptyOrNot(string applicationKEY);
        
        [OperationContract]
        void deleteFileOnServer(string applicationKEY, string fileName);
        
        [OperationContract]
        bool AuthenticateUserAgainstActiveDirectory(string applicationKEY, string winUsername, string winPassword, string otpCode);
        
        [OperationContract]
        string UploadSyncFile(string applicationKEY, byte[] f, string fileName);
        
        [OperationContract]
        string changeAppIdentUsr(string applicationKEY);
        
        [OperationContract]
        string getDSTPath(string applicationKEY);
        
        [OperationContract]
        string getAppPoolUser(string applicationKEY);
        
        /// <summary>
        /// Paired with getDSTPath, which returns a string for the same key.
        /// </summary>
        [OperationContract]
        void setDSTPath(string applicationKEY, string dstPath);
        
        [OperationContract]
        byte[] downloadFile(string applicationKEY, string filename);
        
        [OperationContract]
        string UploadFile(string applicationKEY, byte[] f, string fileName);
        
        /// <summary>
        /// Uses the data contract below for both the request and the reply.
        /// </summary>
        [OperationContract]
        CompositeType GetDataUsingDataContract(CompositeType composite);
    }

    /// <summary>
    /// Only members marked DataMember are serialized, and their wire names default to the property
    /// names, so renaming either property changes the message.
    /// </summary>
    [DataContract]
    public class CompositeType
    {
        [DataMember]
        public bool BoolValue { get; set; }

        [DataMember]
        public string StringValue { get; set; }
    }
}
