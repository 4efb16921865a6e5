using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Bee.Core;
using NiceIO;

namespace AndroidPlayerBuildProgram.Actions
{
    /// <summary>
    /// Writes a GUID computed from the contents of the input files, so that the same inputs give
    /// the same GUID and any changed byte another.
    /// </summary>
    static class GuidGenerator
    {
        public class Arguments
        {
            public string Destination;
            public string[] InputFiles;
        }

        public static NPath Setup(NPath dst, IEnumerable<NPath> inputFiles)
        {
            // The inputs are taken now, in path order, so files queued later are not hashed.
            var inputs = inputFiles.OrderBy(f => f.ToString(), StringComparer.Ordinal).ToArray();
            var arguments = new Arguments
            {
                Destination = dst.ToString(),
                InputFiles = inputs.Select(f => f.ToString()).ToArray()
            };
            Backend.Current.AddCSharpAction($"Generate GUID {dst.FileName}", new[] { dst }, inputs, Run, arguments);
            return dst;
        }

        public static void Run(CSharpActionContext context, Arguments arguments)
        {
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                foreach (var file in arguments.InputFiles)
                    hash.AppendData(File.ReadAllBytes(file));
                var guid = new Guid(hash.GetHashAndReset().Take(16).ToArray());
                File.WriteAllText(arguments.Destination, guid.ToString("N"));
            }
        }
    }
}
