using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Selmevex.Core.Component.Caching.Interfaces.Formats;
using Selmevex.Core.Component.Caching.Interfaces.Documents;
using Selmevex.Core.Component.Caching.Interfaces.Connectors;
using Selmevex.Core.Framework.Formats;
using Selmevex.Core.Framework.Connectors;
using Selmevex.Core.Framework.Documents;

namespace Selmevex.Core.Component.Caching.Implementation.Formats
{
    /// <summary>
    /// Format which holds the information about a cachePart document
    /// </summary>
    public class CachePartFormat : CoreFormat, ICacheFormat
    {
        /// <summary>
        /// Retrieve the document
        /// </summary>
        /// <param name="inDocument">Document to retrieve</param>
        /// <param name="inDataConnector">Data connector</param>
        /// <param name="inProcessKeyName">process key name</param>
        public void RetrieveDocument(IDocument inDocument, IDataConnector inDataConnector, string inProcessKeyName)
        {
            // The casts return null for a wrong type, so a connector or document of another kind
            // is reported the same way as a null argument.
            ICacheFileConnector fileCon = inDataConnector as ICacheFileConnector;
            ICachePartDocument cacheDoc = inDocument as ICachePartDocument;

            if (cacheDoc == null)
            {
                throw new System.ArgumentNullException("inDocument");
            }
            if (fileCon == null)
            {
                throw new System.ArgumentNullException("inDataConnector");
            }
            if (inProcessKeyName == null)
            {
                throw new System.ArgumentNullException("inProcessKeyName");
            }
            // The stream is opened before the try block, so a failed open throws without reaching
            // the close in the finally block.
            if (!fileCon.ReadStream())
            {
                throw new Exception(fileCon.FilePath + " stream cannot be opened for read");
            }
            BinaryReader reader = null;
            try
            {
                reader = new BinaryReader(fileCon.DataStream);
                {
                    // Even though only part of the file that is requested it still has to read the header to find where the requested part is stored
                    reader.BaseStream.Seek(28, SeekOrigin.Begin);
                    // The entry count sits right after the fixed 28-byte header. Each entry is a
                    // length-prefixed key, then an Int64 position, then an Int32 length.
                    int numberOfItems = reader.ReadInt32();
                    for (int i = 0; i < numberOfItems; i++)
                    {
                        string key = reader.ReadString();
                        // Keys are compared by exact ordinal equality. If no entry matches, the
                        // loop ends without populating the document and without raising an error.
                        if (inProcessKeyName != key)
                        {
                            // A non-matching entry is skipped by jumping over its 8-byte position
                            // and 4-byte length, 12 bytes in all, so the next read lands on the
                            // next key.
                            reader.BaseStream.Seek(12, SeekOrigin.Current);
                            continue;
                        }
                        long objectPosition = reader.ReadInt64();
                        int objectLength = reader.ReadInt32();
                        // This jump leaves the header, so the loop must not go on reading entries
                        // after it. The break below ends the loop once the matching part is
                        // handled.
                        reader.BaseStream.Seek(objectPosition, SeekOrigin.Begin);
                        // Look at each of the documents in turn
                        // Read it out in 4k chunks so as not to overload
                        // the memory with a large value when it's put in a byte array
                        int objectBytesWritten = 0;
                        byte[] objectBytes = new byte[objectLength];
                        while (objectBytesWritten < objectLength)
                        {
                            int objectBytesLeft = objectLength - objectBytesWritten;
                            // Each read asks for at most 4096 bytes. For a 10000-byte part the
                            // requests are 4096, 4096 and 1808.
                            int objectBytesLength = (objectBytesLeft < 4096) ? objectBytesLeft : 4096;
                            int bytesRead = reader.Read(objectBytes, objectBytesWritten, objectBytesLength);
                            // A read returning zero means the stream ended before the part did.
                            // The loop stops here, and the length check below then turns this into
                            // an exception.
                            if (bytesRead <= 0)
                            {
                                break;
                            }
                            objectBytesWritten += bytesRead;
                        }
                        // If the part has length zero, the array is empty and the loop never runs,
                        // so an empty part is still passed to the document.
                        if (objectBytes.Length == objectBytesWritten)
                        {
                            if (!cacheDoc.PopulateData(objectBytes, inProcessKeyName))
                            {
                                throw new Exception("Error adding data to the cache document");
                            }
                            // Only the first entry whose key matches is loaded. Later duplicates
                            // of the same key are ignored.
                            break;
                        }
                        else
                        {
                            throw new Exception("Error reading data from cache");
                        }
                    }
                }
            }
            finally
            {
                if (reader != null)
                {
                    // Closing the reader also closes the underlying stream. The connector is then
                    // asked to close its stream as well.
                    reader.Close();
                }
                // This cleanup runs on both success and exception, so the stream opened by
                // ReadStream is released either way.
                if (fileCon.DataStream != null)
                {
                    fileCon.CloseStream();
                }
            }
        }

