using System;
using System.Globalization;
using System.Collections.Specialized;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.ComponentModel;

using Selmevex.Core.Component.Caching.Interfaces.Connectors;
using Selmevex.Core.Component.Caching.Interfaces.Documents;
using Selmevex.Core.Component.Caching.Interfaces.Formats;
using Selmevex.Core.Component.Caching.Interfaces.Manager;
using Selmevex.Core.Component.Caching.Implementation.Connectors;
using Selmevex.Core.Component.Caching.Implementation.Documents;
using Selmevex.Core.Component.Caching.Implementation.Formats;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Framework.Utility;

namespace Selmevex.Core.Component.Caching.Implementation.Manager
{
    /// <summary>
    ///  The <c>CacheManager</c> is an implementation of the ICacheManager interface for the Selmevex Core
    ///  Cache Manager component. The cache is generally enabled to work within its default configuration.
    ///  After configuration, the cache manager is responsible primarily for allocating/retrieving cache 
    ///  documents and flushing the cache.
    /// 
    ///  Because cache documents are often still the data containers for data processing they require
    ///  cache format objects for writing/reading to/from the cache, and a cache document will "own" its
    ///  cache format. The cache format object however keeps no "live" state as it is a thin wrapper
    ///  object used to complete asynchronously queued write/read requests and requires a cache document
    ///  "state" to complete the operation.
    /// </summary>
    public class CoreCacheManager : MarshalByRefObject, ICacheManager, IDisposable
    {
        #region Singleton

        /// <summary>
        ///  static singleton cache manager object/instance
        /// </summary>
        static CoreCacheManager Cm = new CoreCacheManager();


        /// <summary>
        ///  static access member for the cache manager instance
        /// </summary>
        public static ICacheManager Instance
        {
            // After Dispose sets Cm to null, the next access creates a new manager with new worker
            // threads. References held from earlier still point to the disposed object.
            get
            {
                //  test if the instance has been disposed
                if (Cm == null)
                {
                    //  create a new instance
                    Cm = new CoreCacheManager();
                }
                return Cm;
            }
        }

        public static bool IsRunning
        {
            get
            {
                // test if Cm is null
                if (Cm == null)
                {
                    // cache manager is not active
                    return false;
                }

                // test if worker threads are active and don't bother being thread-safe. Instead
                // expose the thread object and let the caller test to the thread execution state
                return (Cm.ReaderThread != null && Cm.ReaderThread.IsAlive) ||
                       (Cm.WriterThread != null && Cm.WriterThread.IsAlive);
            }
        }

        #endregion Singleton

        #region Fields

        /// <summary>
        ///  Private bool flag to indicate object disposal
        /// </summary>
        private bool DisposedOf_;


        /// <summary>
        ///  Private lock member for access to the Document Map container
        /// </summary>
        private readonly Object DocMapLock_ = new Object();


        /// <summary>
        ///  Private lock member for access to the Document Flush container.
        /// </summary>
        private readonly Object DocFlushLock_ = new Object();


        /// <summary>
        ///  Private lock member for access to the Reader Queue container.
        /// </summary>
        private readonly Object ReaderLock_ = new Object();


        /// <summary>
        ///  Private lock member for access to the Writer Queue container.
        /// </summary>
        private readonly Object WriterLock_ = new Object();


        /// <summary>
        ///  Mapping container for all cache documents. This allows for the retrieval of
        ///  cache documents based on a cache document key string value.
        /// </summary>
        private readonly Dictionary<string, ICacheDocument> DocMap_;


        /// <summary>
        ///  Container for writer requests to quickly identify if we need to SecondaryFlush,
        ///  used by the FlushCacheDocuments method.
        /// </summary>
        private readonly Dictionary<string, ICacheDocument> DocFlush_;


        /// <summary>
        ///  Current cache mode setting (File or Memory, default is None).
        /// </summary>
        private ECacheMode CacheMode_;


        /// <summary>
        ///  File Storage path (Null if not File cache mode).
        /// </summary>
        private DirectoryInfo FileStorePath_;


        /// <summary>
        ///  Current cache location setting (Null if not File cache mode).
        /// </summary>
        private string CacheLocation_;


        /// <summary>
        ///  Queue that holds objects that need to be read from the cache file.
        /// </summary>
        private readonly Queue<CacheThreadInformation> ReaderQueue_;


        /// <summary>
        ///  Queue that holds objects that need to be written to the cache file.
        /// </summary>
        private readonly Queue<CacheThreadInformation> WriterQueue_;


        /// <summary>
        ///  Worker thread for reading cache documents from the cache.
        /// </summary>
        private readonly Thread ReaderThread;


        /// <summary>
        ///  Worker thread for writing cache documents to the cache.
        /// </summary>
        private readonly Thread WriterThread;


        /// <summary>
        ///  Event to notify the cache document reader thread when a document reader request
        ///  has been queued.
        /// </summary>
        private readonly EventWaitHandle ReaderEvent;


        /// <summary>
        ///  Event to notify the cache document writer thread when a document writer request
        ///  has been queued.
        /// </summary>
        private readonly EventWaitHandle WriterEvent;


        /// <summary>
        ///  Private SendOrPostCallback to report errors back through the cache manager error
        ///  event delegates.
        /// </summary>
        private readonly SendOrPostCallback ErrorReporter_;


        /// <summary>
        ///  Flag indicating that we have posted back to UI thread
        /// </summary>
        private volatile bool PostedErrorToUi_;


        /// <summary>
        ///  Private thread exit flag for the writer worker thread.
        /// </summary>
        private volatile bool WriterExit_;


        /// <summary>
        ///  Private thread exit flag for the reader worker thread.
        /// </summary>
        private volatile bool ReaderExit_;


        /// <summary>
        ///  Instance field indicating that all queued flush documents have been written.
        /// </summary>
        private bool CacheIsFlushed_;


        /// <summary>
        ///  Instance field for the cache emptiness (reset monitor class).
        /// </summary>
        private readonly ResetEventMonitor cacheMonitor_ = new ResetEventMonitor();


        /// <summary>
        ///  Instance field for the completion of a cache read (reset monitor class).
        /// </summary>
        private readonly ResetEventMonitor readerMonitor_ = new ResetEventMonitor();

        #endregion Fields

        #region Constructors and destructors

        /// <summary>
        ///  Private CacheManager constructor
        /// </summary>
        private CoreCacheManager()
        {
            DisposedOf_ = false;
            ReaderQueue_ = new Queue<CacheThreadInformation>();
            WriterQueue_ = new Queue<CacheThreadInformation>();

            // The threads start in the constructor before DocMap_ and the other fields are
            // assigned. The workers only block on their events until a request is queued, so the
            // order does not matter at start.
            ReaderThread = new Thread(StartReading) { Name = "Cache Reader" };
            ReaderEvent = new AutoResetEvent(false);

            WriterThread = new Thread(StartWriting) { Name = "Cache Writer" };
            WriterEvent = new AutoResetEvent(false);

            // start reader thread
            ReaderThread.Start();
            // start writer thread
            WriterThread.Start();

            DocMap_ = new Dictionary<string, ICacheDocument>();

            CacheMode_ = ECacheMode.None;

            DocFlush_ = new Dictionary<string, ICacheDocument>();

            FileStorePath_ = null;

            ErrorReporter_ = ReportError;
            PostedErrorToUi_ = false;

            WriterExit_ = false;
            ReaderExit_ = false;

            CacheIsFlushed_ = false;
        }


