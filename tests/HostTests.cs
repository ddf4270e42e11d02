/*
 * Checks what the self-hosting setup page shows when hosting cannot start. Setup clicks the
 * main-menu entry and returns the group of the page then on screen; Create clicks the start
 * button, runs one frame and returns the status text, and can be called again on the same page.
 * Each test begins with Play.Start, and the last one sets the plug-in's private phase and status
 * through Harmony's Traverse to call Message directly.
 */
using System;
using System.IO;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using SH;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        /// <summary>
        /// Opens the setup page from the main menu entry.
        /// </summary>
        private static Transform Setup()
        {
            Play.Click(ListMenu.instance.transform.Find("Main/Group/SelfHostingMenu"));
            return Play.Page();
        }

        private static string Create(Transform page)
        {
            Play.Click(page.Find("SelfHostingStart"));
            // The status is read after this frame, so it reflects anything the plug-in does in
            // Update after the click.
            Play.Frame();
            return Play.Text(page.Find("SelfHostingStatus"));
        }

        /// <summary>
        /// Hosting up to the LuxonServer check, in Russian: a missing server shows its IOException
        /// text as it is, a file of another hash the generic text, and each time the plug-in is
        /// back in Idle.
        /// </summary>
        [Fact]
        public void ServerCheckEndsInFailed()
        {
            Play.Start(true);
            Transform page = Setup();
            string folder = Path.Combine(Path.GetDirectoryName(typeof(SelfHosting).Assembly.Location), "luxon");
            string file = Path.Combine(folder, "luxon_server.exe");
            // The expected text is taken from the IOException that opening the absent file really
            // throws, so the test does not depend on the runtime's wording.
            IOException missing = Assert.ThrowsAny<IOException>(() => File.OpenRead(file));
            Assert.Equal(missing.Message, Create(page));
            Assert.True(page.Find("SelfHostingStart").gameObject.activeSelf);
            Assert.Equal("НАЗАД", Play.Text(page.Find("SelfHostingClose")));

            // A file with other contents moves the failure from a missing server to a hash that
            // does not match; finally deletes the folder again so the first case holds for later
            // runs.
            Directory.CreateDirectory(folder);
            try
            {
                File.WriteAllText(file, "not the server");
                Assert.Equal("Ошибка подключения. Подробности в журнале BepInEx.", Create(page));
                Assert.True(page.Find("SelfHostingStart").gameObject.activeSelf);
            }
            finally { Directory.Delete(folder, true); }
        }

        /// <summary>
        /// Each check before the server starts shows its own notice and leaves the plug-in Idle.
        /// </summary>
        [Fact]
        public void EachHostCheckShowsItsNotice()
        {
            Play.Start(false);
            Transform page = Setup();
            // Each condition is broken, checked and restored before the next, so every Create
            // stops at exactly one check.
            SteamWorld.LoggedOn = false;
            Assert.Equal("Start Steam and sign in first.", Create(page));
            SteamWorld.LoggedOn = true;
            // Connecting the game's own Photon client with local settings makes hosting refuse
            // with the main-menu notice; Disconnect clears it for the next check.
            PhotonNetwork.NetworkingClient.ConnectUsingSettings(SessionSettings.Local(40000));
            Assert.Equal("Return to the main menu and try again.", Create(page));
            PhotonNetwork.Disconnect();
            Play.GameLobby().IsActive = false;
            Assert.Equal("Enable the Steam overlay and restart the game.", Create(page));
            Play.GameLobby().IsActive = true;
            // An inactive lobby handler and a missing overlay give the same notice.
            SteamWorld.Overlay = false;
            Assert.Equal("Enable the Steam overlay and restart the game.", Create(page));
            SteamWorld.Overlay = true;
            // With all Steam checks passing, removing the RoundsWithFriends private room handler
            // leaves only the generic failure.
            UnityEngine.Object.Destroy(RWF.PrivateRoomHandler.instance.gameObject);
            Assert.Equal("Connection failed. Check Steam and the BepInEx log.", Create(page));
            Assert.True(page.Find("SelfHostingStart").gameObject.activeSelf);
        }

        /// <summary>
        /// Message() gives each phase its English line, and in the others turns the Russian
        /// notices into English by their fragments, anything else into the generic line.
        /// </summary>
        [Fact]
        public void MessageTurnsPhasesAndNoticesToEnglish()
        {
            Play.Start(false);
            // The plug-in is found by its GUID; Traverse reaches its private fields and its
            // private Message method.
            var plugin = Traverse.Create(Chainloader.PluginInfos["ixderix.rounds.selfhosting"].Instance);
            // Phase is a nested type, so its values are parsed from their names.
            Type phase = AccessTools.Inner(typeof(SelfHosting), "Phase");
            string Message(string step, string status)
            {
                plugin.Field("phase").SetValue(Enum.Parse(phase, step));
                plugin.Field("status").SetValue(status);
                return plugin.Method("Message").GetValue<string>();
            }
            Assert.Equal("Starting local server...", Message("Starting", ""));
            Assert.Equal("Creating private Steam lobby...", Message("Creating", ""));
            // While Linking, the status is ignored and the phase's own line is shown.
            Assert.Equal("Connecting via Steam...", Message("Linking", "Выйди в главное меню и запроси новое приглашение."));
            Assert.Equal("Connecting to RoundsWithFriends...", Message("Connecting", ""));
            Assert.Equal("Leaving the room...", Message("Leaving", ""));
            Assert.Equal("Enable the Steam overlay and restart the game.", Message("Playing", "Включи оверлей Steam для приглашений."));
            Assert.Equal("Start Steam and sign in first.", Message("Idle", "Запусти Steam и войди в аккаунт."));
            Assert.Equal("Return to the main menu and try again.", Message("Idle", "Выйди в главное меню и запроси новое приглашение."));
            Assert.Equal("Return to the main menu and try again.", Message("Idle", "Сначала выйди из текущей комнаты."));
            Assert.Equal("Connection failed. Check Steam and the BepInEx log.", Message("Idle", "Комната заполнена."));
            plugin.Field("phase").SetValue(Enum.Parse(phase, "Idle"));
        }
    }
}
