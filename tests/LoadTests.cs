using System;
using System.IO;
using BepInEx.Bootstrap;
using SH;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Job 1: with RoundsWithFriends 2.2.2 present the chainloader loads the plug-in, and its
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
    }
}
