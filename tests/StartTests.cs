using System.IO;
using Xunit;
using UnityEngine;

namespace TorriFen.Tests
{
    public class StartTests
    {
        [Fact]
        public void FreshStartWritesTheConfigAndStartsTheCoreUi()
        {
            var p = Game.Start();
            Assert.True(File.Exists(Path.Combine(Game.Root, "BepInEx", "config", Plugin.Guid + ".cfg")));
            Assert.NotNull(p.GetComponent<ElvomexMenu>());
            Assert.NotNull(p.GetComponent<LicenseWindow>());
            Assert.Null(p.GetComponent<Music>());
            Driver.Frames(30);
            Game.NoErrors();
        }

        [Fact]
        public void BehindTheGatesTheFeatureModulesStart()
        {
            var p = Game.Unlocked();
            Assert.NotNull(p.GetComponent<Music>());
            Assert.NotNull(p.GetComponent<Menu3D>());
            Driver.Frames(120);
            Game.NoErrors();
        }
    }
}
