/*
 * Tests the cache manager singleton, its part documents, the part format and the file connector,
 * mostly by going through the manager as a caller does and checking the files it leaves in a
 * temporary store. Each test gets a store folder of its own, made in the constructor and removed
 * in Dispose after the manager is terminated. The Cache helper points the manager at that store
 * with the location Loc, so a document's file is Store/Loc/<key>. Writes and reads run on the
 * manager's worker threads, so tests that depend on them wait with SpinUntil, an event or a Join
 * with a timeout, and fail rather than hang.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

using Selmevex.Core.Component.Caching.Implementation.Connectors;
using Selmevex.Core.Component.Caching.Implementation.Documents;
using Selmevex.Core.Component.Caching.Implementation.Formats;
using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Component.Caching.Interfaces.Connectors;
using Selmevex.Core.Component.Caching.Interfaces.Documents;
using Selmevex.Core.Component.Caching.Interfaces.Formats;
using Selmevex.Core.Component.Caching.Interfaces.Manager;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility;
using Selmevex.Core.Framework.Utility.Math;

// The manager is a process-wide singleton with worker threads of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Selmevex.Core.Component.Caching.Tests
{
    public class CacheTests : IDisposable
    {
        /// <summary>
        /// A new GUID for each instance; xUnit makes a new instance for each test, so no two tests
        /// share a folder.
        /// </summary>
        private readonly string Store = Path.Combine(Path.GetTempPath(), "CacheTests_" + Guid.NewGuid().ToString("N"));

        public CacheTests()
        {
            Directory.CreateDirectory(Store);
        }

        public void Dispose()
        {
            // Checked first because asking for Instance when no manager runs makes a new one, as
            // the Terminate test shows.
            if (CoreCacheManager.IsRunning)
            {
                CoreCacheManager.Instance.Terminate(false);
            }
            // Some tests have already removed the store through Terminate(true).
            if (Directory.Exists(Store))
            {
                Directory.Delete(Store, true);
            }
        }

        #region Jobs

        [Fact]
        public void FileModeMakesAProcessFolderAndRemovesThoseOfEndedProcesses()
        {
            string tempFolder = ApplicationInfo.GetSelmevexCoreTempDirectoryPath();
            // A process id from 3000000 upward that no running process has stands in for an ended
            // process; First throws if all thousand ids are taken.
            HashSet<int> running = new HashSet<int>(Process.GetProcesses().Select(p => p.Id));
            string ended = tempFolder + "Cache_" + Enumerable.Range(3000000, 1000).First(id => !running.Contains(id));
            // The temp folder path ends with a separator, so the name is appended directly.
            Directory.CreateDirectory(ended);
            string own = tempFolder + "Cache_" + Process.GetCurrentProcess().Id;

            ICacheManager cache = CoreCacheManager.Instance;
            // File mode is expected to make the Cache_<pid> folder of this process and to delete
            // the folder of the ended process.
            Assert.True(cache.SetCacheMode(ECacheMode.File));

            Assert.Equal(ECacheMode.File, cache.GetCacheMode());
            Assert.True(Directory.Exists(own));
            Assert.False(Directory.Exists(ended));
            Assert.True(cache.SetCacheLocation("Loc", false));
            Assert.True(Directory.Exists(Path.Combine(own, "Loc")));
            // After Terminate, Cache() runs on a new manager, which the test expects to be in File
            // mode too.
            cache.Terminate(true);

            cache = Cache();
            Assert.Equal(ECacheMode.File, cache.GetCacheMode());
            Assert.True(Directory.Exists(Path.Combine(Store, "Loc")));
        }

        [Fact]
        public void CacheLocationIsCreatedReportedAndDeleted()
        {
            ICacheManager cache = Cache();
            Assert.Equal("Loc", cache.GetCacheLocation());
            // A file in the location, so deleting the location has to remove a folder that is not
            // empty.
            File.WriteAllText(CacheFile("old"), "x");

            Assert.True(cache.DeleteCacheLocation("Loc"));

            Assert.False(Directory.Exists(Path.Combine(Store, "Loc")));
            // Deleting the current location also leaves the manager without one.
            Assert.Null(cache.GetCacheLocation());
        }

        [Fact]
        public void DocumentsAreKeptByKeyAndWrittenWhenAnotherIsAskedFor()
        {
            ICacheManager cache = Cache();
            ICachePartDocument first = Part(cache, "A");
            // Asking again for the same key gives back the same object.
            Assert.Same(first, cache.GetCacheDocument("A"));
            first.SetBRepData("b", new byte[] { 1 });

            // Asking for another key releases A; its write runs on a worker thread, so the file is
            // waited for for up to 10 seconds.
            Assert.NotSame(first, cache.GetCacheDocument("B"));

            Assert.True(SpinWait.SpinUntil(() => File.Exists(CacheFile("A")), 10000));
        }

        [Fact]
        public void BrepVariantsAreSetReadDeletedAndCounted()
        {
            ICachePartDocument part = Part(Cache(), "A");
            Assert.True(part.SetBRepData("b", new byte[] { 1, 2 }));
            // The empty key counts as a variant of its own, so there are two.
            Assert.True(part.SetBRepData("", new byte[] { 3 }));

            Assert.Equal(2, part.GetBRepVariantCount());
            // The data stored under the empty key is expected to be read under the name Empty.
            Assert.Equal(new byte[] { 3 }, part.GetBrepData("Empty"));
            Assert.True(part.DeleteBRepData(""));
            // Deleting a key that is not there returns false and leaves the count at 1.
            Assert.False(part.DeleteBRepData("missing"));
            Assert.Equal(1, part.GetBRepVariantCount());
            Assert.Equal(new byte[] { 1, 2 }, part.GetBrepData("b"));
        }

        [Fact]
        public void MeshVariantsAreKeptAndDecodedFromTheCacheFile()
        {
            ICacheManager cache = Cache();
            ICachePartDocument part = Part(cache, "A");
            PartMesh mesh = MakeMesh();
            Assert.True(part.SetMeshData("Fine/Tessellate", null, mesh));
            Assert.True(part.SetMeshData("Coarse/Tessellate", null, new PartMesh()));
            // A null mesh is accepted as a variant; after the flush it reads back as null.
            Assert.True(part.SetMeshData("None/Tessellate", null, null));
            // Before the flush the document hands back the very object it was given.
            Assert.Same(mesh, part.GetMeshData("Fine/Tessellate"));
            Assert.True(part.DeleteMeshData("Coarse/Tessellate"));
            Assert.Equal(2, part.GetMeshVariantCount());
            // Mesh variants are counted apart from brep variants.
            Assert.Equal(0, part.GetBRepVariantCount());

            Assert.True(cache.FlushCacheDocuments());

            part = Part(cache, "A");
            // After the flush the mesh is decoded from the file, so it is compared field by field
            // through Describe.
            Assert.Equal(Describe(mesh), Describe((PartMesh)part.GetMeshData("Fine/Tessellate")));
            Assert.Null(part.GetMeshData("None/Tessellate"));
        }

        [Fact]
        public void FlushRaisesCacheMeshForEachMeshThenWritesEveryDocument()
        {
            ICacheManager cache = Cache();
            List<object> meshes = new List<object>();
            bool writtenBeforeEvent = false;
            cache.CacheMesh += (sender, e) =>
            {
                meshes.Add(e.PartMesh);
                // Records whether A was already written when a mesh event came; all events are
                // expected before any document is written.
                writtenBeforeEvent |= File.Exists(CacheFile("A"));
            };
            ICachePartDocument a = Part(cache, "A");
            ICachePartDocument b = Part(cache, "B");
            PartMesh fine = MakeMesh();
            PartMesh coarse = new PartMesh();
            a.SetMeshData("Fine/Tessellate", null, fine);
            a.SetMeshData("Coarse/Tessellate", null, coarse);
            b.SetBRepData("b", new byte[] { 1 });

            Assert.True(cache.FlushCacheDocuments());

            // Two events: one for each of A's meshes; B has none.
            Assert.Equal(2, meshes.Count);
            Assert.Contains(fine, meshes);
            Assert.Contains(coarse, meshes);
            Assert.False(writtenBeforeEvent);
            Assert.True(File.Exists(CacheFile("A")));
            Assert.True(File.Exists(CacheFile("B")));
        }

        [Fact]
        public void DocumentAskedForAfterTheFlushLoadsItsVariantsFromItsFile()
        {
            ICacheManager cache = Cache();
            // 10000 bytes counting up and wrapping at 256.
            byte[] blob = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
            Part(cache, "A").SetBRepData("b", blob);
            Assert.True(cache.FlushCacheDocuments());

            ICachePartDocument again = Part(cache, "A");
            // Right after it is asked for, the document holds no variants; they are loaded from
            // the file on the first read.
            Assert.Equal(0, again.GetBRepVariantCount());

            Assert.Equal(blob, again.GetBrepData("b"));
            // After that read every variant is loaded and the state is PopulatedFull.
            Assert.Equal(ECacheDocumentState.PopulatedFull, again.DocumentState);
        }

        [Fact]
        public void OneVariantIsReadFromACacheFileByItsKey()
        {
            ICacheManager cache = Cache();
            ICachePartDocument part = Part(cache, "A");
            part.SetBRepData("b1", new byte[] { 1 });
            part.SetBRepData("b2", new byte[] { 2, 2 });
            Assert.True(cache.FlushCacheDocuments());

            CachePartDocument document = new CachePartDocument();
            ICacheFileConnector connector = Connector(cache);
            // Connector paths are relative to the store, with a backslash between location and
            // key.
            connector.FilePath = "Loc\\A";
            // Retrieving with a key loads only that variant from the file.
            new CachePartFormat().RetrieveDocument(document, connector, "b2");

            Assert.Equal(1, document.GetBRepVariantCount());
            Assert.Equal(new byte[] { 2, 2 }, document.GetBrepData("b2"));
        }

        [Fact]
        public void FailedWriteRaisesCacheErrorAndFlushReturnsFalse()
        {
            ICacheManager cache = Cache();
            string message = null;
            ManualResetEventSlim raised = new ManualResetEventSlim();
            cache.CacheError += (sender, e) =>
            {
                message = e.ErrorMessage;
                raised.Set();
            };
            ICachePartDocument part = Part(cache, "A");
            part.SetBRepData("b", new byte[] { 1 });
            // Removing the location folder makes opening A's file for write fail.
            Directory.Delete(Path.Combine(Store, "Loc"));

            Assert.False(cache.FlushCacheDocuments());

            // The event may come from a worker thread, so the test waits for it.
            Assert.True(raised.Wait(10000));
            // The message names the file as location\key.
            Assert.Equal("Loc\\A stream cannot be opened for write", message);
            Assert.Equal(ECacheDocumentState.Error, part.DocumentState);
        }

        [Fact]
        public void GetOfADocumentWithoutAFileThrows()
        {
            // No file was ever written for this key, so each read is expected to throw with "Cache
            // read failure" in its message.
            ICachePartDocument part = Part(Cache(), "Missing");

            Exception brep = Assert.Throws<Exception>(() => part.GetBrepData("b"));
            Exception mesh = Assert.Throws<Exception>(() => part.GetMeshData("m/Tessellate"));

            Assert.Contains("Cache read failure", brep.Message);
            Assert.Contains("Cache read failure", mesh.Message);
        }

        [Fact]
        public void ClearDropsAllDocumentsAndDeletesTheLocation()
        {
            ICacheManager cache = Cache();
            Part(cache, "A").SetBRepData("b", new byte[] { 1 });
            Assert.True(cache.FlushCacheDocuments());
            ICachePartDocument part = Part(cache, "B");
            part.SetBRepData("b", new byte[] { 1 });

            // true also deletes the location; documents still held by callers are disposed.
            Assert.True(cache.ClearCacheDocuments(true));

            Assert.Throws<ObjectDisposedException>(() => part.GetBrepData("b"));
            // The cleared document is forgotten, so asking for B makes a new one.
            Assert.NotSame(part, cache.GetCacheDocument("B"));
            Assert.False(Directory.Exists(Path.Combine(Store, "Loc")));
            Assert.Null(cache.GetCacheLocation());
        }

        [Fact]
        public void StoreTellsIfItIsEmptyAndItsConnectorManagesItsFiles()
        {
            // Cache() is not used here, since the store must have no location at first for
            // IsCacheEmpty to be true.
            ICacheManager cache = CoreCacheManager.Instance;
            cache.SetCacheFileStore(Store);
            Assert.True(cache.IsCacheEmpty());
            cache.SetCacheLocation("Loc", false);
            Assert.False(cache.IsCacheEmpty());
            Part(cache, "A").SetBRepData("b", new byte[] { 1 });
            Assert.True(cache.FlushCacheDocuments());
            ICacheFileConnector connector = Connector(cache);

            Assert.True(connector.IsDirectoryExists("Loc"));
            Assert.True(connector.IsFileExists("Loc\\A"));
            connector.FilePath = "Loc\\A";
            // ReadStream opens DataStream over the whole cache file, so its length equals the
            // file's.
            Assert.True(connector.ReadStream());
            Assert.Equal(new FileInfo(CacheFile("A")).Length, connector.DataStream.Length);
            // The stream is released before the file is deleted.
            connector.CloseStream();
            Assert.True(connector.DeleteFile("Loc\\A"));
            Assert.False(File.Exists(CacheFile("A")));
            Assert.True(connector.CreateDirectory("Loc\\Sub"));
            Assert.True(Directory.Exists(Path.Combine(Store, "Loc", "Sub")));
        }

        [Fact]
        public void TerminateDeletesTheStoreStopsTheThreadsAndInstanceMakesANewManager()
        {
            ICacheManager cache = Cache();

            // true deletes the store folder as well as stopping the worker threads.
            cache.Terminate(true);

            Assert.False(Directory.Exists(Store));
            Assert.False(CoreCacheManager.IsRunning);
            // A new manager is made and running; Dispose terminates that one.
            Assert.NotSame(cache, CoreCacheManager.Instance);
            Assert.True(CoreCacheManager.IsRunning);
        }

        #endregion Jobs

        #region Rules

        [Fact]
        public void CacheFileHoldsBrepAndMeshVariantsForBothReads()
        {
            // Built without the manager, so the state a new document would get is set by hand.
            CachePartDocument written = new CachePartDocument { DocumentState = ECacheDocumentState.Initial };
            PartMesh mesh = MakeMesh();
            written.SetBRepData("", new byte[] { 7 });
            written.SetBRepData("b", Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
            written.SetMeshData("m/Tessellate", null, mesh);
            CacheFileConnector connector = new CacheFileConnector(new DirectoryInfo(Store)) { FilePath = "part" };
            ICacheFormat format = new CachePartFormat();
            // The format is used directly, without a worker thread, so it writes the file before
            // returning.
            format.SaveDocument(written, connector, "part");

            CachePartDocument whole = new CachePartDocument();
            format.RetrieveDocument(whole, connector);
            CachePartDocument one = new CachePartDocument();
            // Reading by a mesh key loads that mesh alone and no brep variant.
            format.RetrieveDocument(one, connector, "m/Tessellate");
            CachePartDocument none = new CachePartDocument();
            // A key the file does not hold leaves the document empty and does not throw.
            format.RetrieveDocument(none, connector, "missing");

            Assert.Equal(2, whole.GetBRepVariantCount());
            Assert.Equal(new byte[] { 7 }, whole.GetBrepData(""));
            Assert.Equal(written.GetBrepData("b"), whole.GetBrepData("b"));
            Assert.Equal(Describe(mesh), Describe((PartMesh)whole.GetMeshData("m/Tessellate")));
            Assert.Equal(0, one.GetBRepVariantCount());
            Assert.Equal(Describe(mesh), Describe((PartMesh)one.GetMeshData("m/Tessellate")));
            Assert.Equal(0, none.GetBRepVariantCount() + none.GetMeshVariantCount());
        }

        [Fact]
        public void VariantUnderAnEmptyKeyLeavesTheBrepVariantsInPlace()
        {
            ICacheManager cache = Cache();
            ICachePartDocument part = Part(cache, "A");
            part.SetBRepData("Solid", new byte[] { 10, 20, 30, 40, 50 });
            part.SetBRepData("Solid/Simplified", new byte[] { 60, 70 });
            // A mesh under the empty key must not push aside the brep variants when the file is
            // read back.
            part.SetMeshData("", null, new PartMesh());
            Assert.True(cache.FlushCacheDocuments());

            part = Part(cache, "A");

            Assert.Equal(new byte[] { 10, 20, 30, 40, 50 }, part.GetBrepData("Solid"));
            Assert.Equal(new byte[] { 60, 70 }, part.GetBrepData("Solid/Simplified"));
        }

        [Fact]
        public void ReadOnlyDocumentIsReleasedAndAChangedOneIsWrittenWithOldAndNewVariants()
        {
            ICacheManager cache = Cache();
            Part(cache, "A").SetBRepData("old", new byte[] { 1 });
            Assert.True(cache.FlushCacheDocuments());
            ICachePartDocument read = Part(cache, "A");
            // A is only read, not changed.
            read.GetBrepData("old");

            // Asking for B releases A; because A was only read it is disposed rather than written.
            ICachePartDocument other = Part(cache, "B");

            Assert.Throws<ObjectDisposedException>(() => read.GetBrepData("old"));
            // A new document for A, since the old one was disposed.
            ICachePartDocument changed = Part(cache, "A");
            Assert.NotSame(read, changed);
            // Reading first loads the old variant, so the write after the flush holds both old and
            // new.
            changed.GetBrepData("old");
            changed.SetBRepData("new", new byte[] { 2 });
            other.SetBRepData("b", new byte[] { 3 });
            Assert.True(cache.FlushCacheDocuments());
            ICachePartDocument again = Part(cache, "A");
            Assert.Equal(new byte[] { 1 }, again.GetBrepData("old"));
            Assert.Equal(new byte[] { 2 }, again.GetBrepData("new"));
        }

        [Fact]
        public void DocumentAskedForAgainWhileItsWriteIsQueuedIsWrittenAgainByTheFlush()
        {
            ICacheManager cache = Cache();
            ICachePartDocument arm = Part(cache, "Arm");
            // 20000000 bytes, so that writing Arm takes long.
            arm.SetBRepData("Solid", new byte[20000000]);
            // Asking for Base puts Arm's write in the queue.
            Part(cache, "Base").SetBRepData("Solid", new byte[] { 1 });
            // While its write is queued, asking for Arm again gives back the same object.
            Assert.Same(arm, Part(cache, "Arm"));
            Assert.True(SpinWait.SpinUntil(() => arm.DocumentState == ECacheDocumentState.PopulatedFull, 10000));
            // A change made after the write, which only a second write by the flush can save.
            arm.SetBRepData("Solid/Simplified", new byte[] { 7, 7 });

            bool flushed = false;
            // The flush runs on its own thread so that the Join timeout turns a hang into a
            // failure.
            Thread flush = new Thread(() => flushed = cache.FlushCacheDocuments()) { IsBackground = true };
            flush.Start();

            Assert.True(flush.Join(20000));
            Assert.True(flushed);
            Assert.Equal(new byte[] { 7, 7 }, Part(cache, "Arm").GetBrepData("Solid/Simplified"));
        }

        [Fact]
        public void FlushEndsAndReturnsFalseWhenADocumentAskedForIsNeitherReadNorWritten()
        {
            ICacheManager cache = Cache();
            // Untouched is never read or written.
            ICachePartDocument untouched = Part(cache, "Untouched");
            Part(cache, "A").SetBRepData("b", new byte[] { 1 });

            bool flushed = true;
            Thread flush = new Thread(() => flushed = cache.FlushCacheDocuments()) { IsBackground = true };
            flush.Start();

            Assert.True(flush.Join(20000));
            // The flush still ends, writes A and returns false.
            Assert.False(flushed);
            Assert.True(File.Exists(CacheFile("A")));
            // The untouched document stays cached under its key.
            Assert.Same(untouched, Part(cache, "Untouched"));
        }

        [Fact]
        public void ReadAfterAFlushWithAFailedWriteWaitsForItsOwnData()
        {
            ICacheManager cache = Cache();
            byte[] blob = Enumerable.Range(0, 5000000).Select(i => (byte)i).ToArray();
            Part(cache, "C").SetBRepData("b", blob);
            Assert.True(cache.FlushCacheDocuments());
            // A folder where A's file would go makes A's write fail.
            Directory.CreateDirectory(CacheFile("A"));
            ICachePartDocument failed = Part(cache, "A");
            ICachePartDocument big = Part(cache, "B");
            failed.SetBRepData("b", new byte[] { 1 });
            // A large write queued behind the failing one.
            big.SetBRepData("b", new byte[20000000]);
            Assert.False(cache.FlushCacheDocuments());
            Assert.Equal(ECacheDocumentState.Error, failed.DocumentState);

            // The read of C must return C's own 5000000 bytes, not finish early on the earlier
            // failed write.
            Assert.Equal(blob, Part(cache, "C").GetBrepData("b"));
        }

        [Fact]
        public void ClearWakesAReadDroppedFromTheQueueAndAbortsAWriteInProgress()
        {
            ICacheManager cache = Cache();
            // 20000000 bytes, so that reading A takes long enough for B's read to queue behind it.
            Part(cache, "A").SetBRepData("b", new byte[20000000]);
            Part(cache, "B").SetBRepData("b", new byte[] { 1 });
            Assert.True(cache.FlushCacheDocuments());
            ICachePartDocument a = Part(cache, "A");
            ICachePartDocument b = Part(cache, "B");
            Thread[] reads = new[] { a, b }.Select(part => new Thread(() =>
            {
                // A read cut short by the clear may throw; only its end matters here.
                try { part.GetBrepData("b"); } catch (Exception) { }
            }) { IsBackground = true }).ToArray();
            reads[0].Start();
            Assert.True(SpinWait.SpinUntil(() => a.DocumentState == ECacheDocumentState.Reading, 10000));
            reads[1].Start();
            Assert.True(SpinWait.SpinUntil(() => b.DocumentState == ECacheDocumentState.QueuedForRead, 10000));

            // false keeps the location; both the running read and the queued one must end.
            Assert.True(cache.ClearCacheDocuments(false));

            Assert.True(reads[0].Join(20000));
            Assert.True(reads[1].Join(20000));
            ICachePartDocument written = Part(cache, "W");
            // 50000000 bytes, so the write is still running when the clear comes.
            written.SetBRepData("b", new byte[50000000]);
            Thread flush = new Thread(() => cache.FlushCacheDocuments()) { IsBackground = true };
            flush.Start();
            Assert.True(SpinWait.SpinUntil(() => written.DocumentState == ECacheDocumentState.Writing, 10000));
            // Lets the write get under way before the clear.
            Thread.Sleep(10);

            Assert.True(cache.ClearCacheDocuments(false));

            Assert.True(flush.Join(20000));
            // The write stopped by the clear leaves the document in the Abort state.
            Assert.Equal(ECacheDocumentState.Abort, written.DocumentState);
        }

        [Fact]
        public void VariantsDeletedFromADocumentReadFromItsFileStayDeleted()
        {
            ICacheManager cache = Cache();
            ICachePartDocument part = Part(cache, "A");
            part.SetBRepData("b1", new byte[] { 1 });
            part.SetBRepData("b2", new byte[] { 2 });
            part.SetMeshData("m1/Tessellate", null, new PartMesh());
            part.SetMeshData("m2/Tessellate", null, MakeMesh());
            Assert.True(cache.FlushCacheDocuments());

            part = Part(cache, "A");
            // Deleting works on a document whose variants are still in its file.
            Assert.True(part.DeleteBRepData("b1"));
            Assert.True(part.DeleteMeshData("m1/Tessellate"));
            Assert.True(cache.FlushCacheDocuments());

            part = Part(cache, "A");
            // A deleted variant reads back as null rather than throwing.
            Assert.Null(part.GetBrepData("b1"));
            Assert.Equal(new byte[] { 2 }, part.GetBrepData("b2"));
            Assert.Equal(1, part.GetMeshVariantCount());
            Assert.Equal(Describe(MakeMesh()), Describe((PartMesh)part.GetMeshData("m2/Tessellate")));
        }

        [Fact]
        public void NewLocationKeepsOrDeletesTheOldOneAndAFileInTheLocationIsDeleted()
        {
            ICacheManager cache = Cache();

            // false keeps the old location Loc on disk.
            Assert.True(cache.SetCacheLocation("Second", false));
            Assert.True(Directory.Exists(Path.Combine(Store, "Loc")));
            // true deletes the location set just before, Second.
            Assert.True(cache.SetCacheLocation("Third", true));
            Assert.False(Directory.Exists(Path.Combine(Store, "Second")));
            File.WriteAllText(Path.Combine(Store, "Third", "part"), "x");
            // A name that matches a file in the current location deletes that file and keeps the
            // location.
            Assert.True(cache.DeleteCacheLocation("part"));

            Assert.False(File.Exists(Path.Combine(Store, "Third", "part")));
            Assert.Equal("Third", cache.GetCacheLocation());
        }

        [Fact]
        public void StoreFolderThatDoesNotExistYetIsCreatedAndALocationInItIsDeleted()
        {
            string store = Path.Combine(Store, "NotYet");
            ICacheManager cache = CoreCacheManager.Instance;

            // A store folder that does not exist yet is created.
            Assert.True(cache.SetCacheFileStore(store));
            Assert.True(Directory.Exists(store));
            Assert.True(cache.SetCacheLocation("Loc", false));
            Assert.True(cache.DeleteCacheLocation("Loc"));
            Assert.False(Directory.Exists(Path.Combine(store, "Loc")));
        }

        [Fact]
        public void ConnectorAnswersFalseWithoutAStoreForAMissingFileAndForAPatternOfTwoFiles()
        {
            CacheFileConnector withoutStore = new CacheFileConnector();
            CacheFileConnector connector = new CacheFileConnector(new DirectoryInfo(Store)) { FilePath = "missing" };
            File.WriteAllText(Path.Combine(Store, "a1"), "");
            File.WriteAllText(Path.Combine(Store, "a2"), "");

            // A connector without a store folder answers false to every call.
            Assert.False(withoutStore.IsFileExists("a1"));
            Assert.False(withoutStore.IsDirectoryExists("a"));
            Assert.False(withoutStore.DeleteFile("a1"));
            Assert.False(withoutStore.DeleteDirectory("a"));
            Assert.False(withoutStore.CreateDirectory("a"));
            Assert.False(withoutStore.OpenWriteStream());
            Assert.True(connector.IsFileExists("a1"));
            // A wildcard pattern that matches two files does not count as an existing file.
            Assert.False(connector.IsFileExists("a?"));
            Assert.False(connector.IsFileExists("missing"));
            // ReadStream fails when FilePath names no file.
            Assert.False(connector.ReadStream());
        }

        #endregion Rules

        #region Helpers

        private ICacheManager Cache()
        {
            ICacheManager cache = CoreCacheManager.Instance;
            Assert.True(cache.SetCacheFileStore(Store));
            // false keeps any location left by an earlier call, so Loc always ends up current.
            Assert.True(cache.SetCacheLocation("Loc", false));
            return cache;
        }

        private static ICachePartDocument Part(ICacheManager inCache, string inKey)
        {
            return (ICachePartDocument)inCache.GetCacheDocument(inKey);
        }

        private static ICacheFileConnector Connector(ICacheManager inCache)
        {
            return (ICacheFileConnector)inCache.GetCacheConnector();
        }

        private string CacheFile(string inKey)
        {
            // The path where the manager writes the document with this key.
            return Path.Combine(Store, "Loc", inKey);
        }

        /// <summary>
        /// Two faces of different colours, strips and attributes, with edges, positions, normals
        /// and both maps.
        /// </summary>
        private static PartMesh MakeMesh()
        {
            // A PartMeshType value with no name, read back through its int value by Describe.
            PartMesh mesh = new PartMesh { PartMeshType = (PartMeshType)2 };
            for (int i = 0; i < 2; i++)
            {
                // Packed colours 0x10203040 for face 0 and 0x20406080 for face 1; only face 0 has
                // the colour attribute.
                TriStripFace face = new TriStripFace(new Color4f(0x10203040u * (uint)(i + 1))) { FacePid = 10 + i, HasColorAttribute = i == 0 };
                // Face 0 gets one strip and face 1 two, so strip counts differ between faces.
                for (int j = 0; j <= i; j++)
                {
                    face.StripData.Add(new TriStrip());
                    face.StripData[j].vertexList.AddRange(new[] { j, j + 1, j + 2, j + 3 });
                }
                mesh.AddFace(face);
                mesh.AddEdge(new EdgeCurve { EdgePid = 20 + i });
                mesh.EdgeList[i].EdgePositionIndices.AddRange(new[] { i, i + 1, i + 2 });
            }
            for (int i = 0; i < 5; i++)
            {
                mesh.PositionList.Add(new Coords3f { x = i, y = i * 0.5f, z = -i });
                mesh.NormalList.Add(new Coords3f { x = 0, y = i % 2, z = 1 - i % 2 });
                // The position map runs 4 down to 0 and the normal map 0 up to 4, so swapping the
                // two maps would be noticed.
                mesh.Vertex2PositionMap.Add(4 - i);
                mesh.Vertex2NormalMap.Add(i);
            }
            return mesh;
        }

        private static string Describe(PartMesh inMesh)
        {
            // Puts every field of the mesh into one string, so two meshes compare by value;
            // colours are compared packed as eight hex digits.
            return string.Join(";",
                (int)inMesh.PartMeshType,
                inMesh.FaceCount,
                string.Join(",", inMesh.TriStripFaceList.Select(f => string.Format("{0} {1} {2:X8} [{3}]",
                    f.FacePid, f.HasColorAttribute, f.Color.ToUint32(), string.Join("|", f.StripData.Select(s => string.Join(" ", s.vertexList)))))),
                string.Join(",", inMesh.EdgeList.Select(e => e.EdgePid + ":" + string.Join(" ", e.EdgePositionIndices))),
                string.Join(",", inMesh.PositionList.Select(c => c.x + " " + c.y + " " + c.z)),
                string.Join(",", inMesh.NormalList.Select(c => c.x + " " + c.y + " " + c.z)),
                string.Join(",", inMesh.Vertex2PositionMap),
                string.Join(",", inMesh.Vertex2NormalMap));
        }

        #endregion Helpers
    }
}
