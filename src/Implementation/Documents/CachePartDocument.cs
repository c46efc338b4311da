/*
 * Keeps one part's cached data in memory. Raw B-rep blobs sit in a dictionary. Mesh entries sit in
 * a hashtable whose values start as serialized bytes and are replaced by PartMesh objects once
 * read, with a side map of sharable mesh data per key. When a key is missing or the document is
 * only partly populated, the get, set and delete methods raise ReadDocumentFromCache and then
 * branch on the DocumentState left afterwards: PopulatedFull retries the operation and Error fails
 * it. Each data call also folds its kind of access into DocumentAccessMode, so reads and writes
 * combine into ReadWrite. WriteDataToStream serializes both caches as a header, a key table of
 * offsets and sizes, the B-rep blobs, then the meshes in the layout ConvertMeshToBytes writes and
 * ConvertMeshFromBytes reads back.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Selmevex.Core.Framework.Documents;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;
using Selmevex.Core.Framework.Logging;
using Selmevex.Core.Framework.Logging.Documents;
using Selmevex.Core.Component.Caching.Interfaces.Documents;

namespace Selmevex.Core.Component.Caching.Implementation.Documents
{    
    public class CachePartDocument : CoreDocument, ICachePartDocument
    {
        #region Constructors

        /// <summary>
        /// A new document starts inactive with state and access mode None; in state None the Set
        /// methods store nothing and return false, while a Get on the empty map goes straight to
        /// the reload event.
        /// </summary>
        public CachePartDocument()
        {
            pCachedBrepDataMap = new Dictionary<string, byte[]>();
            pCachedMeshDataMap = new Hashtable();
            pSharableMeshDataMap = new Dictionary<string, ICadSharableMeshData>();
            IsActive = false;
            pIsDisposed = false;
            DocumentState = ECacheDocumentState.None;
            DocumentAccessMode = ECacheDocumentAccessMode.None;
        }
        #endregion Constructors
        #region Member Variables
        /// <summary>
        /// Separate locks let mesh and B-rep operations proceed without blocking each other;
        /// WriteDataToStream takes the mesh lock first and then the B-rep lock, so any code that
        /// needs both should take them in that order.
        /// </summary>
        private readonly object pMeshCacheLock = new object();
        private readonly object pBrepCacheLock = new object();
        /// <summary>
        /// Raw B-rep blobs per variant key; the public B-rep methods store an empty key as "Empty",
        /// so "" and "Empty" address one entry.
        /// </summary>
        private Dictionary<string, byte[]> pCachedBrepDataMap;
        /// <summary>
        /// Values are either serialized bytes, as loaded through PopulateData, or mesh objects;
        /// GetMeshData swaps a byte array for its decoded PartMesh in place, and WriteDataToStream
        /// handles both forms.
        /// </summary>
        private Hashtable pCachedMeshDataMap;
        //Stores the shaableMeshData types as a Dictionary since this list will be small as the look up will act like a small tree operation,
        //when number of variants are small which is the common case.
        private Dictionary<string, ICadSharableMeshData> pSharableMeshDataMap;
        /// <summary>
        /// Set by Dispose; the get, set, delete, populate and write methods check it first and
        /// throw ObjectDisposedException afterwards, which also keeps them away from the nulled
        /// maps.
        /// </summary>
        private bool pIsDisposed;
        /// <summary>
        /// Backing delegates for the two events; the explicit add and remove accessors below
        /// combine handlers into these fields.
        /// </summary>
        private EventHandler<UpdateRenderMeshEventArgs> pUpdateRenderMeshCache;
        private EventHandler<ReadDocumentFromCacheEventArgs> pReadDocumentFromCacheData;

        private string mID;
        private ECacheDocumentState mCacheDocumentState;
        private ECacheDocumentAccessMode mCacheDocumentAccessMode;
        private bool mIsActive;
        #endregion Member Variables
        #region Private Methods
        /// <summary>
        /// True when the key contains the case-sensitive text "Tessellate" anywhere, for example
        /// "Body/Tessellate/Fine"; such keys go to the mesh cache. A null path reaches
        /// Regex.IsMatch, which throws ArgumentNullException.
        /// </summary>
        private static bool IsTessellatePath( string path )
        {
            if ( path != "" && Regex.IsMatch( path, "Tessellate" ) )
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Inserts or overwrites the blob under the key; returns false only when Dispose has
        /// released the map.
        /// </summary>
        private bool AddToBrepDataCache(string key, byte[] val)
        {
            if ( pCachedBrepDataMap != null )
            {
                lock ( pBrepCacheLock )
                {
                    pCachedBrepDataMap[key] = val;
                }
            }
            else
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Same contract as the B-rep helper: both branches leave the key mapped to val, replacing
        /// any earlier value, whether that was bytes or a mesh object.
        /// </summary>
        private bool AddToMeshDataCache(string key, object val)
        {
            if ( pCachedMeshDataMap != null )
            {
                lock ( pMeshCacheLock )
                {
                    if ( !pCachedMeshDataMap.ContainsKey( key ) )
                    {
                        pCachedMeshDataMap.Add(key, val );
                    }
                    else
                    {
                        pCachedMeshDataMap[key] = val;
                    }
                }
            }
            else
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reads the map without a null check, so callers must make sure it still exists;
        /// GetBrepData and RemoveFromBrepDataCache check before calling.
        /// </summary>
        private bool TryGetFromBrepDataCache(string key, out byte[] val)
        {
            lock ( pBrepCacheLock )
            {
                return pCachedBrepDataMap.TryGetValue( key, out val );
            }
        }
        private bool RemoveFromBrepDataCache(string key)
        {
            // Returns false when the map is gone or the key is absent; the existence check and the
            // removal each take the lock separately.
            if ( pCachedBrepDataMap != null && TryGetFromBrepDataCache( key, out _ ) )
            {
                lock ( pBrepCacheLock )
                {
                    pCachedBrepDataMap.Remove( key );
                }
            }
            else
            {
                return false;
            }
            return true;
        }
        private bool RemoveFromMeshDataCache(string key)
        {
            // ContainsKey runs before the lock is taken; a missing key or a released map returns
            // false and changes nothing.
            if ( pCachedMeshDataMap != null && pCachedMeshDataMap.ContainsKey( key ) )
            {
                lock ( pMeshCacheLock )
                {
                    pCachedMeshDataMap.Remove( key );
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Both clear helpers empty their map in place under its own lock, keeping the instance
        /// usable, and do nothing once Dispose has nulled the field.
        /// </summary>
        private void ClearBrepDataCache()
        {
            lock ( pBrepCacheLock )
            {
                if ( pCachedBrepDataMap != null )
                {
                    pCachedBrepDataMap.Clear();
                }
            }
        }
        private void ClearMeshDataCache()
        {
            lock ( pMeshCacheLock )
            {
                if ( pCachedMeshDataMap != null )
                {
                    pCachedMeshDataMap.Clear();
                }
            }
        }
        /// <summary>
        /// Based on the path either mesh or brep data gets added in cache
        /// </summary>
        /// <param name="path">The identifier for variant.</param>
        /// <param name="val">The value of mesh or brep data</param>
        /// <returns>Returns true if the data is added.</returns>
        private bool AddToCache(string path, object val)
        {
            // Routing example: a value under "Part/Tessellate" lands in the mesh map as raw bytes,
            // to be decoded later by GetMeshData, while a value under "Part/Solid" lands in the
            // B-rep map.
            if ( IsTessellatePath( path ) )
            {
                return AddToMeshDataCache(path, val);
            }

            // Keys outside the mesh cache must carry a byte array; any other value type fails this
            // cast with InvalidCastException.
            return AddToBrepDataCache(path, (byte[])val);
        }
        /// <summary>
        /// Merges the new access into the recorded one without ever narrowing it. None takes the
        /// new mode, Read plus Write or ReadWrite becomes ReadWrite, Write plus Read or ReadWrite
        /// becomes ReadWrite, and ReadWrite stays. Example: GetBrepData then SetBRepData gives
        /// Read, then ReadWrite; two reads stay Read.
        /// </summary>
        private void UpdateDocumentSourceAccessMode(ECacheDocumentAccessMode newMode)
        {
            if ( DocumentAccessMode == ECacheDocumentAccessMode.None )
            {
                DocumentAccessMode = newMode;
            }
            else if ( DocumentAccessMode == ECacheDocumentAccessMode.ReadWrite )
            {
                //ReadWrite is updated.
            }
            else if ( DocumentAccessMode == ECacheDocumentAccessMode.Read )
            {
                if ( newMode == ECacheDocumentAccessMode.Write ||
                     newMode == ECacheDocumentAccessMode.ReadWrite )
                {
                    DocumentAccessMode = ECacheDocumentAccessMode.ReadWrite;
                }
            }
            else if ( DocumentAccessMode == ECacheDocumentAccessMode.Write )
            {
                if ( newMode == ECacheDocumentAccessMode.Read ||
                     newMode == ECacheDocumentAccessMode.ReadWrite )
                {
                    DocumentAccessMode = ECacheDocumentAccessMode.ReadWrite;
                }
            }
        }
        #region ICachePartDocument implementation
        /// <summary>
        /// Gets the cached Brep data if found in the Cache for a variant
        /// if not fire the event to get the data from the File and update the
        /// Cache map, throw exception if the cache read fails.
        /// </summary>
        /// <param name="inProcessKey">variant string identifier,</param>
        /// <returns> byte array of the Brep data, or null if not found.</returns>
        public byte[] GetBrepData(string inProcessKey)
        {
            if ( pIsDisposed == false )
            {
                byte[] retVal = null;
                if ( pCachedBrepDataMap != null )
                {
                    // The empty key is folded into "Empty", the same way SetBRepData and
                    // DeleteBRepData do it, so all three reach the same entry.
                    if ( inProcessKey == "" )
                    {
                        inProcessKey = "Empty";
                    }
                    byte[] val;
                    if ( ( TryGetFromBrepDataCache( inProcessKey, out val ) ) == true )
                    {
                        retVal = val;
                    }
                    else
                    {
                        // On a miss the state is reset to Initial before the event fires, so the
                        // branches below see only what the handler sets; with no handler attached
                        // the state stays Initial and the method returns null.
                        DocumentState = ECacheDocumentState.Initial;
                        OnReadDocumentFromCache( new ReadDocumentFromCacheEventArgs( this, null ) );
                        // Only a full population is trusted for a second lookup; Error throws, and
                        // any other state leaves retVal null.
                        if ( DocumentState == ECacheDocumentState.PopulatedFull )
                        {
                            byte[] temp;
                            if ( ( TryGetFromBrepDataCache( inProcessKey, out temp ) ) == true )
                            {
                                retVal = temp;//returns the value corresponding to the key or null if not found
                            }
                        }
                        else if ( DocumentState == ECacheDocumentState.Error )
                        {
                            throw ( new Exception( "Cache read failure in CachePartDocument.GetBRepData" ) );
                        }
                    }

                    // Read access is recorded whether the key was found or not.
                    UpdateDocumentSourceAccessMode( ECacheDocumentAccessMode.Read );
                }
                return retVal;
            }
            throw ( new ObjectDisposedException( "CachePartDocument" ) );
        }
        /// <summary>
        /// Sets the cached Brep data if found in the Cache for a variant
        /// if not then populate the Cache map from the File and set the Brep
        /// data for the variant, if the variant is not found then just set.
        /// </summary>
        /// <param name="inProcessKey">variant string identifier,</param>
        /// <param name="inBlobData"> Brep Data for the variant.</param>
        /// <returns> true if the Brep data is successfully updated.</returns>
        public bool SetBRepData(string inProcessKey, byte[] inBlobData)
        {
            if ( pIsDisposed == false )
            {
                bool retVal = false;
                if ( inProcessKey == "" )
                {
                    inProcessKey = "Empty";
                }
                // In these states the blob goes straight into memory; None, Error and any other
                // state store nothing and return false, though Write access is still recorded
                // below.
                if ( ( ( DocumentState == ECacheDocumentState.PopulatedFull ) ||
                    ( DocumentState == ECacheDocumentState.Initial ) || 
                    ( DocumentState == ECacheDocumentState.QueuedForWrite ) || 
                    ( DocumentState == ECacheDocumentState.Writing ) ) )
                {
                    retVal = AddToBrepDataCache( inProcessKey, inBlobData );
                }
                else if ( DocumentState == ECacheDocumentState.PopulatedPartial )
                {
                    // A partially populated document is emptied and fully reloaded through the
                    // event before the write, so the new blob is added on top of complete data;
                    // the reload starts from empty maps, which also drops the current mesh entries
                    // until the handler refills them.
                    ClearBrepDataCache();
                    ClearMeshDataCache();
                    OnReadDocumentFromCache( new ReadDocumentFromCacheEventArgs( this, null ) );

                    if ( DocumentState == ECacheDocumentState.PopulatedFull )
                    {
                        retVal = AddToBrepDataCache( inProcessKey, inBlobData );
                    }
                    else if ( DocumentState == ECacheDocumentState.Error )
                    {
                        retVal = false;
                    }
                }

                UpdateDocumentSourceAccessMode( ECacheDocumentAccessMode.Write );
                return retVal;
            }
            throw ( new ObjectDisposedException( "CachePartDocument" ) );
        }

        /// <summary>
        /// Gets the cached Mesh data if found in the Cache for a variant
        /// if not fire the event to get the data from the File and update the
        /// Cache map, throw exception if the cache read fails.
        /// </summary>
        /// <param name="inProcessKey">variant string identifier,</param>
        /// <returns> <see cref="PartMesh"/> .</returns>
        public object GetMeshData(string inProcessKey)
        {
            if ( pIsDisposed == false )
            {
                object retVal = null;
                if ( pCachedMeshDataMap != null )
                {
                    // Unlike the B-rep getter, the key is used as given; "" is not mapped to
                    // "Empty".
                    if ( pCachedMeshDataMap.ContainsKey( inProcessKey ) )
                    {
                        // A byte array is decoded once and written back as a PartMesh, so later
                        // calls return the object directly. If decoding throws, the error is
                        // logged, null is returned and the bytes stay in the map, so the next call
                        // tries again.
                        if ( pCachedMeshDataMap[inProcessKey] is Array )
                        {
                            try
                            {
                                retVal = ConvertMeshFromBytes( ( byte[] )pCachedMeshDataMap[inProcessKey] );
                                lock ( pMeshCacheLock )
                                {
                                    pCachedMeshDataMap[inProcessKey] = retVal;
                                }
                            }
                            catch
                            {
                                LoggingDocument.Instance.Log( LoggingLevel.Error, "error", "Error deserializing part mesh object read from cache." );
                                retVal = null;
                            }
                        }
                        else
                        {
                            retVal = pCachedMeshDataMap[inProcessKey];
                        }
                    }
                    else
                    {
                        // Same miss handling as GetBrepData: reset to Initial, raise the reload
                        // event, then decode only after PopulatedFull, throw on Error, and
                        // otherwise return null.
                        DocumentState = ECacheDocumentState.Initial;
                        OnReadDocumentFromCache( new ReadDocumentFromCacheEventArgs( this, null ) );
                        if ( DocumentState == ECacheDocumentState.PopulatedFull )
                        {
                            if ( pCachedMeshDataMap.ContainsKey( inProcessKey ) )
                            {

                                try
                                {
                                    retVal = ConvertMeshFromBytes( ( byte[] )pCachedMeshDataMap[inProcessKey] );
                                    lock ( pMeshCacheLock )
                                    {
                                        pCachedMeshDataMap[inProcessKey] = retVal;
                                    }
                                }
                                catch
                                {
                                    LoggingDocument.Instance.Log( LoggingLevel.Error, "error", "Error deserializing part mesh object read from cache." );
                                    retVal = null;
                                }
                            }
                        }
                        else if ( DocumentState == ECacheDocumentState.Error )
                        {
                            throw ( new Exception( "Cache read failure in CachePartDocument.GetMeshData." ) );
                        }
                    }
                    UpdateDocumentSourceAccessMode( ECacheDocumentAccessMode.Read );
                }
                return retVal;
            }
            throw ( new ObjectDisposedException( "CachePartDocument" ) );
        }
       
        /// <summary>
        /// Sets the cached mesh object, ICadSharableMeshData object and byte array data.
        /// if not then populate the Cache map from the File and set the cached data
        /// for the variant, if the variant is not found then just set.
        /// </summary>
        /// <param name="inProcessKey">variant string identifier.</param>
        /// <param name="inSharableMeshData">Sharable mesh data for the variant.</param>
        /// <param name="inMeshObject">Mesh object for the variant.</param>
        /// <returns>true if the mesh data is successfully updated.</returns>
        public bool SetMeshData(string inProcessKey, ICadSharableMeshData inSharableMeshData, object inMeshObject)
        {
            if ( pIsDisposed == false )
            {
                bool retVal = false;
                // State handling matches SetBRepData, and the key is used as given without the
                // "Empty" substitution; inMeshObject is stored without conversion.
                if ( ( ( DocumentState == ECacheDocumentState.PopulatedFull ) || 
                    ( DocumentState == ECacheDocumentState.Initial ) || 
                    ( DocumentState == ECacheDocumentState.QueuedForWrite ) || 
                    ( DocumentState == ECacheDocumentState.Writing ) ) )
                {
                    retVal = AddToMeshDataCache( inProcessKey, inMeshObject );
                }
                else if ( DocumentState == ECacheDocumentState.PopulatedPartial )
                {
                    ClearBrepDataCache();
                    ClearMeshDataCache();
                    OnReadDocumentFromCache( new ReadDocumentFromCacheEventArgs( this, null ) );

                    if ( DocumentState == ECacheDocumentState.PopulatedFull )
                    {
                        retVal = AddToMeshDataCache( inProcessKey, inMeshObject );
                    }
                    else if ( DocumentState == ECacheDocumentState.Error )
                    {
                        retVal = false;
                    }
                }

                // The sharable data is registered even when the cache update above returned false,
                // and only the first registration per key is kept; a later call with different
                // sharable data for the same key leaves the original in place.
                if ( pSharableMeshDataMap != null && !pSharableMeshDataMap.ContainsKey( inProcessKey ) )
                {
                    pSharableMeshDataMap.Add( inProcessKey, inSharableMeshData );
                }

                UpdateDocumentSourceAccessMode( ECacheDocumentAccessMode.Write );
                return retVal;
            }
            throw ( new ObjectDisposedException( "CachePartDocument" ) );
        }

        /// <summary>
        /// Deletes PartDocument cached BRepData
        /// </summary>
        /// <param name="inProcessKey">Path of the property in a process.</param>
        /// <returns>True if BRepData was deleted from the PartDocument cache</returns>
        public bool DeleteBRepData(string inProcessKey)
        {
            if ( pIsDisposed == false )
            {
                bool retVal = false;
                if ( inProcessKey == "" )
                {
                    inProcessKey = "Empty";
                }

                // Direct removal is allowed once fully populated, while a write is queued or
                // running, or in Initial after write access has been recorded; an untouched or
                // read-only Initial document falls to the reload branch below.
                if ( ( ( DocumentState == ECacheDocumentState.PopulatedFull ) ||
                       ( DocumentState == ECacheDocumentState.QueuedForWrite ) ||
                       ( DocumentState == ECacheDocumentState.Writing ) ||
                       ( DocumentState == ECacheDocumentState.Initial &&
                           ( DocumentAccessMode == ECacheDocumentAccessMode.Write ||
                           DocumentAccessMode == ECacheDocumentAccessMode.ReadWrite ) ) ) )
                {
                    retVal = RemoveFromBrepDataCache( inProcessKey );
                }
                else if ( DocumentState == ECacheDocumentState.PopulatedPartial ||
                    ( DocumentState == ECacheDocumentState.Initial ) )
                {
                    // Both maps are emptied and reloaded before removing, so the removal applies
                    // to fully loaded data; after Error, or any state other than PopulatedFull,
                    // nothing is removed and false is returned.
                    ClearBrepDataCache();
                    ClearMeshDataCache();

                    OnReadDocumentFromCache( new ReadDocumentFromCacheEventArgs( this, null ) );

                    if ( DocumentState == ECacheDocumentState.PopulatedFull )
                    {
                        retVal = RemoveFromBrepDataCache( inProcessKey );
                    }
                    else if ( DocumentState == ECacheDocumentState.Error )
                    {
                        retVal = false;
                    }
                }

                // Deletion counts as both reading and writing, so the mode ends as ReadWrite from
                // any starting mode.
                UpdateDocumentSourceAccessMode( ECacheDocumentAccessMode.ReadWrite );
                return retVal;
            }
            throw ( new ObjectDisposedException( "CachePartDocument" ) );
        }
        /// <summary>
        /// Deletes PartDocument cached MeshData
        /// </summary>
        /// <param name="inProcessKey">Path of the property in a process.</param>
        /// <returns>True if MeshData was deleted from the PartDocument cache</returns>
        public bool DeleteMeshData(string inProcessKey)
        {
            if ( pIsDisposed == false )
            {
                bool retVal = false;

                // Same state rules as DeleteBRepData; the key is used as given, without the
                // "Empty" substitution.
                if ( ( ( DocumentState == ECacheDocumentState.PopulatedFull ) ||
                       ( DocumentState == ECacheDocumentState.QueuedForWrite ) ||
                       ( DocumentState == ECacheDocumentState.Writing ) ||
                       ( DocumentState == ECacheDocumentState.Initial &&
                           ( DocumentAccessMode == ECacheDocumentAccessMode.Write ||
                           DocumentAccessMode == ECacheDocumentAccessMode.ReadWrite ) ) ) )
                {
                    retVal = RemoveFromMeshDataCache( inProcessKey );
                }
                else if ( DocumentState == ECacheDocumentState.PopulatedPartial ||
                    ( DocumentState == ECacheDocumentState.Initial ) )
                {
                    ClearBrepDataCache();
                    ClearMeshDataCache();
                    OnReadDocumentFromCache( new ReadDocumentFromCacheEventArgs( this, null ) );

                    if ( DocumentState == ECacheDocumentState.PopulatedFull )
                    {
                        retVal = RemoveFromMeshDataCache( inProcessKey );
                    }
                    else if ( DocumentState == ECacheDocumentState.Error )
                    {
                        retVal = false;
                    }
                }

                // The sharable entry is dropped whatever the cache removal returned, so a later
                // SetMeshData for this key can register new sharable data.
                if ( pSharableMeshDataMap != null && pSharableMeshDataMap.ContainsKey( inProcessKey ) )
                {
                    pSharableMeshDataMap.Remove( inProcessKey );
                }

                UpdateDocumentSourceAccessMode( ECacheDocumentAccessMode.ReadWrite );
                return retVal;
            }
            throw ( new ObjectDisposedException( "CachePartDocument" ) );
        }

        /// <summary>
        /// Both counts read the maps without locking and without the disposal check; after Dispose
        /// they return 0 instead of throwing.
        /// </summary>
        public int GetBRepVariantCount()
        {
            if ( pCachedBrepDataMap != null )
            {
                return pCachedBrepDataMap.Count;
            }
            return 0;
        }
        public int GetMeshVariantCount()
        {
            if ( pCachedMeshDataMap != null )
            {
                return pCachedMeshDataMap.Count;
            }
            return 0;
        }
        #endregion
        #endregion
        #region ICachePartDocument :Public Events
        /// <summary>
        /// UpdateRenderMesh is raised only from OnBeforeCacheDocumentWrite.
        /// </summary>
        public event EventHandler<UpdateRenderMeshEventArgs> UpdateRenderMesh
        {
            add { pUpdateRenderMeshCache += value; }
            remove { pUpdateRenderMeshCache -= value; }
        }
        public event EventHandler<ReadDocumentFromCacheEventArgs> ReadDocumentFromCache
        {
            add { pReadDocumentFromCacheData += value; }
            remove { pReadDocumentFromCacheData -= value; }
        }
        #endregion ICachePartDocument :PublicEvents
        #region ICachePartDocument :Protected Events
        /// <summary>
        /// Handlers run synchronously on the calling thread, and the data methods read
        /// DocumentState right after this returns, so a handler's state change must be finished by
        /// then. With no handler nothing happens and the state stays as the caller set it.
        /// </summary>
        protected virtual void OnReadDocumentFromCache(ReadDocumentFromCacheEventArgs inEventArgs)
        {
            if ( pReadDocumentFromCacheData != null )
            {
                pReadDocumentFromCacheData( this, inEventArgs );
            }
        }
        protected virtual void OnUpdateRenderMesh(UpdateRenderMeshEventArgs inEventArgs)
        {
            if ( pUpdateRenderMeshCache != null )
            {
                pUpdateRenderMeshCache( this, inEventArgs );
            }
        }
        #endregion
        #region ICacheDocument
        public string Id
        {
            get
            {
                return mID;
            }
            set
            {
                mID = value;
            }
        }
        /// <summary>
        /// The data methods branch on this value right after raising ReadDocumentFromCache.
        /// </summary>
        public ECacheDocumentState DocumentState
        {
            get
            {
                return mCacheDocumentState;
            }
            set
            {
                mCacheDocumentState = value;
            }
        }
        public ECacheDocumentAccessMode DocumentAccessMode
        {
            get
            {
                return mCacheDocumentAccessMode;
            }
            set
            {
                mCacheDocumentAccessMode = value;
            }
        }
        public bool IsActive
        {
            get
            {
                return mIsActive;
            }
            set
            {
                mIsActive = value;
            }
        }
        public void WriteDataToStream(Stream inStream)
        {
            if ( pIsDisposed == false )
            {
                // The layout is a 32-byte header written as int, int, long, int, long, int, then
                // one key-table entry per variant, then the B-rep blobs and the mesh data.
                // byteCount starts at 28 because it covers the header minus its own leading int,
                // so 4 + byteCount is where the data begins.
                int byteCount = 28; // Header size
                int accumBrepSize = 0;
                int accumMeshSize = 0;
                lock ( pMeshCacheLock )
                {
                    lock ( pBrepCacheLock )
                    {
                        // Both locks are held for the whole sizing and writing pass, so neither
                        // map changes between computing offsets and writing the data they point
                        // to; if either map is gone, nothing is written.
                        if ( pCachedBrepDataMap != null && pCachedMeshDataMap != null )
                        {
                            foreach ( string key in pCachedBrepDataMap.Keys )
                            {
                                // Each key-table entry is what BinaryWriter.Write(string)
                                // produces, a 7-bit encoded length prefix plus the UTF-8 bytes,
                                // followed by an 8-byte offset and a 4-byte size; hence keyLength
                                // plus prefix length plus 12.
                                int keyLength = Encoding.UTF8.GetByteCount( key );
                                byteCount += keyLength;

                                //length of the length byte
                                int lenByteLength = 0;
                                // Counts the 7-bit groups of the byte length, matching
                                // BinaryWriter's prefix: a 100-byte key needs 1 prefix byte, and a
                                // 200-byte key needs 2 (200 >> 7 = 1, then 0).
                                do
                                {
                                    keyLength = keyLength >> 7;
                                    lenByteLength++;
                                } while (keyLength != 0);
                                byteCount += lenByteLength + 12;
                                accumBrepSize += pCachedBrepDataMap[key].Length;
                            }
                            // Mesh sizes are recorded here so the offset pass below can reuse
                            // them; entries that are null, or neither a byte array nor a PartMesh,
                            // get no size and count as 0.
                            Hashtable meshSizeMap = new Hashtable();
                            foreach ( string key in pCachedMeshDataMap.Keys )
                            {
                                int subLength;
                                int keyLength = Encoding.UTF8.GetByteCount( key );
                                byteCount += keyLength;
                                //length of the length byte
                                int lenByteLength = 0;
                                do
                                {
                                    keyLength = keyLength >> 7;
                                    lenByteLength++;
                                } while (keyLength != 0);
                                byteCount += lenByteLength + 12;
                                object mesh = pCachedMeshDataMap[key];
                                if ( mesh != null )
                                {
                                    if ( mesh is Array )
                                    {
                                        // Serialized bytes are later copied out unchanged, so
                                        // their size is the array length.
                                        subLength = ( ( byte[] )pCachedMeshDataMap[key] ).Length;
                                        accumMeshSize += subLength;
                                        meshSizeMap.Add( key, subLength );
                                    }
                                    else
                                    {
                                        PartMesh partMesh = mesh as PartMesh;
                                        if ( partMesh != null )
                                        {
                                            // Predicts exactly the bytes ConvertMeshToBytes
                                            // writes; any change to that layout must be mirrored
                                            // here, or every later offset in the key table shifts.
                                            // The starting 12 covers the mesh type, face count and
                                            // edge count ints.
                                            int partMeshLength = 12;
                                            #region
                                            foreach ( TriStripFace face in partMesh.TriStripFaceList )
                                            {
                                                partMeshLength += 13;// 4 +1 + 4 + 4
                                                for ( int i = 0; i < face.StripData.Count; ++i )
                                                {
                                                    partMeshLength += 4; //TriStrip vertex Count
                                                    partMeshLength += 4 * face.StripData[i].vertexList.Count;//Indicies vertex count
                                                }
                                            }
                                            foreach(EdgeCurve edge in partMesh.EdgeList)
                                            {
                                                partMeshLength += 4; //EdgePid
                                                partMeshLength += 4; //EdgeIndices Count
                                                partMeshLength += 4 * edge.EdgePositionIndices.Count;
                                            }
                                            // Each position and normal is three floats (12 bytes)
                                            // after a 4-byte count, and each map entry is one int.
                                            // Example: one face with one 3-vertex strip, no edges,
                                            // 3 positions, 3 normals and 3 entries per map gives
                                            // 12 + 13 + 16 + 40 + 40 + 16 + 16 = 153 bytes.
                                            partMeshLength += 4 + partMesh.PositionList.Count * 12;
                                            partMeshLength += 4 + partMesh.NormalList.Count * 12;
                                            partMeshLength += 4 + partMesh.Vertex2PositionMap.Count * 4;
                                            partMeshLength += 4 + partMesh.Vertex2NormalMap.Count * 4;
                                            #endregion
                                            meshSizeMap.Add( key, partMeshLength );
                                            accumMeshSize += partMeshLength;
                                        }
                                    }
                                }
                            }
                            // Example: B-rep key "A" with a 100-byte blob and mesh key
                            // "Tessellate" holding 50 bytes give byteCount = 28 + (1 + 1 + 12) +
                            // (10 + 1 + 12) = 65. Data starts at 69, "A" gets offset 69, the mesh
                            // gets 169, which is also byteStringOffset, and the stream length is
                            // 219.
                            long totalByteSize = 4 + byteCount; //Header + Total Jump
                            long byteStringOffset = totalByteSize + accumBrepSize; //byteCount + sizeof of total BRep Data Size
                            // Counted per map; keyToOffsetMap.Add below throws ArgumentException
                            // if one key appears in both maps, so keys must differ between the two
                            // caches.
                            int numberOfVariants = pCachedMeshDataMap.Count + pCachedBrepDataMap.Count;
                            Dictionary<string, long> keyToOffsetMap = new Dictionary<string, long>();
                            Dictionary<string, int> keyToByteDataCount = new Dictionary<string, int>();

                            // Define the byte offsets and sizes (size is the start of the key in the header)
                            long currentVariantKeyOffset = 4 + byteCount;
                            // Do the Brep data first
                            foreach ( string key in pCachedBrepDataMap.Keys )
                            {
                                keyToOffsetMap.Add( key, currentVariantKeyOffset );
                                int dataSize = pCachedBrepDataMap[key].Length;
                                keyToByteDataCount.Add( key, dataSize );
                                currentVariantKeyOffset += dataSize; // Jump to the next offset
                            }
                            // Then the Mesh
                            foreach ( string key in pCachedMeshDataMap.Keys )
                            {
                                keyToOffsetMap.Add( key, currentVariantKeyOffset );
                                // a null mesh has no size and writes no bytes
                                int dataSize = meshSizeMap.ContainsKey( key ) ? (int)meshSizeMap[key] : 0;
                                keyToByteDataCount.Add( key, dataSize );
                                currentVariantKeyOffset += dataSize; // Jump to the next offset
                            }
                            meshSizeMap.Clear();

                            BinaryWriter fileWriter = null;
                            try
                            {
                                // The stream is sized to the exact total up front; writing starts
                                // at the stream's current position, which is not moved here.
                                inStream.SetLength( 4 + byteCount + accumBrepSize + accumMeshSize );
                                fileWriter = new BinaryWriter( inStream );
                                // Write to the Cache data header
                                // This is the length of the header, including the key length value.
                                fileWriter.Write( byteCount );
                                fileWriter.Write( accumBrepSize );
                                fileWriter.Write( totalByteSize );
                                fileWriter.Write( accumMeshSize );
                                fileWriter.Write( byteStringOffset );
                                fileWriter.Write( numberOfVariants );
                                //name, offset, length
                                foreach ( string key in keyToOffsetMap.Keys )
                                {
                                    // Each entry carries its own offset and size, so data is
                                    // located by offset rather than by table position.
                                    fileWriter.Write( key );
                                    fileWriter.Write( keyToOffsetMap[key] );
                                    fileWriter.Write( keyToByteDataCount[key] );
                                }

                                foreach ( string key in pCachedBrepDataMap.Keys )
                                {
                                    byte[] blob = pCachedBrepDataMap[key];
                                    int bytesWritten = 0;
                                    // Blobs are copied in chunks of at most 4096 bytes; a
                                    // 10,000-byte blob goes out as 4096, 4096 and 1808.
                                    while (bytesWritten < blob.Length)
                                    {
                                        const int blockSize = 4096;
                                        int bytesLeft = blob.Length - bytesWritten;
                                        int byteCountToWritePerCycle = (bytesLeft < blockSize) ? bytesLeft : blockSize;
                                        fileWriter.Write( blob, bytesWritten, byteCountToWritePerCycle );
                                        bytesWritten += byteCountToWritePerCycle;
                                    }
                                }
                                // Write to the stream, the cache variant data
                                foreach ( string key in pCachedMeshDataMap.Keys )
                                {
                                    object meshData = pCachedMeshDataMap[key];
                                    if ( meshData != null )
                                    {
                                        if ( !( meshData is Array ) )
                                        {
                                            // Decoded meshes are serialized again into the stream,
                                            // byte arrays are copied unchanged, and null entries
                                            // write nothing, matching their zero size in the key
                                            // table.
                                            CachePartDocument.ConvertMeshToBytes( fileWriter, meshData );
                                        }
                                        else
                                        {
                                            byte[] blob = ( byte[] )meshData;
                                            int bytesWritten = 0;
                                            while (bytesWritten < blob.Length)
                                            {
                                                const int blockSize = 4096;
                                                int bytesLeft = blob.Length - bytesWritten;
                                                int byteCountToWritePerCycle = (bytesLeft < blockSize) ? bytesLeft : blockSize;
                                                fileWriter.Write( blob, bytesWritten, byteCountToWritePerCycle );
                                                bytesWritten += byteCountToWritePerCycle;
                                            }
                                        }
                                    }
                                }
                                keyToOffsetMap.Clear();
                                keyToByteDataCount.Clear();

                                return; // True, success
                            }
                            finally
                            {
                                if ( fileWriter != null )
                                {
                                    // Closing the BinaryWriter also closes inStream, so once the
                                    // writer exists the caller's stream is closed on return, on
                                    // success or failure.
                                    fileWriter.Close();
                                }
                            }
                        }
                    }
                }
                return; // False, nothing done
            }
            throw ( new ObjectDisposedException( "CachePartDocument" ) );
        }
        #endregion ICacheDocument
        #region CachePartDocument Methods
        /// <summary>
        /// Returns false for a null blob or key without touching the caches; otherwise
        /// IsTessellatePath picks the map. No state check or access-mode update happens here.
        /// </summary>
        public bool PopulateData(byte[] inBlobData, string inProcessKeyName)
        {
            if ( pIsDisposed == false )
            {
                return ( (inBlobData != null ) && (inProcessKeyName != null) && AddToCache( inProcessKeyName, inBlobData ) );
            }
            throw ( new ObjectDisposedException( "CachePartDocument" ) );
        }
        public void OnBeforeCacheDocumentWrite()
        {
            if ( pIsDisposed == false )
            {
                // Raises UpdateRenderMesh only when the recorded mode is exactly Write; a document
                // that has also been read (ReadWrite), or only read, skips it. Each mesh entry
                // with a non-null value and a registered sharable entry produces one event, paired
                // with that sharable data.
                if ( DocumentAccessMode == ECacheDocumentAccessMode.Write )
                {
                    // The mesh lock is held while handlers run; a handler on this thread can take
                    // it again, but it must not add or remove mesh entries, since that breaks the
                    // Hashtable enumeration with InvalidOperationException.
                    lock ( pMeshCacheLock )
                    {
                        if ( pCachedMeshDataMap != null)
                        {
                            foreach (string path in pCachedMeshDataMap.Keys)
                            {
                                object meshData = pCachedMeshDataMap[path];
                                ICadSharableMeshData sharableMeshData;
                                if (meshData != null && pSharableMeshDataMap != null &&
                                    pSharableMeshDataMap.TryGetValue(path, out sharableMeshData))
                                {
                                    OnUpdateRenderMesh( new UpdateRenderMeshEventArgs( sharableMeshData, meshData ) );
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                throw ( new ObjectDisposedException( "CachePartDocument" ) );
            }
        }
        #endregion
        #region IDisposable Members
        /// <summary>
        /// Releases the maps only when disposing is true; either way the flag is set and
        /// base.Dispose runs once, and later calls do nothing.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if ( pIsDisposed == false )
            {
                if ( disposing )
                {
                    if ( pCachedBrepDataMap != null )
                    {
                        ClearBrepDataCache();
                        pCachedBrepDataMap = null;
                    }
                    if ( pCachedMeshDataMap != null )
                    {
                        ClearMeshDataCache();
                        pCachedMeshDataMap = null;
                    }
                    if ( pSharableMeshDataMap != null )
                    {
                        pSharableMeshDataMap.Clear();
                        pSharableMeshDataMap = null;
                    }
                }
                pIsDisposed = true; // Disposed of, so dont do this again.
                base.Dispose( disposing );
            }
        }
        #endregion
        #region Static Methods
        /// <summary>
        /// Writes a PartMesh object to the cache stream in binary form.
        /// Since cache files get large, it is important to store the mesh
        /// as a compact byte sequence to optimize space
        /// </summary>
        static private void ConvertMeshToBytes(BinaryWriter inFileWriter, object inMeshObject)
        {
            // Both arguments are required, and inMeshObject must be a PartMesh, because the cast
            // below throws InvalidCastException for any other type.
            if (inFileWriter == null)
            {
                throw new ArgumentNullException("inFileWriter");
            }

            if (inMeshObject == null)
            {
                throw new ArgumentNullException("inMeshObject");
            }
            // This is a PartMesh object and we need to write it out to the binary stream.
            PartMesh mesh = ( PartMesh )inMeshObject;
            // Field order must match ConvertMeshFromBytes and the size estimate in
            // WriteDataToStream: type, face count, faces with their strips, edge count and edges,
            // positions, normals, then the two index maps.
            inFileWriter.Write( ( int )mesh.PartMeshType );
            // FaceCount is written as the face total while the loop walks TriStripFaceList, so the
            // two must agree for the reader to stay in step.
            inFileWriter.Write( mesh.FaceCount );
            foreach ( TriStripFace face in mesh.TriStripFaceList )
            {
                inFileWriter.Write( face.FacePid );
                inFileWriter.Write( face.HasColorAttribute );
                // The color is packed into one uint, which the reader turns back into a color
                // through the Color4f uint constructor.
                inFileWriter.Write(face.Color.ToUint32());
                inFileWriter.Write( face.StripData.Count );
                for ( int i = 0; i < face.StripData.Count; ++i )
                {
                    inFileWriter.Write( face.StripData[i].vertexList.Count );
                    for ( int j = 0; j < face.StripData[i].vertexList.Count; ++j )
                    {
                        inFileWriter.Write( face.StripData[i].vertexList[j] );
                    }
                }
            }
            inFileWriter.Write( mesh.EdgeList.Count() );
            foreach(EdgeCurve edge in mesh.EdgeList)
            {
                inFileWriter.Write( edge.EdgePid );
                inFileWriter.Write( edge.EdgePositionIndices.Count );
                for ( int j = 0; j < edge.EdgePositionIndices.Count; ++j )
                {
                    inFileWriter.Write( edge.EdgePositionIndices[j] );
                }
            }

            inFileWriter.Write( mesh.PositionList.Count );
            foreach ( Coords3f pos in mesh.PositionList )
            {
                inFileWriter.Write( pos.x );
                inFileWriter.Write( pos.y );
                inFileWriter.Write( pos.z );
            }
            inFileWriter.Write( mesh.NormalList.Count );
            foreach ( Coords3f nrm in mesh.NormalList )
            {
                inFileWriter.Write( nrm.x );
                inFileWriter.Write( nrm.y );
                inFileWriter.Write( nrm.z );
            }
            inFileWriter.Write( mesh.Vertex2PositionMap.Count );
            foreach ( int i in mesh.Vertex2PositionMap )
            {
                inFileWriter.Write( i );
            }
            inFileWriter.Write( mesh.Vertex2NormalMap.Count );
            foreach ( int i in mesh.Vertex2NormalMap )
            {
                inFileWriter.Write( i );
            }
        }

        /// <summary>
        /// Inverse of ConvertMeshToBytes; returns null for null input, and a truncated array ends
        /// in EndOfStreamException from BinaryReader, which GetMeshData catches and logs.
        /// </summary>
        static private object ConvertMeshFromBytes(byte[] inBytes)
        {
            if ( inBytes == null ) { return null; }
            PartMesh mesh = new PartMesh();
            using ( MemoryStream mstream = new MemoryStream( inBytes ) )
            {
                using (BinaryReader binReader = new BinaryReader(mstream))
                {
                    mesh.PartMeshType = ( PartMeshType )binReader.ReadInt32();

                    int faceCount = binReader.ReadInt32();
                    for (int i = 0; i < faceCount; ++i)
                    {
                        int facePid = binReader.ReadInt32();
                        bool HasColorAttribute = binReader.ReadBoolean();
                        // Fields are read in writing order, so the flag is read before the packed
                        // color; the flag is applied after construction through the object
                        // initializer.
                        TriStripFace face = new TriStripFace(new Color4f(binReader.ReadUInt32())) {HasColorAttribute = HasColorAttribute};
                        face.FacePid = facePid;

                        int TriStripCount = binReader.ReadInt32();
                        for (int j = 0; j < TriStripCount; ++j)
                        {
                            int vertexCount = binReader.ReadInt32();
                            TriStrip strip = new TriStrip();
                            for (int k = 0; k < vertexCount; ++k)
                            {
                                strip.vertexList.Add(binReader.ReadInt32());
                            }
                            face.StripData.Add(strip);
                        }
                        mesh.AddFace(face);
                    }
                    var edgeCount = binReader.ReadInt32();
                    for(int i = 0; i < edgeCount; ++i)
                    {
                        var edge = new EdgeCurve();
                        edge.EdgePid = binReader.ReadInt32();
                        int edgeIndexCount = binReader.ReadInt32();
                        for ( int j = 0; j < edgeIndexCount; ++j )
                        {
                           edge.EdgePositionIndices.Add( binReader.ReadInt32() );
                        }
                        mesh.AddEdge( edge );
                    }
                    int posCount = binReader.ReadInt32();
                    for ( int i = 0; i < posCount; ++i )
                    {
                        Coords3f pos = new Coords3f();
                        pos.x = binReader.ReadSingle();
                        pos.y = binReader.ReadSingle();
                        pos.z = binReader.ReadSingle();
                        mesh.PositionList.Add( pos );
                    }

                    int nrmCount = binReader.ReadInt32();
                    for ( int i = 0; i < nrmCount; ++i )
                    {
                        Coords3f nrm = new Coords3f();
                        nrm.x = binReader.ReadSingle();
                        nrm.y = binReader.ReadSingle();
                        nrm.z = binReader.ReadSingle();
                        mesh.NormalList.Add( nrm );
                    }

                    int posMapCount = binReader.ReadInt32();
                    for ( int i = 0; i < posMapCount; ++i )
                    {
                        mesh.Vertex2PositionMap.Add( binReader.ReadInt32() );

                    }
                    int nrmMapCount = binReader.ReadInt32();
                    for ( int i = 0; i < nrmMapCount; ++i )
                    {
                        mesh.Vertex2NormalMap.Add( binReader.ReadInt32() );
                    }
                }
            }
            return mesh;

        }
        #endregion
    }
}
