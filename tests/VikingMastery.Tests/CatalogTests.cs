// The embedded skill catalog passes the checks Plugin.Awake makes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Tree = VikingMastery.Core.Tree;

namespace VikingMastery.Tests
{
    public class CatalogTests
    {
        [Fact]
        public void EmbeddedCatalogLoads()
        {
            using var reader=new StreamReader(typeof(VikingMastery.Plugin).Assembly.GetManifestResourceStream("VikingMastery.config.trees.json"));
            var trees=Newtonsoft.Json.JsonConvert.DeserializeObject<List<Tree>>(reader.ReadToEnd());
            Assert.Equal(30,trees.Select(t=>t.Id).Distinct().Count());
            Assert.Equal(30,trees.Count);
            foreach(var t in trees)
            {
                t.Validate();
                Assert.True(t.Vanilla=="" || Enum.IsDefined(typeof(Skills.SkillType),t.Vanilla),t.Id);
                Assert.Contains(t.Perks,p=>p.Tier==0);
                Assert.All(t.Perks,p=>Assert.True(EffectSupport.Keys.Contains(p.Effect)||EffectSupport.Perks.Contains(p.Id),t.Id+"/"+p.Id));
            }
        }
    }
}
