using BepInEx.Bootstrap;
using SH;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// Every test drives the one static world of the stand-ins, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class MenuTests
    {
        private static string Caption(Transform item)
        {
            return item.GetComponentInChildren<TextMeshProUGUI>(true).text;
        }

        /// <summary>
        /// The first frame on the main page puts SELF HOSTING right after Online with the
        /// group's padding grown by 72, the entry goes back there when another mod adds one after
        /// Online, and it opens the setup page that BACK and the back key leave again.
        /// </summary>
        [Fact]
        public void EntryFollowsOnlineAndOpensSetup()
        {
            ListMenuPage main = Game.Start(false);
            Chainloader.Load(typeof(RWF.RWFMod));
            Chainloader.Load(typeof(SelfHosting));
            Engine.Frame();
            Transform group = main.transform.Find("Group");
            Transform online = group.Find("Online"), entry = group.Find("SelfHostingMenu");
            Assert.Equal(online.GetSiblingIndex() + 1, entry.GetSiblingIndex());
            Assert.Equal(272, group.GetComponent<VerticalLayoutGroup>().padding.top);
            Assert.Equal("SELF HOSTING", Caption(entry));
            Assert.Equal("ONLINE", Caption(online));

            var other = new GameObject("OtherMod", typeof(RectTransform));
            other.transform.SetParent(group, false);
            other.transform.SetSiblingIndex(online.GetSiblingIndex() + 1);
            Engine.Frame();
            Assert.Equal(online.GetSiblingIndex() + 1, entry.GetSiblingIndex());

            entry.GetComponent<Button>().onClick.Invoke();
            Engine.Frame();
            ListMenuPage setup = ListMenu.instance.selectedPage;
            Transform page = setup.transform.Find("Group");
            Assert.Equal("SelfHostingSetup", setup.name);
            Assert.Equal("SELF HOSTING", page.Find("Heading").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("Up to 8 players. Everyone needs SelfHosting.", page.Find("SelfHostingStatus").GetComponent<TextMeshProUGUI>().text);
            Assert.Equal("CREATE STEAM ROOM", Caption(page.Find("SelfHostingStart")));
            Assert.Equal("BACK", Caption(page.Find("SelfHostingClose")));

            page.Find("SelfHostingClose").GetComponent<Button>().onClick.Invoke();
            Assert.Same(main, ListMenu.instance.selectedPage);
            entry.GetComponent<Button>().onClick.Invoke();
            GoBack.Press();
            Assert.Same(main, ListMenu.instance.selectedPage);
        }

        /// <summary>
        /// Russian with a Cyrillic font and roundsru's setting on, English once the setting
        /// is switched off while running, and Russian from a Cyrillic fallback font alone.
        /// </summary>
        [Fact]
        public void TextsFollowFontAndSetting()
        {
            Play.Start(true);
            Transform entry = ListMenu.instance.transform.Find("Main/Group/SelfHostingMenu");
            Assert.Equal("СВОЙ СЕРВЕР", Caption(entry));
            Chainloader.PluginInfos["ixderix.rounds.roundsru"].Instance.Config.Bind("Language", "Russian", true).Value = false;
            Engine.Frame();
            Assert.Equal("SELF HOSTING", Caption(entry));

            Game.Start(false);
            TMP_Settings.fallbackFontAssets.Add(new TMP_FontAsset { characters = Game.Cyrillic });
            Chainloader.Load(typeof(RWF.RWFMod));
            Chainloader.Load(typeof(SelfHosting));
            Engine.Frame();
            Assert.Equal("СВОЙ СЕРВЕР", Caption(ListMenu.instance.transform.Find("Main/Group/SelfHostingMenu")));
        }
    }
}
