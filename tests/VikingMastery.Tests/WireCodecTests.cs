// Tests of the plug-in's WireCodec: the envelope round trip, its size limits and the atomic store.
using System;
using System.IO;
using System.IO.Compression;
using VikingMastery.Core;
using Xunit;
using Record = VikingMastery.Core.Record;

namespace VikingMastery.Tests
{
    public class WireCodecTests
    {
        [Fact]
        public void Envelope_WithRecord_RoundTrips()
        {
            var r=new Record{Familiar="Bear"};r.Credit("druid",42);r.Discoveries.Add("defeated:Bjorn");r.Trigger("grove",10,20);
            var m=WireCodec.Decode<Envelope>(WireCodec.Encode(new Envelope{Op="state",Id="a1",Target=7,X=1.5f,Eitr=18,Paid=true,State=r,Levels=new(){["druid"]=42.5f},Policy=new NetworkPolicy{CoinsPerPoint=3,CatalogHash="h"}}));
            Assert.Equal(("state","a1",7L,1.5f,18f,true),(m.Op,m.Id,m.Target,m.X,m.Eitr,m.Paid));
            Assert.Equal((42,"Bear",30d,1),(m.State.Get("druid").HighestLevel,m.State.Familiar,m.State.Cooldowns["grove"],m.State.Revision-1));
            Assert.Contains("defeated:Bjorn",m.State.Discoveries);Assert.Equal(42.5f,m.Levels["druid"]);Assert.Equal((3,"h"),(m.Policy.CoinsPerPoint,m.Policy.CatalogHash));
        }

        [Fact]
        public void Decode_RefusesOversizedTextAndInflateBomb()
        {
            Assert.Equal("Oversized message.",Assert.Throws<InvalidDataException>(()=>WireCodec.Decode<Envelope>(new string('A',4194305))).Message);
            Assert.Throws<InvalidDataException>(()=>WireCodec.Decode<Envelope>(null));
            var memory=new MemoryStream();using(var gzip=new GZipStream(memory,CompressionMode.Compress,true))gzip.Write(new byte[8388609]);
            string bomb=Convert.ToBase64String(memory.ToArray());Assert.True(bomb.Length<4194304);
            Assert.Equal("Inflated message exceeds limit.",Assert.Throws<InvalidDataException>(()=>WireCodec.Decode<Envelope>(bomb)).Message);
        }

        [Fact]
        public void Atomic_KeepsPreviousFileAsBak()
        {
            string dir=Path.Combine(Path.GetTempPath(),"vm-"+Guid.NewGuid().ToString("N")),path=Path.Combine(dir,"sub","p.json");
            try
            {
                WireCodec.Atomic(path,new AuthorityProfile{Player=1,Version=1});Assert.False(File.Exists(path+".bak"));
                WireCodec.Atomic(path,new AuthorityProfile{Player=1,Version=2});
                Assert.Contains("\"Version\":2",File.ReadAllText(path));Assert.Contains("\"Version\":1",File.ReadAllText(path+".bak"));Assert.False(File.Exists(path+".tmp"));
            }
            finally{Directory.Delete(dir,true);}
        }
    }
}
