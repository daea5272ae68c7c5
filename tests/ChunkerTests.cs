/*
 * Checks that Chunker.Split cuts 8 MiB of seeded random bytes into pieces that join back to the
 * input, that every piece but the last is between 256 KiB and 4 MiB, and that inserting one byte
 * at offset 100 leaves the chunks from the third on identical by hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace BelsaFen.Tests;

public class ChunkerTests
{
    static List<byte[]> Chunks(byte[] Data) =>
        Chunker.Split(new MemoryStream(Data)).Select(S => S.ToArray()).ToList();

    [Fact]
    public void SplitRebuildsTheInputWithinBoundsAndKeepsLaterChunksAfterAnInsert()
    {
        byte[] Data = new byte[8 * 1024 * 1024];
        new Random(7).NextBytes(Data);
        List<byte[]> Old = Chunks(Data);

        Assert.Equal(Data, Old.SelectMany(C => C).ToArray());
        Assert.All(Old.Take(Old.Count - 1), C => Assert.InRange(C.Length, 256 * 1024, 4 * 1024 * 1024));

        byte[] Shifted = Data.Take(100).Concat(new byte[] { 42 }).Concat(Data.Skip(100)).ToArray();
        List<string> New = Chunks(Shifted).Select(C => Hash.Of(C, 0, C.Length)).ToList();
        Assert.Equal(Old.Skip(2).Select(C => Hash.Of(C, 0, C.Length)), New.Skip(2));
    }
}
