/*
 * Runs one round trip through the cache singleton: it points the cache at the store folder from
 * the command line, fills a part document named Bracket with two brep variants and one mesh
 * variant, flushes it to a file and asks for the document again so its variants are read back from
 * that file. Then it clears the location and ends the manager. The CacheMesh and CacheError
 * handlers are attached before any document is made so that they see the flush.
 */
using System;
using System.IO;
using System.Linq;

using Selmevex.Core.Component.Caching.Implementation.Manager;
using Selmevex.Core.Component.Caching.Interfaces.Documents;
using Selmevex.Core.Component.Caching.Interfaces.Manager;
using Selmevex.Core.Framework.Primitives.Mesh;
using Selmevex.Core.Framework.Utility.Math;

namespace CacheExample
{
    /// <summary>
    /// Goes once through the cache as a caller does: caches a part's brep and mesh variants,
    /// flushes them to the store folder given as the argument, and reads them back from the file.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exit code 2 marks wrong usage; 0 is returned only after the whole round trip.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: CacheExample <store folder>");
                return 2;
            }

            ICacheManager cache = CoreCacheManager.Instance;
            cache.CacheMesh += (sender, e) =>
                Console.WriteLine("CacheMesh: a mesh of {0} faces goes to the cache", ((PartMesh)e.PartMesh).FaceCount);
            cache.CacheError += (sender, e) => Console.WriteLine("CacheError: " + e.ErrorMessage);

            // The store folder is created if it does not exist yet.
            cache.SetCacheFileStore(args[0]);
            // Documents are written under Example in the store; false keeps any location set
            // before.
            cache.SetCacheLocation("Example", false);

            ICachePartDocument part = (ICachePartDocument)cache.GetCacheDocument("Bracket");
            // 5000 bytes counting up and wrapping at 256, so the read below reports 5000.
            part.SetBRepData("Solid", Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray());
            part.SetBRepData("Solid/Simplified", new byte[] { 1, 2, 3 });
            part.SetMeshData("Solid/Tessellate", null, MakeMesh());
            // Prints 2 brep and 1 mesh variants; the two kinds are counted apart.
            Console.WriteLine("Wrote {0} brep and {1} mesh variants", part.GetBRepVariantCount(), part.GetMeshVariantCount());

            // Writes each document to a file named by its key inside the location and prints
            // whether all writes worked.
            Console.WriteLine("Flushed: {0}", cache.FlushCacheDocuments());
            Console.WriteLine("Cache file: {0}", Path.Combine(args[0], "Example", "Bracket"));

            // After the flush the document for this key loads its variants from the cache file
            // when they are first read.
            part = (ICachePartDocument)cache.GetCacheDocument("Bracket");
            foreach (string key in new[] { "Solid", "Solid/Simplified" })
            {
                Console.WriteLine("Read brep {0}: {1} bytes", key, part.GetBrepData(key).Length);
            }
            PartMesh mesh = (PartMesh)part.GetMeshData("Solid/Tessellate");
            // For the mesh from MakeMesh this prints 2 faces, 2 strips, 4 edges, 4 positions and 1
            // normal.
            Console.WriteLine("Read mesh Solid/Tessellate: {0} faces, {1} strips, {2} edges, {3} positions, {4} normals",
                mesh.FaceCount, mesh.TriStripFaceList.Sum(f => f.StripData.Count), mesh.EdgeList.Count,
                mesh.PositionList.Count, mesh.NormalList.Count);

            // true also deletes the Example folder, so the cache file printed above is gone
            // afterwards.
            Console.WriteLine("Cleared: {0}", cache.ClearCacheDocuments(true));
            cache.Terminate(false);
            return 0;
        }

        /// <summary>
        /// A square of two faces, one triangle each, with its four outline edges.
        /// </summary>
        private static PartMesh MakeMesh()
        {
            PartMesh mesh = new PartMesh();
            for (int i = 0; i < 4; i++)
            {
                // i % 2 and i / 2 give positions (0,0), (1,0), (0,1), (1,1) for i from 0 to 3;
                // every vertex uses normal 0.
                mesh.PositionList.Add(new Coords3f { x = i % 2, y = i / 2, z = 0 });
                mesh.Vertex2PositionMap.Add(i);
                mesh.Vertex2NormalMap.Add(0);
                mesh.AddEdge(new EdgeCurve { EdgePid = i });
                // The modulo closes the loop: edge 3 runs from position 3 back to 0.
                mesh.EdgeList[i].EdgePositionIndices.AddRange(new[] { i, (i + 1) % 4 });
            }
            mesh.NormalList.Add(new Coords3f { x = 0, y = 0, z = 1 });
            for (int i = 0; i < 2; i++)
            {
                TriStripFace face = new TriStripFace(new Color4f(0x3080C0FF)) { FacePid = i, HasColorAttribute = true };
                face.StripData.Add(new TriStrip());
                // Face 0 uses vertices 0, 1, 2 and face 1 uses 1, 2, 3.
                face.StripData[0].vertexList.AddRange(new[] { i, i + 1, i + 2 });
                mesh.AddFace(face);
            }
            return mesh;
        }
    }
}
