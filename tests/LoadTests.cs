using System;
using System.IO;
using BepInEx.Bootstrap;
using SH;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        /// <summary>
        /// With RoundsWithFriends 2.2.2 present the chainloader loads the plug-in, and its
        /// Awake runs through to the log line that says hosting is enabled.
        /// </summary>
        [Fact]
        public void LoadsWithRoundsWithFriends()
        {
            var output = new StringWriter();
            Console.SetOut(output);
            Game.Start(false);
            Chainloader.Load(typeof(RWF.RWFMod));
            Assert.NotNull(Chainloader.Load(typeof(SelfHosting)));
            Assert.Contains("Private Steam hosting enabled. Up to 8 PCs including host.", output.ToString());
        }

        /// <summary>
        /// Unloading during a session leaves its lobby, removes the patches, the entry and
        /// the setup page, and gives the main group its padding back.
        /// </summary>
        [Fact]
        public void UnloadPutsTheGameBack()
        {
            Play.Start(false);
            Steamworks.CSteamID lobby = Play.Pending();
            Transform group = ListMenu.instance.transform.Find("Main/Group");
            UnityEngine.Object.Destroy(Chainloader.PluginInfos["ixderix.rounds.selfhosting"].Instance.gameObject);
            Assert.False(Play.Member(lobby));
            Assert.False(HarmonyLib.Harmony.HasAnyPatches("ixderix.rounds.selfhosting"));
            Assert.Null(group.Find("SelfHostingMenu"));
            Assert.Null(ListMenu.instance.transform.Find("SelfHostingSetup"));
            Assert.Equal(200, group.GetComponent<VerticalLayoutGroup>().padding.top);
        }
    }
}
