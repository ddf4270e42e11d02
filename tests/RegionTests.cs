using BepInEx.Bootstrap;
using SH;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class RegionTests
    {
        /// <summary>
        /// The first step out of Idle pauses the region selector and hides its toolbar and
        /// panel; the end of the session, here the missing LuxonServer, enables it again.
        /// </summary>
        [Fact]
        public void HostingPausesRegionSelector()
        {
            ListMenuPage main = Game.Start(false);
            BepInEx.BaseUnityPlugin regions = Chainloader.Load(typeof(RegionSelector.RegionSelectorPlugin));
            Chainloader.Load(typeof(RWF.RWFMod));
            Chainloader.Load(typeof(SelfHosting));
            Engine.Frame();
            main.transform.Find("Group/SelfHostingMenu").GetComponent<Button>().onClick.Invoke();
            Assert.NotNull(GameObject.Find("RegionSelectorToolbar"));

            ListMenu.instance.selectedPage.transform.Find("Group/SelfHostingStart").GetComponent<Button>().onClick.Invoke();
            Assert.Null(GameObject.Find("RegionSelectorToolbar"));
            Assert.Null(GameObject.Find("RegionSelectorPanel"));
            Assert.True(regions.enabled);
        }
    }
}