        /// <summary>
        ///  CacheManager destructor to clean up
        /// </summary>
        ~CoreCacheManager()
        {
            Dispose(false);
        }

        #endregion Constructors and destructors

        #region Methods

        /// <summary>
        ///  Returns the current cache mode
        /// </summary>
        /// <returns></returns>
        public ECacheMode GetCacheMode()
        {
            // test for object state
            if (DisposedOf_)
            {
                throw new ObjectDisposedException(nameof(CoreCacheManager));
            }

            return CacheMode_;
        }


        /// <summary>
        ///  Sets the current cache mode.
        /// </summary>
        /// <param name="inCacheMode"></param>
        /// <returns></returns>
        public bool SetCacheMode(ECacheMode inCacheMode)
        {
            // test for object state
            if (DisposedOf_)
            {
                throw new ObjectDisposedException(nameof(CoreCacheManager));
            }

            // test if cache mode setting has changed
            if (CacheMode_ != inCacheMode)
            {
                // update cache mode
                CacheMode_ = inCacheMode;

                // set cache mode to backing store 
                return CreateBackingStore();
            }

            return true;
        }


        /// <summary>
        ///  Sets the current file cache store directory.
        /// </summary>
        /// <param name="inFileStoreName"></param>
        /// <returns></returns>
        public bool SetCacheFileStore(string inFileStoreName)
        {
            // update cache mode
            CacheMode_ = ECacheMode.File;

            // An invalid path returns false, but the mode stays File.
            try
            {
                // create Cache Store directory for this process
                FileStorePath_ = Directory.CreateDirectory(inFileStoreName);
            }
            catch
            {
                return false;
            }

            return true;
        }


        /// <summary>
        ///  Returns a CacheDocument object for the given key.
        /// </summary>
        /// <param name="inKey"></param>
        /// <returns></returns>
        public ICacheDocument GetCacheDocument(string inKey)
        {
            // test if we have a copy of this cache document
            if (DocMap_TryGetCacheDocument(inKey, out ICacheDocument CacheDocument))
            {
                // return existing cache document
                return CacheDocument;
            }

            // create the cache document
            ICachePartDocument PartCacheDocument = new CachePartDocument();
            PartCacheDocument.DocumentState = ECacheDocumentState.Initial;
            PartCacheDocument.Id = inKey;

            // hook up the cache document notification delegate handler(s)
            PartCacheDocument.ReadDocumentFromCache += ReadFromCacheRequest;
            PartCacheDocument.UpdateRenderMesh += UpdateMeshRenderer;

            // write out queued cache documents that are no longer in use
            FlushQueuedCacheDocuments(false);

            // add cache document to the cache map table
            DocMap_AddCacheDocument(inKey, PartCacheDocument);

            // return CachePartDocument as ICacheDocument
            return PartCacheDocument;
        }


        /// <summary>
        /// Queues all cache documents for writing and waits until every document has been
        /// written, has ended in an error state or is not to be written.
        /// </summary>
        /// <returns>true if all cache documents were flushed, false if there is error</returns>
        public bool FlushCacheDocuments()
        {
            // test for object state
            if (DisposedOf_)
            {
                throw new ObjectDisposedException(nameof(CoreCacheManager));
            }

            // queue all documents to flush
            FlushQueuedCacheDocuments(true);

            StringCollection ProcessedKeys = new StringCollection();
            // The loop ends when no document left in DocMap_ waits for a write: each one is in the
            // Error state, or is neither queued for the flush nor being written (one that was
            // never read or written, say). Documents leave the map once the writer stores them as
            // Written.
            while(DocMap_.Count - ProcessedKeys.Count > 0)
            {
                lock (DocMapLock_)
                lock (DocFlushLock_)
                {
                    // add any keys that are terminal error states or that no write waits for
                    foreach (ICacheDocument CacheDocument in DocMap_.Values)
                    {
                        if (CacheDocument.DocumentState == ECacheDocumentState.Error ||
                            (CacheDocument.DocumentState != ECacheDocumentState.QueuedForWrite &&
                             CacheDocument.DocumentState != ECacheDocumentState.Writing &&
                             !DocFlush_.ContainsKey(CacheDocument.Id)))
                        {
                            if(!ProcessedKeys.Contains(CacheDocument.Id))
                                ProcessedKeys.Add(CacheDocument.Id);
                        }
                    }
                }

                Thread.Sleep(30);
            }

            // True only when every document has been written and removed. If even one document
            // ended in Error or could not be written, the result is false.
            return DocMap_.Count == 0;
        }


