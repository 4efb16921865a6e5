// Stand-in for Bee's archive tools: real zip archives through System.IO.Compression, each entry
// named by its path relative to the root folder, stored or deflated as the caller asks.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Bee.Core;
using NiceIO;
using PlayerBuildProgramLibrary;

namespace Bee.BuildTools
{
    public class ZipArchiveContents
    {
        public enum Compression
        {
            Compressed,
            Uncompressed
        }
    }

    public class SevenZip
    {
        public enum CompressionFormat
        {
            Zip
        }

        public static NPath Setup(PlayerBuildProgramBase program, NPath rootDir, CompressionFormat format, NPath output, IEnumerable<NPath> inputs)
        {
            return SetupWithUncompressedInputs(program, rootDir, format, output, inputs, new NPath[0]);
        }

        public static NPath SetupWithUncompressedInputs(PlayerBuildProgramBase program, NPath rootDir, CompressionFormat format, NPath output, IEnumerable<NPath> compressed, IEnumerable<NPath> uncompressed)
        {
            var deflated = compressed.ToArray();
            var stored = uncompressed.ToArray();
            Backend.Current.AddAction($"Zip {output}", new[] { output }, deflated.Concat(stored).ToArray(), () =>
            {
                output.EnsureParentDirectoryExists();
                File.Delete(output.ToString());
                using (var archive = ZipFile.Open(output.ToString(), ZipArchiveMode.Create))
                {
                    foreach (var file in deflated)
                        archive.CreateEntryFromFile(file.ToString(), file.RelativeTo(rootDir).ToString(), CompressionLevel.Optimal);
                    foreach (var file in stored)
                        archive.CreateEntryFromFile(file.ToString(), file.RelativeTo(rootDir).ToString(), CompressionLevel.NoCompression);
                }
            });
            return output;
        }
    }
}
