// Stand-ins for the other plug-ins that SelfHosting works with: RoundsWithFriends (its private
// room page and the handler extensions found by reflection), the region selector and roundsru.
using BepInEx;
using UnityEngine;

namespace RWF
{
    [BepInPlugin("io.olavim.rounds.rwf", "RoundsWithFriends", "2.2.2")]
    public class RWFMod : BaseUnityPlugin
    {
        private void Awake()
        {
            new GameObject("PrivateRoom", typeof(RectTransform), typeof(PrivateRoomHandler)).transform.SetParent(ListMenu.instance.transform, false);
        }
    }

    public class PrivateRoomHandler : MonoBehaviour
    {
        public static PrivateRoomHandler instance;
        private ListMenuPage page;

        private void Awake()
        {
            instance = this;
            page = Game.Page(transform, "Main", "Invite", "Back");
        }

        public bool IsOpen => ListMenu.instance.selectedPage == page;

        public void Open()
        {
            page.Open();
        }
    }

    public static class NetworkConnectionHandlerExtensions
    {
        public static void SetSearchingQuickMatch(this NetworkConnectionHandler instance, bool value)
        {
            instance.isSearchingQuickMatch = value;
        }

        public static void SetSearchingTwitch(this NetworkConnectionHandler instance, bool value)
        {
            instance.isSearchingTwitch = value;
        }

        public static void SetForceRegion(this NetworkConnectionHandler instance, bool value)
        {
            instance.forceRegion = value;
        }
    }
}

namespace RegionSelector
{
    [BepInPlugin("ixderix.rounds.regionselector", "RegionSelector", "1.0.0")]
    public class RegionSelectorPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            new GameObject("RegionSelectorToolbar");
            new GameObject("RegionSelectorPanel");
        }
    }
}

namespace RoundsRu
{
    [BepInPlugin("ixderix.rounds.roundsru", "RoundsRu", "1.0.0")]
    public class RoundsRuPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("Language", "Russian", true);
        }
    }
}
