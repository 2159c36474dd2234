using System;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace TorriFen.Tests.Features
{
    public class ToolsTests
    {
        [Fact]
        public void ScreenshotPinUndoSearchAndTour()
        {
            Game.Unlocked();
            Menu.Tab("Tools");
            Do.Touch("Take screenshot");
            var shot = Directory.GetFiles(Path.Combine(Game.Root, "BepInEx", "config", "ElvomexScreenshots"), "elvomex_*.png").Single();
            Assert.Equal(0x89, File.ReadAllBytes(shot)[0]);
            Assert.Contains("Screenshot saved", Do.Toasts());

            Do.Touch("Pin menu here");
            var title = Menu.Visible().First(t => t.text.Contains("Tools")).transform;
            var at = title.position;
            Menu.Key(UnityEngine.InputSystem.Key.Tab);                       // the keyboard lets go; the pin keeps it open
            var hand = G.Hand(S.MenuHand.Value == 0);
            hand.position += Vector3.right * 0.5f;
            Driver.Frames(30);
            Assert.Equal(at, title.position);
            hand.position -= Vector3.right * 0.5f;
            Do.Touch("Unpin menu");
            Driver.Frames(30);
            Assert.Empty(Menu.Visible());
            Menu.Open();

            Do.Touch("Auto-rejoin after disconnect");
            Assert.True(S.AutoRejoin.Value);
            Do.Touch("Undo last change");
            Assert.False(S.AutoRejoin.Value);
            Assert.Contains("Undone", Do.Toasts());

            Do.Touch("Search settings");
            foreach (var k in new[] { "F", "O", "G" }) Menu.Touch(k);
            Assert.Equal("FOG", Do.Value("Search"));
            Do.Find("PERFORMANCE");
            Do.Touch("Remove fog");                                          // a found setting works in place
            Assert.True(S.NoFog.Value);
            Do.Touch("Back");

            Do.Touch("Skip");
            Assert.True(S.TourDone.Value);
            Assert.False(Menu.Shows("Welcome!"));
            Do.Touch("Replay the tour");
            Assert.True(Menu.Shows("Welcome!"));
            for (int i = 0; i < 5; i++) Menu.Touch("Next");
            Menu.Touch("Done");
            Assert.True(S.TourDone.Value);
            Game.NoErrors();
        }
    }
}
