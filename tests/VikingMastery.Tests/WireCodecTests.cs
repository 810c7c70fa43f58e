// WireCodec's size limits. The oversized message MultiplayerTests sends is not base64, so it is refused even without the limit.
using System;
using System.IO;
using System.IO.Compression;
using VikingMastery.Core;
using Xunit;

namespace VikingMastery.Tests
{
    public class WireCodecTests
    {
        [Fact]
        public void Decode_RefusesOversizedTextAndInflateBomb()
        {
            Assert.Equal("Oversized message.",Assert.Throws<InvalidDataException>(()=>WireCodec.Decode<Envelope>(new string('A',4194305))).Message);
            var memory=new MemoryStream();using(var gzip=new GZipStream(memory,CompressionMode.Compress,true))gzip.Write(new byte[8388609]);
            Assert.Equal("Inflated message exceeds limit.",Assert.Throws<InvalidDataException>(()=>WireCodec.Decode<Envelope>(Convert.ToBase64String(memory.ToArray()))).Message);
        }
    }
}