        /// <summary>
        /// Save the document. The document always writes all of its variants, so the key is not used.
        /// </summary>
        public void SaveDocument(IDocument inDocument, IDataConnector inDataConnector, string inKeyName)
        {
            SaveDocument(inDocument, inDataConnector, (ProgressTracker)null);
        }

        #region IFormat Members

        /// <summary>
        /// Inherited from iformat, need to override it
        /// </summary>
        public override Selmevex.Core.Framework.Formats.FormatId Id
        {
            // The GUID identifies this format and should stay fixed.
            get { return new FormatId(new Guid("3A56D77F-8CBD-41f4-AA1C-32FD7F0443CE"), "CachePartFormat"); }
        }

        /// <summary>
        /// Overload of the get popular name
        /// </summary>
        /// <returns></returns>
        public override string GetPopularName()
        {
            return "CachePartFormat";
        }
        /// <summary>
        /// Gets the format group type
        /// </summary>
        /// <returns>Group type the format is in</returns>
        public override uint GetFormatGroupType()
        {
            return 2;
        }
        /// <summary>
        /// Saves the document's data to the stream of the data connector
        /// </summary>
        /// <param name="inObject">The object you would like to save to disc</param>
        /// <param name="inDataConnector">The data connector you would like to write to</param>
        /// <param name="progressTracker">Tracker class that keeps track of the progress of the method so outside elements can track progress</param>
        /// <returns></returns>
        public override bool SaveDocument(object inObject, IDataConnector inDataConnector, ProgressTracker progressTracker)
        {
            ICacheFileConnector fileConnector = inDataConnector as ICacheFileConnector;
            ICachePartDocument cacheDoc = inObject as ICachePartDocument;

            if (cacheDoc == null)
            {
                throw new System.ArgumentNullException("inObject");
            }
            if (fileConnector == null)
            {
                throw new System.ArgumentNullException("inDataConnector");
            }
            try
            {
                // Writing is left entirely to the document. This format does not write the header
                // or the index itself.
                if (fileConnector.OpenWriteStream())
                {
                    cacheDoc.WriteDataToStream(fileConnector.DataStream);
                }
                else
                {
                    throw new Exception(fileConnector.FilePath + " stream cannot be opened for write");
                }
            }
            finally
            {
                // The stream is closed even when writing throws. Because the exception still
                // propagates, true is only returned after a completed write.
                if (fileConnector.DataStream != null)
                {
                    fileConnector.CloseStream();
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the document in from the datastream
        /// </summary>
        /// <param name="inDocument">Document to read the data in to</param>
        /// <param name="inDataConnector">Connector that is providing the data stream</param>
        public override void RetrieveDocument(IDocument inDocument, IDataConnector inDataConnector)
        {
            ICacheFileConnector fileCon = inDataConnector as ICacheFileConnector;
            ICachePartDocument cacheDoc = inDocument as ICachePartDocument;

            if (cacheDoc == null)
            {
                throw new System.ArgumentNullException("inDocument");
            }
            if (fileCon == null)
            {
                throw new System.ArgumentNullException("inDataConnector");
            }
            if (!fileCon.ReadStream())
            {
                throw new Exception(fileCon.FilePath + " stream cannot be opened for read");
            }
            BinaryReader reader = null;
            try
            {
                reader = new BinaryReader(fileCon.DataStream);
                {
                    // On a stream that cannot seek, nothing is read and no error is raised. The
                    // document is left as it was.
                    if (reader.BaseStream.CanSeek)
                    {
                        //FORMAT:
                        //<Header info with 28 bytes>
                        //	32 bit number of documents 
                        //Per Document
                        //	length-prefixed document key
                        //	8 bytes, position in part
                        //	4 bytes, length of the part
                        //<Document data>

                        //Seek to where the number of items is
                        reader.BaseStream.Seek(28, SeekOrigin.Begin);
                        // The whole index is read before any data. The data seeks move the stream
                        // away from the index, so the entries could not be read in between.
                        int numberOfItems = reader.ReadInt32();

                        // A count of zero gives empty arrays, so both loops are skipped and the
                        // document stays unpopulated.
                        string[] key = new string[numberOfItems];
                        int[] length = new int[numberOfItems];
                        long[] position = new long[numberOfItems];

                        //List all the documents are in the cache file and their positions so they can be retrieved later on
                        for (int i = 0; i < numberOfItems; i++)
                        {
                            key[i] = reader.ReadString();
                            position[i] = reader.ReadInt64();
                            length[i] = reader.ReadInt32();
                        }

                        //Go through every document found
                        for (int i = 0; i < numberOfItems; i++)
                        {
                            //Seek to the position of the object
                            reader.BaseStream.Seek(position[i], SeekOrigin.Begin);
                            // Look at each of the documents in turn
                            // Read it out in 4k chunks so as not to overload
                            // the memory with a large value when it's put in a byte array
                            int objectBytesWritten = 0;
                            byte[] objectBytes = new byte[length[i]];
                            while (objectBytesWritten < length[i])
                            {
                                int objectBytesLeft = length[i] - objectBytesWritten;
                                int objectBytesLength = (objectBytesLeft < 4096) ? objectBytesLeft : 4096;
                                int bytesRead = reader.Read(objectBytes, objectBytesWritten, objectBytesLength);
                                if (bytesRead <= 0)
                                {
                                    break;
                                }
                                objectBytesWritten += bytesRead;
                            }
                            //Incase theres aproblem with the key
                            if (key[i] == "")
                            {
                                key[i] = "Empty";
                            }
                            // The part is only handed over when every byte was read. Otherwise
                            // reading stops with an exception, and parts populated before it stay
                            // in the document.
                            if (objectBytes.Length == objectBytesWritten)
                            {
                                // A false result from the document is turned into an exception,
                                // which stops the remaining parts from being loaded.
                                if (!cacheDoc.PopulateData(objectBytes, key[i]))
                                {
                                    throw new Exception("Error adding data to the cache document");
                                }
                            }
                            else
                            {
                                throw new Exception("Error reading data from cache");
                            }
                        }

                    }
                }
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
                if (fileCon.DataStream != null)
                {
                    fileCon.CloseStream();
                }
            }
        }
        #endregion

        #region CoreFormat Members

        /// <summary>
        /// No bit support
        /// </summary>
        public sealed override int ReadBit
        {
            // Zero is returned because bit-level reading is not supported.
            get { return 0; }
        }

        /// <summary>
        /// No bit support
        /// </summary>
        public sealed override int WriteBit
        {
            // Zero is returned because bit-level writing is not supported.
            get { return 0; }
        }
        #endregion
    }
}
