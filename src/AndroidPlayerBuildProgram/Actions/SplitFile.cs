using System;
using System.IO;
using System.Linq;
using Bee.Core;
using NiceIO;

namespace AndroidPlayerBuildProgram.Actions
{
    /// <summary>
    /// Cuts a file into pieces named "&lt;file name&gt;.split0", ".split1", … beside dst.
    /// </summary>
    static class SplitFile
    {
        const long kPieceSize = 1024 * 1024;

        public class Arguments
        {
            public string Source;
            public string[] Pieces;
        }

        /// <summary>
        /// The count of pieces comes from the source's size now; an empty source gives one empty
        /// piece.
        /// </summary>
        public static NPath[] Setup(NPath dst, NPath src)
        {
            var size = new FileInfo(src.ToString()).Length;
            var count = Math.Max(1, (size + kPieceSize - 1) / kPieceSize);
            var pieces = Enumerable.Range(0, (int)count).Select(i => dst.Parent.Combine($"{dst.FileName}.split{i}")).ToArray();
            var arguments = new Arguments
            {
                Source = src.ToString(),
                Pieces = pieces.Select(p => p.ToString()).ToArray()
            };
            Backend.Current.AddCSharpAction($"Split {src}", pieces, new[] { src }, Run, arguments);
            return pieces;
        }

        public static void Run(CSharpActionContext context, Arguments arguments)
        {
            var bytes = File.ReadAllBytes(arguments.Source);
            for (var i = 0; i < arguments.Pieces.Length; i++)
            {
                var start = i * kPieceSize;
                File.WriteAllBytes(arguments.Pieces[i], bytes.Skip((int)start).Take((int)Math.Min(kPieceSize, bytes.Length - start)).ToArray());
            }
        }
    }
}
