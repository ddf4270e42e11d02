// Stand-in for the game ROUNDS: the classes that the plug-in patches, reads or calls, and the
// game's start, which lays out its main menu as the game does.
using System;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using Photon.Pun;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class ListMenu : MonoBehaviour
{
    public static ListMenu instance;
    public ListMenuPage selectedPage;
    public ListMenuButton selectedButton;

    private void Awake()
    {
        instance = this;
    }

    public void SelectButton(ListMenuButton buttonToSelect)
    {
        selectedButton = buttonToSelect;
        EventSystem.current.SetSelectedGameObject(buttonToSelect ? buttonToSelect.gameObject : null);
    }
}

public class ListMenuPage : MonoBehaviour
{
    public ListMenuButton firstSelected;
    public float barHeight = 92;

    /// <summary>
    /// Hides the open page's group, shows this one's and selects its first button.
    /// </summary>
    public void Open()
    {
        ListMenu menu = ListMenu.instance;
        if (menu.selectedPage) menu.selectedPage.transform.Find("Group").gameObject.SetActive(false);
        transform.Find("Group").gameObject.SetActive(true);
        menu.selectedPage = this;
        menu.SelectButton(firstSelected);
    }
}

public class ListMenuButton : MonoBehaviour
{
    public float setBarHeight;
}

public class GoBack : MonoBehaviour
{
    public ListMenuPage target;
    public UnityEvent goBackEvent;

    /// <summary>
    /// Stand-in only: the back key, which the GoBack of the open page handles.
    /// </summary>
    public static void Press()
    {
        foreach (GoBack back in FindObjectsOfType<GoBack>())
        {
            back.goBackEvent?.Invoke();
            back.target.Open();
            return;
        }
    }
}

public class NetworkConnectionHandler : MonoBehaviourPunCallbacks
{
    public static NetworkConnectionHandler instance;
    private static Landfall.Network.ClientSteamLobby m_SteamLobby;
    public bool isSearchingQuickMatch, isSearchingTwitch, forceRegion;

    private void Awake()
    {
        instance = this;
        m_SteamLobby = new Landfall.Network.ClientSteamLobby();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NetworkRestart()
    {
        PhotonNetwork.Disconnect();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnJoinRoomFailed(short returnCode, string message)
    {
        Debug.Log("[Game] Join room failed (" + returnCode + "), back to the online menu");
    }
}

public class CharacterCreatorHandler : MonoBehaviour
{
    public static CharacterCreatorHandler instance;

    private void Awake()
    {
        instance = this;
    }

    public void CloseMenus()
    {
    }
}

public class TimeHandler : MonoBehaviour
{
    public static TimeHandler instance;
    public float gameStartTime;

    private void Awake()
    {
        instance = this;
    }
}

public class SteamManager : MonoBehaviour
{
    private static SteamManager instance;

    public static bool Initialized => instance;

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        SteamAPI.RunCallbacks();
    }
}

namespace Landfall.Network
{
    public class ClientSteamLobby
    {
        private readonly Callback<GameLobbyJoinRequested_t> joinRequested;
        private readonly CallResult<LobbyEnter_t> entered;

        public ClientSteamLobby()
        {
            joinRequested = Callback<GameLobbyJoinRequested_t>.Create(OnLobbyJoinRequest);
            entered = CallResult<LobbyEnter_t>.Create(OnLobbyEnter);
        }

        public bool IsActive { get; set; } = true;
        public CSteamID CurrentLobby { get; private set; }

        private void UpdateCurrentLobby(CSteamID lobby)
        {
            CurrentLobby = lobby;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLobbyEnter(LobbyEnter_t param, bool bIOFailure)
        {
            if (bIOFailure || param.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) return;
            UpdateCurrentLobby(new CSteamID(param.m_ulSteamIDLobby));
            Debug.Log("[Game] Entered lobby " + CurrentLobby);
        }

        /// <summary>
        /// A Steam join request: the game joins that lobby.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLobbyJoinRequest(GameLobbyJoinRequested_t param)
        {
            entered.Set(SteamMatchmaking.JoinLobby(param.m_steamIDLobby));
        }
    }
}

/// <summary>
/// Stand-in only: the game's start and the layout of its menu pages.
/// </summary>
public static class Game
{
    public const string Latin = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 ./…";
    public const string Cyrillic = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя";
    private static TMP_FontAsset font;

    /// <summary>
    /// A new game process: the engine, Steam, Photon and the chainloader as at start, the game's
    /// managers, and its main menu open on the page "Main". The captions' font holds Latin
    /// letters only unless Cyrillic is asked for.
    /// </summary>
    public static ListMenuPage Start(bool cyrillic)
    {
        Engine.Reset();
        SteamWorld.Reset();
        Chainloader.PluginInfos.Clear();
        TMP_Settings.fallbackFontAssets.Clear();
        PhotonNetwork.Reset();
        font = new TMP_FontAsset { name = "Font", characters = Latin + (cyrillic ? Cyrillic : "") };
        foreach (Type type in new[] { typeof(SteamManager), typeof(EventSystem), typeof(NetworkConnectionHandler), typeof(CharacterCreatorHandler), typeof(TimeHandler), typeof(ListMenu) })
            new GameObject(type.Name, typeof(RectTransform), type);
        ListMenuPage main = Page(ListMenu.instance.transform, "Main", "Local", "Sandbox", "Online", "Options", "Quit");
        main.Open();
        return main;
    }

    /// <summary>
    /// A page laid out as the game's: the page object holding an inactive "Group" with a
    /// padded vertical layout and one button for each name, captioned in capitals.
    /// </summary>
    public static ListMenuPage Page(Transform parent, string name, params string[] buttons)
    {
        GameObject page = Child(parent, name);
        GameObject group = Child(page.transform, "Group");
        group.SetActive(false);
        group.AddComponent<VerticalLayoutGroup>().padding = new RectOffset(0, 0, 200, 0);
        foreach (string button in buttons)
        {
            GameObject item = Child(group.transform, button);
            item.AddComponent<Button>();
            item.AddComponent<ListMenuButton>().setBarHeight = 92;
            var caption = Child(item.transform, "Text").AddComponent<TextMeshProUGUI>();
            caption.text = button.ToUpperInvariant();
            caption.font = font;
            caption.fontStyle = FontStyles.Bold;
        }
        var result = page.AddComponent<ListMenuPage>();
        result.firstSelected = group.transform.GetChild(0).GetComponent<ListMenuButton>();
        return result;
    }

    private static GameObject Child(Transform parent, string name)
    {
        var item = new GameObject(name, typeof(RectTransform));
        item.transform.SetParent(parent, false);
        return item;
    }
}