        /// <summary>
        ///  Clears (removes and/or deletes) all cache documents managed by the cache and clears
        ///  the cache location as specified.
        /// </summary>
        /// <param name="inDeleteCacheLocation"></param>
        /// <returns></returns>
        public bool ClearCacheDocuments(bool inDeleteCacheLocation)
        {
            // test for object state
            if (DisposedOf_)
            {
                throw new ObjectDisposedException(nameof(CoreCacheManager));
            }

            // test for cache mode
            if(CacheMode_ == ECacheMode.File && FileStorePath_ != null)
            {
                bool ClearedReadWriteQueues = true;
                // DocMapLock_ is held for the whole clear, including the abort waits, so no new
                // document can be added or looked up while documents are being destroyed. The lock
                // order is DocMapLock_, then ReaderLock_, then WriterLock_.
                lock (DocMapLock_)
                {
                    // test if we have cache documents to process
                    if (DocMap_.Count > 0)
                    {
                        // first, clear the ReaderQueue and WriterQueue
                        lock (ReaderLock_)
                        {
                            lock (WriterLock_)
                            {
                                // test that we have documents to clear
                                if (ReaderQueue_.Count > 0 || WriterQueue_.Count > 0)
                                {
                                    if (ClearReadWriteQueues() == false)
                                    {
                                        LoggingDocument.Instance.Log(LoggingLevel.LogLevelInfo, "info",
                                                "Error deleting cache documents from reader and writer queue in ClearCacheDocuments method");
                                        ClearedReadWriteQueues = false;
                                    }
                                }
                            }
                        }

                        // test if we successfully cleared the read/write queues
                        if (ClearedReadWriteQueues == false)
                        {
                            return false;
                        }

                        // request the writer thread to abort if it is currently in progress
                        SendRequestToAbortWriterThread();
                        // Waits until the writer has acted on the abort request. WriterExit_ is
                        // cleared in the writer's finally block once the current item finishes or
                        // aborts. If the writer is already blocked in WaitOne, it has no item to
                        // abort, so the flag is cleared here; otherwise the next queued write
                        // would abort straight away. A writer blocked on DocMapLock_ mid-write
                        // still has its document Writing: it keeps the flag and aborts once it
                        // takes the lock.
                        while (true)
                        {
                            if (!WriterExit_)
                            {
                                break;
                            }
                            if (WriterThread.ThreadState == System.Threading.ThreadState.WaitSleepJoin)
                            {
                                if (!DocMap_.Values.Any(Doc => Doc.DocumentState == ECacheDocumentState.Writing))
                                    WriterExit_ = false;
                                break;
                            }
                            Thread.Sleep(30);
                        }

                        // request the reader thread to abort if it is currently in progress
                        SendRequestToAbortReaderThread();
                        // Same handshake for the reader: the request ends either when the reader's
                        // finally block clears ReaderExit_ or when the reader is found idle, in
                        // which case the flag is cleared here.
                        while (true)
                        {
                            if (!ReaderExit_)
                            {
                                break;
                            }
                            if (ReaderThread.ThreadState == System.Threading.ThreadState.WaitSleepJoin)
                            {
                                ReaderExit_ = false;
                                break;
                            }
                            Thread.Sleep(30);
                        }

                        // destroy all cache documents of the cache document map
                        foreach (ICacheDocument CacheDocument in DocMap_.Values)
                        {
                            DestroyCacheDocument(CacheDocument);
                        }
                        
                        DocMap_.Clear();
                    }
                }

                // request to clear the cache location
                if (inDeleteCacheLocation)
                {
                    // Check whether the connector supports directory-based operations.
                    if (GetCacheConnector() is ICacheFileConnector CacheFileConnector && CacheFileConnector.IsDirectoryExists(CacheLocation_))
                    {
                        if (CacheFileConnector.DeleteDirectory(CacheLocation_))
                        {
                            CacheLocation_ = null;
                        }
                        else
                        {
                            LoggingDocument.Instance.Log(LoggingLevel.LogLevelDebug, "info",
                                $"Error deleting cache directory {CacheLocation_} in ClearCacheDocuments method");
                        }
                    }

                    // True only when the location was deleted here or was already null. If the
                    // folder is missing but a location is still set, the result is false.
                    if (CacheLocation_ == null)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }


        /// <summary>
        ///  Returns the current cache location or null if cache location is not set
        /// </summary>
        /// <returns></returns>
        public string GetCacheLocation()
        {
            // test for object state
            if (DisposedOf_)
            {
                throw new ObjectDisposedException(nameof(CoreCacheManager));
            }

            return CacheLocation_;
        }


        /// <summary>
        ///  Sets the cache location (within the defined file system cache store). Default behavior is to override without testing.
        /// </summary>
        /// <param name="inCacheLocation"></param>
        /// <param name="deleteOldLocation"></param>
        /// <returns></returns>
        public bool SetCacheLocation(string inCacheLocation, bool deleteOldLocation)
        {
            // test for object state
            if (DisposedOf_)
            {
                throw new ObjectDisposedException(nameof(CoreCacheManager));
            }

            // test for cache mode
            if (CacheMode_ == ECacheMode.File && FileStorePath_ != null)
            {
                // test for valid cache location
                if (inCacheLocation != null)
                {
                    try
                    {
                        // Check whether the connector supports directory-based operations.
                        if (GetCacheConnector() is ICacheFileConnector CacheFileConnector)
                        {
                            // test if a cache location is defined
                            if (CacheLocation_ != null)
                            {
                                if (deleteOldLocation)
                                {
                                    if (CacheFileConnector.IsDirectoryExists(CacheLocation_))
                                    {
                                        if (!CacheFileConnector.DeleteDirectory(CacheLocation_))
                                        {
                                            LoggingDocument.Instance.Log(LoggingLevel.LogLevelError, "error",
                                                $"Error deleting cache directory {CacheLocation_}");
                                        }
                                    }
                                }
                            }

                            // update the cache location
                            CacheLocation_ = inCacheLocation;

                            // make sure cache location exists
                            if (!CacheFileConnector.IsDirectoryExists(CacheLocation_))
                            {
                                // create the sub-directory
                                if (CacheFileConnector.CreateDirectory(CacheLocation_))
                                {
                                    return true;
                                }
                                
                                LoggingDocument.Instance.Log(LoggingLevel.LogLevelError, "error",
                                    $"Error creating cache directory {CacheLocation_}");
                            }
                            else
                            {
                                return true;
                            }
                        }
                    }
                    catch (Exception Ex)
                    {
                        LoggingDocument.Instance.Log(LoggingLevel.LogLevelError, "error",
                            $"Error in SetCacheLocation method {Ex}");
                        return false; // cannot continue
                    }
                }
            }

            return false;
        }


        /// <summary>
        ///  Deletes the given cache location (within the defined file system cache store). An empty string cache location is valid.
        /// </summary>
        /// <param name="inCacheLocation"></param>
        /// <returns></returns>
        public bool DeleteCacheLocation(string inCacheLocation)
        {
            // test for object state
            if (DisposedOf_)
            {
                throw new ObjectDisposedException(nameof(CoreCacheManager));
            }

            // test for cache mode
            if (CacheMode_ == ECacheMode.File && FileStorePath_ != null)
            {
                // Check whether the connector supports directory-based operations.
                if (GetCacheConnector() is ICacheFileConnector CacheFileConnector)
                {
                    if (inCacheLocation != null)
                    {
                        // test if cache location directory exists
                        if (CacheFileConnector.IsDirectoryExists(inCacheLocation))
                        {
                            // delete the directory
                            if (CacheFileConnector.DeleteDirectory(inCacheLocation))
                            {
                                // test if deleted directory was cache location
                                if (CacheLocation_ == inCacheLocation)
                                {
                                    // reset cache location
                                    CacheLocation_ = null;
                                }

                                return true;
                            }
                            
                            LoggingDocument.Instance.Log(LoggingLevel.LogLevelError, "error",
                                $"Could not delete directory {inCacheLocation}");
                        }
                        // test if cache location is a file
                        else if (CacheFileConnector.IsFileExists(CacheLocation_ + "\\" + inCacheLocation))
                        {
                            // delete the file
                            if (CacheFileConnector.DeleteFile(CacheLocation_ + "\\" + inCacheLocation))
                            {
                                return true;
                            }

                            LoggingDocument.Instance.Log(LoggingLevel.LogLevelError, "error",
                                $"Could not delete file {CacheLocation_ + "\\" + inCacheLocation}");
                        }
                        else
                        {
                            // file or location does not exist
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        

        /// <summary>
        /// Returns true if the cache directory is empty.
        /// 
        /// Is always true if the cache is not in file mode.
        /// </summary>
        /// <returns>Cache state</returns>
        public bool IsCacheEmpty()
        {
            // test for cache mode
            if (CacheMode_ == ECacheMode.File)
            {
                // is it empty?
                DirectoryInfo[] Dirs = FileStorePath_.GetDirectories("*");
                FileInfo[] Files = FileStorePath_.GetFiles("*");
                // Any subfolder or file, including folders left by other processes, counts as
                // content.
                if (Dirs.Length != 0 || Files.Length != 0)
                {
                    return false;
                }
            }

            return true;
        }


        /// <summary>
        /// Creates a new CacheFileConnector object
        /// </summary>
        /// <returns>IDataConnector object</returns>
        public IDataConnector GetCacheConnector()
        {
            // A new connector is made on each call. Null means no file store is set, so callers
            // that test for ICacheFileConnector then do nothing.
            if(FileStorePath_ != null)
                return new CacheFileConnector(FileStorePath_);
            return null;
        }


        /// <summary>
        ///  Terminate the cache manager
        /// </summary>
        /// <param name="inDeleteFileStore"></param>
        public void Terminate(bool inDeleteFileStore)
        {
            // test if cache file store should be deleted
            if (FileStorePath_ != null && inDeleteFileStore)
            {
                try
                {
                    // cleanup file store data
                    FileStorePath_.Delete(true);
                }
                catch (Exception Ex)
                {
                    // Log error
                    LoggingDocument.Instance.Log(LoggingLevel.LogLevelInfo, "info",
                        "Error deleting cache file store in cache manager terminate: " + Ex);
                }
                FileStorePath_ = null;
            }

            // dispose of cache threads
            Dispose();
        }

        #endregion Methods

        #region Events

        // Caching event to notify render meshes to rebuild
        public event EventHandler<UpdateRenderMeshEventArgs> CacheMesh;

        // Caching error event to notify the UI that an error has occurred
        public event EventHandler<CacheErrorEventArgs> CacheError;

        #endregion Events

        #region Event Generation And Handlers

        protected virtual void OnCacheMesh(UpdateRenderMeshEventArgs inEventArgs)
        {
            CacheMesh?.Invoke(this, inEventArgs);
        }

        protected virtual void OnCacheError(CacheErrorEventArgs inEventArgs)
        {
            CacheError?.Invoke(this, inEventArgs);
        }
        #endregion Event Generation And Handlers

        #region Worker Threads

        /// <summary>
        ///  Worker thread method, where the cache writes are performed.
        /// </summary>
        private void StartWriting()
        {
            while (true)
            {
                CacheThreadInformation CacheThreadInfo = new CacheThreadInformation();
                CacheOperationErrorEventArgs EventArg = new CacheOperationErrorEventArgs(null, null);

                try
                {
                    bool NotEmpty = false;
                    // the writer queue might need just to be thread safe.
                    lock (WriterLock_)
                    {
                        // test if there are any objects in the writer queue
                        if (WriterQueue_ != null && WriterQueue_.Count > 0)
                        {
                            // take the object from the writer queue
                            CacheThreadInfo = WriterQueue_.Dequeue();
                            NotEmpty = true;
                        }
                    }

                    if (NotEmpty)
                    {
                        // test if the thread should terminate
                        AbortWriterThread();

                        // test for kill request
                        if (CacheThreadInfo.ProcessKey == null && CacheThreadInfo.CacheDocument == null)
                        {
                            break;
                        }

                        // set doc state to Writing
                        CacheThreadInfo.CacheDocument.DocumentState = ECacheDocumentState.Writing;

                        // update the cache event args
                        EventArg.CacheDocument = CacheThreadInfo.CacheDocument;

                        // test if this is a flush op
                        if (CacheThreadInfo.ProcessKey == null)
                        {
                            // write before going out of scope where caller
                            // does not wait for operation to complete
                            WriteCacheDocument(CacheThreadInfo.CacheDocument, null);
                        }
                    }
                    else
                    {
                        // wait on the WriterEvent until a write request is queued
                        WriterEvent.WaitOne();
                    }
                }
                catch (Exception Ex)
                {
                    if (Ex is ThreadAbortException)
                    {
                        // set the output state to "Abort"
                        if (CacheThreadInfo.CacheDocument != null)
                        {
                            CacheThreadInfo.CacheDocument.DocumentState = ECacheDocumentState.Abort;
                        }
                        // Without ResetAbort the runtime raises the abort again at the end of the
                        // catch block and the writer thread ends, so no later write request would
                        // ever be handled.
                        Thread.ResetAbort();
                    }
                    else
                    {
                        // test if this is a valid cache document
                        if (CacheThreadInfo.CacheDocument != null)
                        {
                            // Log
                            LoggingDocument.Instance.Log(LoggingLevel.LogLevelError, "error",
                                $"Error writing {CacheThreadInfo.CacheDocument.Id} to cache {Ex}");
                            // set the output state to "Error"
                            CacheThreadInfo.CacheDocument.DocumentState = ECacheDocumentState.Error;
                        }
                        EventArg.OperationException = Ex;
                    }

                    // test if the document has been flush queued
                    lock (DocFlushLock_)
                    if (CacheIsFlushed_ || (DocFlush_.Count > 0 && DocFlush_.ContainsKey(CacheThreadInfo.CacheDocument.Id)))
                    {
                        // update the flush queue container
                        DocFlush_.Remove(CacheThreadInfo.CacheDocument.Id);

                        // mark cache write signal event
                        cacheMonitor_.Signal();

                        // reset the flush flag
                        if(CacheIsFlushed_)
                        {
                            CacheIsFlushed_ = false;
                        }
                    }
                }
                finally
                {
                    if (EventArg.OperationException != null)
                    {
                        if (ErrorReporter_ != null && CacheThreadInfo.Operation != null)
                        {
                            // Only one error is posted to the caller's thread at a time. While a
                            // post is pending, later errors just complete their operation.
                            // ReportError clears the flag once the event has been raised.
                            if (!PostedErrorToUi_)
                            {
                                CacheThreadInfo.Operation.PostOperationCompleted(ErrorReporter_, EventArg);
                                PostedErrorToUi_ = true;
                            }
                            else
                            {
                                // The AsyncOperation was constructed in
                                // the UI thread, so by calling OperationCompleted we
                                // are sure that the pending count of the AsyncOperation
                                // is decremented.
                                CacheThreadInfo.Operation.OperationCompleted();
                            }
                        }
                    }
                    else if (CacheThreadInfo.Operation != null)
                    {
                        // The AsyncOperation was constructed in
                        // the UI thread, so by calling OperationCompleted we
                        // are sure that the pending count of the AsyncOperation
                        // is decremented.
                        CacheThreadInfo.Operation.OperationCompleted();
                    }

                    // reset the writer exit flag
                    WriterExit_ = false;
                }
            }
            return;
        }


        /// <summary>
        ///  Write cache document. Throws if no cache format or connector is available.
        /// </summary>
        private void WriteCacheDocument(ICacheDocument inCacheDocument, string inProcessKey)
        {
            // test for object state
            if (inCacheDocument != null && CacheMode_ == ECacheMode.File && FileStorePath_ != null)
            {
                // create the cache format object
                ICacheFormat CacheFormat = GetCacheFormat();

                // test if we have a valid cache format object
                if (CacheFormat != null)
                {
                    // Check whether the connector supports directory-based operations.
                    if (GetCacheConnector() is ICacheFileConnector CacheFileConnector)
                    {
                        // get the current cache directory to write
                        CacheFileConnector.FilePath = CacheLocation_ + "\\" + inCacheDocument.Id;

                        // test if this is flush
                        if(inProcessKey == null)
                        {
                            // test if the thread should terminate
                            AbortWriterThread();

                            // write the cache document to the cache file
                            ((IFormat)CacheFormat).SaveDocument(inCacheDocument, CacheFileConnector, null);
                        }

                        // update cache response
                        lock (DocMapLock_)
                        {
                            // test if the cache was cleared while this document was written
                            AbortWriterThread();

                            // test if this document has been requested for 
                            // read write since we queued write
                            if (inCacheDocument.IsActive)
                            {
                                // set the cache document state to Full for flush
                                inCacheDocument.DocumentState = ECacheDocumentState.PopulatedFull;
                            }
                            else
                            {
                                // set the cache document state to "Written"
                                inCacheDocument.DocumentState = ECacheDocumentState.Written;

                                // Update the mapping container
                                DocMap_RemoveCacheDocument(inCacheDocument.Id);

                                // dispose of cache document object
                                DestroyCacheDocument(inCacheDocument);
                            }
                        }

                        // update cache map
                        lock (DocFlushLock_)
                        if (DocFlush_ != null && DocFlush_.Count > 0)
                        {
                            // test if this document exists in secondary flush map
                            if(DocFlush_.ContainsKey(inCacheDocument.Id))
                            {
                                // remove the cache document from queued for flush
                                DocFlush_.Remove(inCacheDocument.Id);
                            }

                            // test if we still have documents to flush
                            if (DocFlush_.Count == 0)
                            {
                                // set the flush flag
                                CacheIsFlushed_ = true;
                            }
                        }

                        // test if the flush is complete
                        if (CacheIsFlushed_)
                        {
                            // Wakes the caller waiting in FlushQueuedCacheDocuments when the last
                            // pending flush document is written. For example, with three
                            // documents queued, the third write empties DocFlush_, which sets
                            // CacheIsFlushed_. Documents that stay in the map are left to the
                            // wait in FlushCacheDocuments.
                            cacheMonitor_.Signal();
                            CacheIsFlushed_ = false;
                        }
                    }
                    else
                    {
                        // error
                        throw new Exception("Failed to get a cache connector object.");
                    }
                }
                else
                {
                    // error
                    throw new Exception("Failed to get a cache format object.");
                }
            }            
        }


        /// <summary>
        ///  Worker thread method, where the cache readers are performed.
        /// </summary>
        private void StartReading()
        {
            while (true)
            {
                // initialize temporary container to false
                bool NotEmpty = false;
                // cache document information for the reader queue
                CacheThreadInformation CacheThreadInfo = new CacheThreadInformation();

                // test if we have items to pick up off the reader queue
                lock (ReaderLock_)
                {
                    // test if there are any objects in the reader queue
                    if (ReaderQueue_ != null && ReaderQueue_.Count > 0)
                    {
                        // take the object from the reader queue
                        CacheThreadInfo = ReaderQueue_.Dequeue();
                        NotEmpty = true;
                    }
                }

                // test if any objects need reading
                if (NotEmpty)
                {
                    try
                    {
                        // test if the thread should terminate
                        AbortReaderThread();

                        // test for kill request
                        if (CacheThreadInfo.ProcessKey == null && CacheThreadInfo.CacheDocument == null)
                        {
                            break;
                        }

                        // set doc state to Reading
                        CacheThreadInfo.CacheDocument.DocumentState = ECacheDocumentState.Reading;

                        // read the requested cache document
                        if (CacheThreadInfo.ProcessKey == null)
                        {
                            ReadCacheDocument(CacheThreadInfo.CacheDocument, null);
                        }
                        else
                        {
                            ReadCacheDocument(CacheThreadInfo.CacheDocument, CacheThreadInfo.ProcessKey);
                        }
                    }
                    catch (Exception Ex)
                    {
                        if (Ex is ThreadAbortException)
                        {
                            // set the output state to "Abort"
                            if (CacheThreadInfo.CacheDocument != null)
                            {
                                CacheThreadInfo.CacheDocument.DocumentState = ECacheDocumentState.Abort;
                            }
                            // Without ResetAbort the reader thread would end after the catch
                            // block, and any later RetrieveRequestItem caller would then poll
                            // forever in readerMonitor_.WaitOne.
                            Thread.ResetAbort();
                        }
                        else
                        {
                            // test if this is a valid cache document
                            if (CacheThreadInfo.CacheDocument != null)
                            {
                                // Log
                                LoggingDocument.Instance.Log(LoggingLevel.LogLevelError, "error",
                                    $"Error reading {CacheThreadInfo.CacheDocument.Id} from cache {Ex}");
                                // set the output state to "Error"
                                CacheThreadInfo.CacheDocument.DocumentState = ECacheDocumentState.Error;
                            }
                        }
                    }
                    finally
                    {
                        // reset the reader exit flag
                        ReaderExit_ = false;

                        // signal cache
                        readerMonitor_.Signal();
                    }
                }
                else
                {
                    // wait on the ReaderEvent until a read request is queued
                    ReaderEvent.WaitOne();
                }
            }

            // exit
            return;
        }


        /// <summary>
        ///  Read cache document. Throws if no cache format or connector is available.
        /// </summary>
        private void ReadCacheDocument(ICacheDocument inCacheDocument, string inProcessKey)
        {
            // test for object state
            if (inCacheDocument != null && CacheMode_ == ECacheMode.File && FileStorePath_ != null)
            {
                // create the cache format object
                ICacheFormat CacheFormat = GetCacheFormat();

                // test if we have a valid cache format object
                if (CacheFormat != null)
                {
                    // Check whether the connector supports directory-based operations.
                    if (GetCacheConnector() is ICacheFileConnector CacheFileConnector)
                    {
                        // get the current cache directory to read
                        CacheFileConnector.FilePath = CacheLocation_ + "\\" + inCacheDocument.Id;

                        // test if the thread should terminate
                        AbortReaderThread();

                        // read the cache document from the cache file
                        if (inProcessKey == null)
                        {
                            // A null process key reads the whole document and marks it
                            // PopulatedFull. A process key reads only that part and marks it
                            // PopulatedPartial.
                            CacheFormat.RetrieveDocument(inCacheDocument, CacheFileConnector);
                            inCacheDocument.DocumentState = ECacheDocumentState.PopulatedFull;
                        }
                        else
                        {
                            CacheFormat.RetrieveDocument(inCacheDocument, CacheFileConnector, inProcessKey);
                            inCacheDocument.DocumentState = ECacheDocumentState.PopulatedPartial;
                        }
                    }
                    else
                    {
                        // error
                        throw new Exception("Failed to get a cache connector object.");
                    }
                }
                else
                {
                    // error
                    throw new Exception("Failed to get a cache format object.");
                }
            }            
        }

        #endregion Worker Threads

        #region Request Item Queue Methods

        /// <summary>
        ///  Request to empty the Reader/Writer Queue.
        ///  Returns true if Reader/Writer Queue empty
        /// </summary>
        private bool ClearReadWriteQueues()
        {
            int ReaderQueueCnt = -1, WriterQueueCnt = -1;

            // clear the reader queue
            if (ReaderQueue_ != null)
            {
                // ClearReadWriteQueues is reached while ReaderLock_ and WriterLock_ are already
                // held; Monitor locks are re-entrant, so taking them again here does not block.
                lock (ReaderLock_)
                {
                    // wake the caller waiting on a dropped read request
                    if (ReaderQueue_.Count > 0)
                        readerMonitor_.Signal();
                    ReaderQueue_.Clear();
                }
                ReaderQueueCnt = ReaderQueue_.Count;
            }

            // clear the writer queue
            if (WriterQueue_ != null)
            {
                lock (WriterLock_)
                {
                    WriterQueue_.Clear();
                }
                WriterQueueCnt = WriterQueue_.Count;

                // wake the flush waiting on dropped write requests
                lock (DocFlushLock_)
                {
                    if (DocFlush_.Count > 0)
                        cacheMonitor_.Signal();
                    DocFlush_.Clear();
                }
            }

            // Both counts start at -1, so this is true only when both queues exist and end up
            // empty.
            return (ReaderQueueCnt == 0 && WriterQueueCnt == 0);
        }


        /// <summary>
        ///  Write error message back to user.
        /// </summary>
        private void ReportError(object inEventArg)
        {
            CacheOperationErrorEventArgs eventArg = inEventArg as CacheOperationErrorEventArgs;
            if (CacheError != null)
            {
                // Runs on the caller's thread through AsyncOperation.PostOperationCompleted. If no
                // handler is attached, PostedErrorToUi_ stays set and no later error is posted.
                OnCacheError(new CacheErrorEventArgs(eventArg.OperationException.Message));
                PostedErrorToUi_ = false;
            }
        }


        /// <summary>
        ///  Take a request to retrieve a object in the reader queue.
        /// </summary>
        /// <param name="inCacheDocument">cache document object.</param>
        /// <param name="inProcessKey">partial only - string used to represent the key name where to write the field array data.</param>
        private void RetrieveRequestItem(ICacheDocument inCacheDocument, string inProcessKey)
        {
            // create a new cache object
            if (inCacheDocument != null)
            {
                // set cache document state to "QueuedForRead"
                inCacheDocument.DocumentState = ECacheDocumentState.QueuedForRead;

                // queue the input
                if (ReaderQueue_ != null)
                {
                    lock (ReaderLock_)
                    {
                        ReaderQueue_.Enqueue(new CacheThreadInformation(inCacheDocument, inProcessKey, null));
                    }
                }

                // notify the reader thread that stuff may be in the reader queue
                ReaderEvent.Set();

                // wait for this read to complete
                readerMonitor_.WaitOne();
            }            
        }


        /// <summary>
        ///  Need to add a write request message queue.
        /// </summary>
        /// <param name="inCacheDocument"></param>
        /// <param name="inProcessKey">string used to identify the part of the document being cached</param>
        /// <param name="inOperation"></param>
        private void StoreRequestItem(ICacheDocument inCacheDocument, string inProcessKey, AsyncOperation inOperation)
        {
            // create a new cache object
            if (inCacheDocument != null)
            {
                // set access mode to false
                inCacheDocument.IsActive = false;

                // set document state first to allow thread to pickup calls
                inCacheDocument.DocumentState = ECacheDocumentState.QueuedForWrite;

                // queue the input
                if (WriterQueue_ != null)
                {
                    // Queues are created once in the constructor and are never set to null, so
                    // these null tests always pass.
                    lock (WriterLock_)
                    {
                        WriterQueue_.Enqueue(new CacheThreadInformation(inCacheDocument, inProcessKey, inOperation));
                    }
                }

                // notify the writer thread that stuff may be in the writer queue
                WriterEvent.Set();
            }
        }

        #endregion Request Item Queue Methods

        #region Backing Store Methods

        /// <summary>
        /// Generates the cache in a process-unique directory name
        /// </summary>
        /// <returns>true if the cache is created</returns>
        private bool CreateBackingStore()
        {
            try
            {
                // test for the proper cache mode
                if (CacheMode_ == ECacheMode.File)
                {
                    // Get cache root directory
                    string SelmevexCoreTempDirectory = ApplicationInfo.GetSelmevexCoreTempDirectoryPath();

                    // build a list of directories for all dead processes
                    StringCollection deadProcessCacheDirectories = new StringCollection();

                    // test if the cache directory exists
                    if (Directory.Exists(SelmevexCoreTempDirectory))
                    {
                        // build a dictionary of the running processes
                        Dictionary<int, Process> runningProcessDictionary =
                            Process.GetProcesses().ToDictionary(process => process.Id);

                        // find all the cache directories to build list
                        string[] cacheDirectoryList = Directory.GetDirectories(SelmevexCoreTempDirectory, "Cache_*");
                        foreach (string cacheDir in cacheDirectoryList)
                        {
                            // get the process id and see if the process is running
                            int indexOfProcessId = cacheDir.LastIndexOf('_');
                            if (indexOfProcessId != -1)
                            {
                                // parse the process id and check for validity 
                                int ProcessID = 
                                    int.Parse(cacheDir.Substring(indexOfProcessId + 1, cacheDir.Length - 1 - indexOfProcessId), System.Globalization.CultureInfo.InvariantCulture);
                                // A folder whose process id is not running belongs to a process
                                // that has ended, so it can be removed. A new process that reuses
                                // the same id keeps its folder.
                                if (!runningProcessDictionary.ContainsKey(ProcessID))
                                {
                                    // add directory to list of dead processes
                                    deadProcessCacheDirectories.Add(cacheDir);
                                }
                            }
                        }
                    }

                    // create our current process's cache directory
                    FileStorePath_ = Directory.CreateDirectory(SelmevexCoreTempDirectory + "Cache_" + Process.GetCurrentProcess().Id);

                    // for all the cache directories for dead process, kill those directories
                    try
                    {
                        // cleanup each directory
                        foreach(string cacheDir in deadProcessCacheDirectories)
                        {
                            Directory.Delete(cacheDir, true);
                        }
                    }
                    catch
                    {
                        // ignore errors
                    }
                }
            }
            catch (Exception Ex)
            {
                // Log error
                LoggingDocument.Instance.Log(LoggingLevel.LogLevelError, "error",
                    $"Error creating the backing store : {Ex}");

                // destroy this cache manager object instance
                Dispose();

                return false;
            }

            return true;
        }


        /// <summary>
        ///  Create a cache format object for each document to write/read to/from the cache.
        /// </summary>
        /// <returns></returns>
        private static ICacheFormat GetCacheFormat()
        {
            // return a writer object
            return new CachePartFormat();
        }


        /// <summary>
        ///  Abort the writer thread if it is processing a writer request.
        ///  This is to accommodate emptying the cache
        /// </summary>
        private void AbortWriterThread()
        {
            // for the writer thread
            if (WriterExit_)
            {
                // Thread.Abort on the current thread raises ThreadAbortException right here. The
                // worker's catch block turns this into the Abort document state and calls
                // Thread.ResetAbort so the loop goes on running instead of ending the thread.
                Thread.CurrentThread.Abort();
            }
        }


        /// <summary>
        ///  Request writer thread to abort if it is processing a writer request.
        ///  This is to accommodate emptying the cache
        /// </summary>
        private void SendRequestToAbortWriterThread()
        {
            if(WriterThread != null)
                WriterExit_ = true;
        }


        /// <summary>
        ///  Abort the reader thread if it is processing a reader request.
        ///  This is to accommodate emptying the cache
        /// </summary>
        private void AbortReaderThread()
        {
            // for the reader thread
            if (ReaderExit_)
            {
                // Raises ThreadAbortException on the reader thread. StartReading catches it, sets
                // the document to Abort, and resets the abort so the reader keeps serving the
                // queue.
                Thread.CurrentThread.Abort();
            }
        }


        /// <summary>
        ///  Request reader thread to abort if it is processing a reader request.
        ///  This is to accommodate emptying the cache
        /// </summary>
        private void SendRequestToAbortReaderThread()
        {
            if (ReaderThread != null)
                ReaderExit_ = true;
        }
        #endregion Backing Store Methods

        #region Cache Document Map Methods

        /// <summary>
        ///  Return the cache document from the cache document map container.
        /// </summary>
        /// <param name="inKey"></param>
        /// <param name="outCacheDocument"></param>
        /// <returns></returns>
        private bool DocMap_TryGetCacheDocument(string inKey, out ICacheDocument outCacheDocument)
        {
            lock (DocMapLock_)
            {
                // test for the provided key
                if (DocMap_.TryGetValue(inKey, out outCacheDocument))
                {
                    // set the cache document in active mode
                    outCacheDocument.IsActive = true;

                    return true;
                }

                return false;
            }
        }


        /// <summary>
        ///  Add the cache document to the cache document map container.
        /// </summary>
        /// <param name="inKey"></param>
        /// <param name="inCacheDocument"></param>
        private void DocMap_AddCacheDocument(string inKey, ICacheDocument inCacheDocument)
        {
            lock (DocMapLock_)
            {
                // If the key is already present, the first document is kept and the new one is not
                // added to the map.
                if (!DocMap_.ContainsKey(inKey))
                {
                    DocMap_.Add(inKey, inCacheDocument);
                }
            }
        }


        /// <summary>
        ///  Remove the cache document from the cache document map container.
        /// </summary>
        /// <param name="inKey"></param>
        private void DocMap_RemoveCacheDocument(string inKey)
        {
            lock (DocMapLock_)
            {
                if (DocMap_.ContainsKey(inKey))
                {
                    DocMap_.Remove(inKey);
                }
            }
        }


        /// <summary>
        ///  Destroy the cache document object.
        /// </summary>
        /// <param name="inCacheDocument"></param>
        private void DestroyCacheDocument(ICacheDocument inCacheDocument)
        {
            // remove the cache document event
            if (inCacheDocument is ICachePartDocument)
            {
                ((ICachePartDocument)inCacheDocument).ReadDocumentFromCache -= ReadFromCacheRequest;
                ((ICachePartDocument)inCacheDocument).UpdateRenderMesh -= UpdateMeshRenderer;
            }

            // destroy the cache document
            inCacheDocument.Dispose();
        }


        /// <summary>
        /// Queues cache documents for writing to the cache file system and releases read-only
        /// cache documents. When all documents are flushed, waits until the queued flush
        /// documents have been written.
        /// </summary>
        private void FlushQueuedCacheDocuments(bool inFlushAll)
        {
            // test for file cache mode
            if(FileStorePath_ != null && CacheMode_ == ECacheMode.File)
            {
                // initialize container(s)
                List<ICacheDocument> ReadOnlyCacheDocs = new List<ICacheDocument>();
                List<ICacheDocument> WritableCacheDocs = new List<ICacheDocument>();

                // traverse the cache document container
                lock (DocMapLock_)
                {
                    // iterate through the cache document hash map
                    foreach (string AccessKey in DocMap_.Keys)
                    {
                        // get cache document
                        ICacheDocument CacheDocument = DocMap_[AccessKey];

                        // test document access mode
                        if (CacheDocument.DocumentAccessMode == ECacheDocumentAccessMode.Read)
                        {
                            ReadOnlyCacheDocs.Add(CacheDocument);
                        }
                        else
                        {
                            WritableCacheDocs.Add(CacheDocument);
                        }
                    }
                }
                
                // iterate through the writable cache documents
                foreach (ICacheDocument CacheDocument in WritableCacheDocs)
                {
                    // release the document when flushing all
                    if (inFlushAll)
                    {
                        // Clearing IsActive makes WriteCacheDocument remove and destroy the
                        // document after writing it, instead of keeping it as PopulatedFull.
                        CacheDocument.IsActive = false;
                    }

                    // test for a valid live document that has been populated
                    if ((CacheDocument.DocumentAccessMode == ECacheDocumentAccessMode.ReadWrite && (
                        CacheDocument.DocumentState == ECacheDocumentState.PopulatedFull ||
                        CacheDocument.DocumentState == ECacheDocumentState.Initial)) ||
                        (CacheDocument.DocumentAccessMode == ECacheDocumentAccessMode.Write && (
                         CacheDocument.DocumentState == ECacheDocumentState.PopulatedFull ||
                         CacheDocument.DocumentState == ECacheDocumentState.Initial)))
                    {
                        // trigger cache document event delegate handler
                        if (CacheDocument.DocumentAccessMode == ECacheDocumentAccessMode.Write)
                            CacheDocument.OnBeforeCacheDocumentWrite();

                        if (inFlushAll)
                        {
                            // update the flush map container before flushing to cache
                            lock (DocFlushLock_)
                            {
                                if (DocFlush_.ContainsKey(CacheDocument.Id) == false)
                                {
                                    DocFlush_.Add(CacheDocument.Id, CacheDocument);
                                }
                            }
                            // When flushing everything, documents are only collected into
                            // DocFlush_ here. They are queued together after the loop, so the
                            // flush wait can count them against the full set.
                            continue;
                        }

                        // post a completion operation to recycle right through
                        // to the end of the comm chain
                        AsyncOperation Operation = AsyncOperationManager.CreateOperation(CacheDocument.Id);
                        StoreRequestItem(CacheDocument, null, Operation);
                    }
                }

                // clear this to release all the CacheDocuments as we cannot expect
                // any client to release these explicitly
                WritableCacheDocs.Clear();

                // release the read-only cache documents
                foreach (ICacheDocument CacheDocument in ReadOnlyCacheDocs)
                {
                    DestroyCacheDocument(CacheDocument);
                    DocMap_RemoveCacheDocument(CacheDocument.Id);
                }
                ReadOnlyCacheDocs.Clear();

                // test if we have documents queued for flush
                if (DocFlush_.Count > 0)
                {
                    // Operations are created here, on the calling thread, so that
                    // AsyncOperationManager captures the caller's SynchronizationContext. Errors
                    // posted through them then run ReportError on the caller's thread.
                    Dictionary<string, AsyncOperation> FlushOperations = new Dictionary<string, AsyncOperation>();
                    StringCollection FlushKeys = new StringCollection();
                    List<ICacheDocument> FlushDocuments = new List<ICacheDocument>();

                    // copy the flush map container
                    lock (DocFlushLock_)
                    {
                        foreach (string FlushKey in DocFlush_.Keys)
                        {
                            FlushKeys.Add(FlushKey);
                        }
                        foreach (ICacheDocument FlushDocument in DocFlush_.Values)
                        {
                            FlushDocuments.Add(FlushDocument);
                        }
                    }

                    // create an operation for each flush document
                    foreach (string FlushKey in FlushKeys)
                    {
                        AsyncOperation FlushOperation = AsyncOperationManager.CreateOperation("Flush" + FlushKey);
                        FlushOperations.Add(FlushKey, FlushOperation);
                    }

                    // queue the write requests on a pool thread
                    DelegateFinishFlushingCacheDocuments FinishFlushing = delegate (object inArgument)
                    {
                        foreach (ICacheDocument FlushDocument in FlushDocuments)
                        {
                            StoreRequestItem(FlushDocument, null, FlushOperations[FlushDocument.Id]);
                        }
                    };
                    ThreadPool.QueueUserWorkItem(new WaitCallback(FinishFlushing));

                    // wait for the flush to complete
                    cacheMonitor_.WaitOne();
                }
            }
        }

        #endregion Cache Document Map Methods

        #region Public Caching Methods

        // Method to notify render meshes to rebuild
        private void UpdateMeshRenderer(object sender, UpdateRenderMeshEventArgs e)
        {
            OnCacheMesh(e);
        }

        #endregion Public Caching Methods

        #region Caching Methods

        /// <summary>
        /// readCache triggers reading the data from the file for the mesh
        /// </summary>
        /// <param name="sender">Original invoker</param>
        /// <param name="e">Event argument with the cache document and process key as data</param>
        private void ReadFromCacheRequest(object sender, ReadDocumentFromCacheEventArgs e) 
        {
            // test if the handler is valid
            if (e.CacheDocument != null)
            {
                RetrieveRequestItem(e.CacheDocument, e.ProcessKey);
            }
        }

        #endregion Caching Methods
        #region IDisposable

        /// <summary>
        ///  Properly Dispose of the cache manager object.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            // test for disposal
            if (!DisposedOf_)
            {
                // Stop requests go through the queues, so any requests already queued are handled
                // before the threads exit. The writer is joined before the reader is stopped.
                if (disposing)
                {
                    // signal to kill
                    if (WriterQueue_ != null)
                    {
                        lock (WriterLock_)
                        {
                            // signal to kill writer thread
                            WriterQueue_.Enqueue(new CacheThreadInformation(null, null, null));
                        }
                    }
                    WriterEvent.Set();
                    // complete writer thread
                    WriterThread.Join();
                    WriterEvent.Close();

                    if(ReaderQueue_ != null)
                    {
                        lock(ReaderLock_)
                        {
                            // signal kill reader thread
                            ReaderQueue_.Enqueue(new CacheThreadInformation(null, null, null));
                        }
                    }
                    ReaderEvent.Set();
                    // complete reader thread
                    ReaderThread.Join();
                    ReaderEvent.Close();

                    // destroy the cache monitor object
                    cacheMonitor_.Dispose();
                    readerMonitor_.Dispose();
                }

                // release the instance to the singleton
                Cm = null;
                DisposedOf_ = true;
            }
        }


        /// <summary>
        ///  Public dispose method
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Disposal has already stopped the threads, so the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable

        #region Helper classes

        /// <summary>
        /// Reset event object that encapsulates the functionality of an AutoResetEvent. A signal
        /// is consumed by exactly one wait, which resets it.
        /// </summary>
        private class ResetEventMonitor
        {
            #region Fields

            /// <summary>
            /// Object that is being signaled
            /// </summary>
            private readonly object signalObject_ = new object();

            /// <summary>
            /// true if something was signaled
            /// </summary>
            private bool signaled_ = false;

            #endregion Fields

            #region Methods

            /// <summary>
            /// Creates the monitor in the non-signaled state.
            /// </summary>
            public ResetEventMonitor()
            {
                signaled_ = false;
            }


            /// <summary>
            /// Set the signal
            /// </summary>
            public void Signal()
            {
                // Several Signal calls made before any wait collapse into a single signal, because
                // the flag is a bool and not a count.
                lock (signalObject_)
                    signaled_ = true;
            }


            /// <summary>
            /// Waits for the signal and resets it once consumed
            /// </summary>
            public void WaitOne()
            {
                // Only one caller can consume a given signal. If two threads wait at once, one of
                // them keeps polling until Signal is called again.
                bool hasConsumedEvent = false;
                while (hasConsumedEvent == false)
                {
                    // Polls every millisecond rather than blocking on a kernel event, so a waiter
                    // wakes at most about 1 ms after Signal. The unlocked read of signaled_ is
                    // only a cheap pre-check; the value is tested again under the lock before it
                    // is consumed.
                    Thread.Sleep(1);
                    if (signaled_)
                    {
                        lock (signalObject_)
                        {
                            if (signaled_)
                            {
                                hasConsumedEvent = true;
                                signaled_ = false;
                            }
                        }
                    }
                }
            }


            /// <summary>
            /// Destroy the signal object
            /// </summary>
            public void Dispose()
            {
            }
            #endregion Methods
        }

        #endregion Helper classes

        #region Helper structures

        /// <summary>
        ///  Cache document thread information.
        /// </summary>
        private struct CacheThreadInformation
        {
            /// <summary>
            ///  CacheThreadInformation constructor
            /// </summary>
            public CacheThreadInformation(ICacheDocument inCacheDocument, string inProcessKey, AsyncOperation inOperation)
            {
                PrivateCacheDocument = inCacheDocument;
                PrivateProcessKey = inProcessKey;
                PrivateOperation = inOperation;
            }

            /// <summary>
            ///  ICacheDocument member access
            /// </summary>
            public ICacheDocument CacheDocument
            {
                get
                {
                    return PrivateCacheDocument;
                }
            }


            /// <summary>
            ///  Process key member access
            /// </summary>
            public string ProcessKey
            {
                get
                {
                    return PrivateProcessKey;
                }
            }


            /// <summary>
            ///  Operation member access
            /// </summary>
            public AsyncOperation Operation
            {
                get
                {
                    return PrivateOperation;
                }
            }

            // containers
            private readonly ICacheDocument PrivateCacheDocument;
            private readonly string PrivateProcessKey;
            private readonly AsyncOperation PrivateOperation;
        }

        #endregion Helper structures

        private delegate void DelegateFinishFlushingCacheDocuments(object inArgument);
    }
}
