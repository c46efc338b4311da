/*
 * Treats one directory on disk as a file cache store. The existence, create and delete methods
 * take names relative to that directory. A single shared stream is opened on the file named by
 * FilePath, for writing or for reading. Callers set FilePath, open the stream, use DataStream,
 * then call CloseStream, which disposes the stream and clears it. Delete, create and open failures
 * are logged and returned as false rather than thrown.
 */
using System;
using System.IO;

using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Component.Caching.Interfaces.Connectors;
using System.Globalization;

namespace Selmevex.Core.Component.Caching.Implementation.Connectors
{
    public class CacheFileConnector : ICacheFileConnector
    {
        /// <summary>
        /// Root directory that every relative name resolves against. It is null after the
        /// parameterless constructor, and then the existence, delete and create methods return
        /// false.
        /// </summary>
        private readonly DirectoryInfo mFileStore;
        private Stream _DataStream;
        private string _FilePath;
       
        // constructor
        public CacheFileConnector(DirectoryInfo inFileStore)
        {
            mFileStore = inFileStore;
            // The stream and path start unset, so FilePath must be assigned before either open
            // call.
            DataStream = null;
            FilePath = null;
        }
        public CacheFileConnector() { }

        public bool IsFileExists(string inCacheFileName)
        {
            bool lResult;
            // If cache file store and the parameters are valid, procees the request
            if (mFileStore != null && inCacheFileName != null && mFileStore.Exists)
            {
                try
                {
                    // GetFiles treats the name as a search pattern, so this is true only for
                    // exactly one match. For example, "a.bin" present once gives Length 1 and
                    // true, while a wildcard matching two files gives false. An invalid pattern
                    // throws and is caught as false.
                    lResult = ((mFileStore.GetFiles(inCacheFileName)).Length == 1);
                }
                catch (Exception )
                {
                    lResult = false;
                }
            }
            else
                return false;

            return lResult;
        }

        
        public bool IsDirectoryExists(string inCacheDirectoryName)
        {
            bool lResult;
            // If cache file store and the parameters are valid, procees the request
            if (mFileStore != null && inCacheDirectoryName != null && mFileStore.Exists)
            {
                try
                {
                    // Applies the same exactly-one-match rule to subdirectories.
                    lResult = ((mFileStore.GetDirectories(inCacheDirectoryName)).Length == 1);
                }
                catch (Exception)
                {
                    lResult = false;
                }
            }
            else
                return false;

            return lResult;
        }

        public bool DeleteDirectory(string inCacheDirectoryName)
        {
            try
            {
                // If cache file store and the parameters are valid, procees the request
                if (mFileStore != null && inCacheDirectoryName != null)
                {
                    // The pattern "name\*" lists the subdirectory's files so each can be removed
                    // before Directory.Delete, which throws on a non-empty directory when called
                    // without recursion.
                    FileInfo[] FileInfos = mFileStore.GetFiles(inCacheDirectoryName + "\\*");
                    string fileName;
                    foreach (FileInfo lFileInfo in FileInfos)
                    {
                        fileName = inCacheDirectoryName + "\\" + lFileInfo.Name;
                        // The result of DeleteFile is ignored. Any file left behind makes
                        // Directory.Delete throw, and that is caught below, logged as a warning
                        // and returned as false.
                        DeleteFile(fileName);
                    }
                    Directory.Delete(mFileStore.FullName + "\\" + inCacheDirectoryName);
                    
                }
                else
                    return false;
            }
            catch(Exception e){
                //Logging exception details in CacheComponent 
                LoggingDocument.Instance.Log(LoggingLevel.WARNING, "info", string.Format(CultureInfo.InvariantCulture, "Exception in CacheFileConnector.DeleteDirectory: {0}", e)); return false; }
            return true;
        }

        public bool DeleteFile(string inCacheFileName)
        {
            try
            {
                // If cache file store and the parameters are valid, procees the request
                if (mFileStore != null && inCacheFileName != null)
                {
                    // File.Delete does not throw for a missing file whose directory exists, so
                    // such a name still returns true.
                    File.Delete(mFileStore.FullName + "\\" + inCacheFileName);
                   
                }
                else
                    return false;
            }
            catch(Exception e){ 
                //Logging exception details in CacheComponent 
                LoggingDocument.Instance.Log(LoggingLevel.ERROR, "error", string.Format(CultureInfo.InvariantCulture, "Exception in CacheFileConnector.DeleteFile: {0}", e)); return false; }
            return true;
        }

        // create directory.
        public bool CreateDirectory(string inCacheDirectoryLocation)
        {            
             try
             {
                // If cache file store and the parameters are valid, procees the request
                if (mFileStore != null && inCacheDirectoryLocation != null)
                {
                    // CreateSubdirectory also creates missing intermediate directories and
                    // succeeds if the directory already exists, so repeated calls return true.
                    mFileStore.CreateSubdirectory(inCacheDirectoryLocation);
                }
                else
                    return false;
            }
            catch (Exception e)
            {
                //Logging exception details in CacheComponent 
                 LoggingDocument.Instance.Log(LoggingLevel.ERROR, "error", string.Format(CultureInfo.InvariantCulture, "Exception in CacheFileConnector.CreateDirectory: {0}", e));
                return false;
            }
            return true;
        }

        public Framework.Connectors.DataConnectorType GetDataConnectorType()
        {
            return DataConnectorType.FILE;
        }

        #region IDataConnector

        public Stream DataStream 
        {
            get
            {
                return _DataStream;
            }
            set
            {
                _DataStream = value;
            }
        }

        public string FilePath
        {
            get
            {
                return _FilePath;
            }
            set
            {
                _FilePath = value;
            }
        }

        /// <summary>
        /// Opens a filestore writestream
        /// </summary>
        public bool OpenWriteStream()
        {
            try
            {                
                // FileMode.Create truncates an existing file or creates a new one, and
                // FileShare.None blocks other opens until CloseStream. An earlier stream held in
                // DataStream is replaced without being closed, so CloseStream belongs between
                // opens.
                DataStream = new FileStream(mFileStore.FullName + @"\" + FilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            }
            catch (Exception e)
            {
                //Logging exception details in Caching
                LoggingDocument.Instance.Log(LoggingLevel.ERROR, "error", string.Format(CultureInfo.InvariantCulture, "Exception in CacheFileConnector.OpenWriteStream: {0}", e)); return false; }

            return DataStream != null;
        }

        /// <summary>
        /// Opens a filestore readstream
        /// </summary>
        public bool ReadStream()
        {
            try
            {
                // FileMode.Open throws for a missing file, and that is caught as false.
                // FileShare.None also makes this fail while a write stream on the same file is
                // still open.
                DataStream = new FileStream(mFileStore.FullName + @"\" + FilePath, FileMode.Open, FileAccess.Read, FileShare.None);
            }
            catch (Exception e)
            {
                //Logging exception details in Caching
                LoggingDocument.Instance.Log(LoggingLevel.ERROR, "error", string.Format(CultureInfo.InvariantCulture, "Exception in CacheFileConnector.ReadStream: {0}", e)); return false; }

            return DataStream != null;
        }
        
        /// <summary>
        /// Closes and flushes stream
        /// </summary>
        public void CloseStream()
        {
            if (DataStream != null)
            {
                // Clearing the property after disposal lets CloseStream be called again without
                // effect and leaves the connector ready for the next open.
                DataStream.Close();
                DataStream.Dispose();
                DataStream = null;
            }
        }

        #endregion
    }
}
