using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TorriFen.Tests
{
    public class GateTests
    {
        [Fact]
        public void TermsAreAcceptedPageByPageAfterTheWait()
        {
            Game.Start();
            Menu.Open();
            Assert.True(Menu.Shows("Terms of Service"));
            Assert.True(Menu.Shows("Accept in 2"));
            Menu.Touch("Accept in");                       // too early: nothing happens
            Assert.Equal(0, Consent.Page);
            Driver.Seconds(2.1f);
            Menu.Touch("Accept");
            Assert.True(Menu.Shows("Privacy Policy"));
            Driver.Seconds(2.1f);
            Menu.Touch("Accept");
            Driver.Seconds(2.1f);
            Menu.Touch("I understand");
            Assert.False(Consent.LaunchNeeded);
            Assert.Equal(Consent.Rev, License.TermsRev.Value);
            var cfg = File.ReadAllText(S.File.ConfigFilePath);
            Assert.Contains("Accepted = true", cfg);
            Assert.Contains("Welcome", string.Join(" ", Object.FindObjectsByType<TMPro.TMP_Text>(FindObjectsSortMode.None).Select(t => t.text)));
            Assert.True(License.Needed);                   // the licence check stays in force
            Game.NoErrors();
        }
    }
}
