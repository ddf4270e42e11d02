// The example start: the host's part of SelfHosting on the stand-ins. It builds the stand-in
// world as the game and BepInEx would, loads the plug-in through the chainloader, runs frames and
// takes one command a line from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using SH;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Example
{
    public static class Program
    {
        private const string Help = "Commands: click CAPTION, back, wait SECONDS, steam off|on, overlay off|on, russian off|on, invite [DATA], quit";
        // The game and its plug-ins log to the console; the example gathers those lines and prints
        // them after the page they led to.
        private static readonly StringWriter log = new StringWriter();
        private static TextWriter output;
        private static FriendHost friend;

        /// <summary>
        /// "--russian" starts the game with a Cyrillic font and the roundsru plug-in.
        /// </summary>
        public static void Main(string[] args)
        {
            bool russian = args.Contains("--russian");
            output = Console.Out;
            Console.SetOut(log);
            Game.Start(russian);
            Chainloader.Load(typeof(RWF.RWFMod));
            Chainloader.Load(typeof(RegionSelector.RegionSelectorPlugin));
            if (russian) Chainloader.Load(typeof(RoundsRu.RoundsRuPlugin));
            Chainloader.Load(typeof(SelfHosting));
            output.WriteLine("You are Steam user " + SteamWorld.User + "; invites come from " + FriendHost.User + ".");
            output.WriteLine(Help);
            Frame();
            Show();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                int space = line.IndexOf(' ');
                string command = space < 0 ? line : line.Substring(0, space), argument = space < 0 ? "" : line.Substring(space + 1).Trim();
                switch (command)
                {
                    case "click": Click(argument); break;
                    case "back": GoBack.Press(); break;
                    case "wait" when float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds): Wait(seconds); break;
                    case "steam" when argument == "on" || argument == "off": SteamWorld.LoggedOn = argument == "on"; break;
                    case "overlay" when argument == "on" || argument == "off": SteamWorld.Overlay = argument == "on"; break;
                    case "russian" when argument == "on" || argument == "off": Russian(argument == "on"); break;
                    case "invite": Invite(argument); break;
                    case "quit": Quit(); return;
                    case "": continue;
                    default: output.WriteLine(Help); continue;
                }
                Frame();
                Show();
            }
            Quit();
        }

        /// <summary>
        /// One frame a few milliseconds after the last, so that loopback replies arrive: the
        /// friend's host side first, as their game runs beside this one, then this game's.
        /// </summary>
        private static void Frame()
        {
            Thread.Sleep(5);
            friend?.Tick();
            Engine.Frame();
        }

        /// <summary>
        /// Twenty frames for each second, with the stand-in clock moved on by the seconds asked for.
        /// </summary>
        private static void Wait(float seconds)
        {
            int frames = Math.Max(1, (int)(seconds * 20));
            for (int i = 0; i < frames; i++)
            {
                Time.Advance(seconds / frames);
                Frame();
            }
        }

        private static void Click(string caption)
        {
            Button button = Visible(Page()).Select(item => item.GetComponent<Button>()).FirstOrDefault(item => item && Caption(item) == caption);
            if (!button) output.WriteLine("No button " + caption + " on this page.");
            else if (!button.interactable) output.WriteLine(caption + " can't be clicked now.");
            else button.onClick.Invoke();
        }

        /// <summary>
        /// The roundsru plug-in's Language/Russian setting, which exists only when it was loaded.
        /// </summary>
        private static void Russian(bool value)
        {
            if (Chainloader.PluginInfos.TryGetValue("ixderix.rounds.roundsru", out PluginInfo roundsru)) roundsru.Instance.Config.Bind("Language", "Russian", true).Value = value;
            else output.WriteLine("roundsru is not loaded; start with --russian.");
        }

        /// <summary>
        /// The friend opens a private lobby of 8 and invites this player. With no data they first
        /// host a room as SelfHosting does and publish its data; otherwise the lobby carries DATA.
        /// </summary>
        private static void Invite(string data)
        {
            friend?.Dispose();
            friend = null;
            CSteamID lobby = CSteamID.Nil;
            SteamWorld.As(FriendHost.User, () => CallResult<LobbyCreated_t>.Create((created, failed) => lobby = new CSteamID(created.m_ulSteamIDLobby))
                .Set(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePrivate, 8)));
            SteamAPI.RunCallbacks();
            if (data == "")
            {
                friend = new FriendHost(lobby);
                for (int i = 0; i < 200 && !friend.Client.InRoom; i++) Frame();
                data = LobbyRules.Encode(FriendHost.User.m_SteamID, friend.Port, friend.Room);
            }
            SteamWorld.As(FriendHost.User, () => SteamMatchmaking.SetLobbyData(lobby, LobbyRules.Key, data));
            SteamWorld.Invite(lobby, FriendHost.User);
        }

        private static void Quit()
        {
            Engine.Quit();
            friend?.Dispose();
            Show();
        }

        private static Transform Page()
        {
            return ListMenu.instance.selectedPage.transform.Find("Group");
        }

        /// <summary>
        /// The active objects under item in the order they are laid out; a button's own children
        /// are its caption.
        /// </summary>
        private static IEnumerable<Transform> Visible(Transform item)
        {
            if (!item.gameObject.activeInHierarchy) yield break;
            yield return item;
            if (item.GetComponent<Button>()) yield break;
            for (int i = 0; i < item.childCount; i++)
                foreach (Transform child in Visible(item.GetChild(i))) yield return child;
        }

        private static string Caption(Button button)
        {
            return button.GetComponentInChildren<TextMeshProUGUI>(false)?.text;
        }

        /// <summary>
        /// The open page's texts, buttons in brackets and marked when they can't be clicked, then
        /// the log lines written since the last time.
        /// </summary>
        private static void Show()
        {
            ListMenuPage page = ListMenu.instance.selectedPage;
            output.WriteLine("== " + page.transform.parent.name + "/" + page.name);
            foreach (Transform item in Visible(Page()))
            {
                Button button = item.GetComponent<Button>();
                TextMeshProUGUI text = item.GetComponent<TextMeshProUGUI>();
                if (button) output.WriteLine("   [" + Caption(button) + "]" + (button.interactable ? "" : " (can't click)"));
                else if (text && text.text != "") output.WriteLine("   " + text.text);
            }
            foreach (string line in log.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries)) output.WriteLine("log: " + line.TrimEnd('\r'));
            log.GetStringBuilder().Clear();
        }
    }
}
