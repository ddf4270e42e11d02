/*
 * Adds a self-hosted private match to the game's menus by driving a phase machine from Idle
 * through Starting, Creating, Linking, Connecting and Playing, and back to Idle through Leaving. A
 * host starts a LocalServer, creates a private Steam lobby in the Created callback, links a
 * SteamRoom transport and then opens a PhotonSession. A guest enters at Linking when the patched
 * lobby-enter handler finds this mod's lobby data. Update advances the machine each frame through
 * Tick and sends any exception to Failed, which tears down through Leave and Finish. The static
 * Harmony prefixes read the shared state through the static instance and Busy.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace SH {
	[BepInPlugin("ixderix.rounds.selfhosting", "SelfHosting", "1.0.2")]
	[BepInDependency("ixderix.rounds.regionselector", BepInDependency.DependencyFlags.SoftDependency)]
	[BepInDependency("io.olavim.rounds.rwf", "2.2.2")]
	public class SelfHosting : BaseUnityPlugin {
		/// <summary>
		/// Tick moves forward through these phases in declaration order, and Leave can jump to
		/// Leaving from any phase except Idle. Finish is the only place that returns to Idle.
		/// </summary>
		enum Phase {Idle, Starting, Creating, Linking, Connecting, Playing, Leaving}
		Phase phase;
		static SelfHosting instance;
		Harmony hooks;
		LocalServer server;
		SteamRoom transport;
		PhotonSession session;
		/// <summary>
		/// Created once and reused, so each new lobby request rebinds the same Steam call result;
		/// OnDestroy disposes it.
		/// </summary>
		CallResult<LobbyCreated_t> creating;
		CSteamID lobby;
		Landfall.Network.ClientSteamLobby gameLobby;
		bool host, joining;
		/// <summary>
		/// Holds the region selector plugin only while Transition has disabled it, so that Finish
		/// can re-enable it.
		/// </summary>
		BaseUnityPlugin pausedRegions;
		/// <summary>
		/// The handler field is read with GetValue(null), so it is treated as static.
		/// </summary>
		static readonly FieldInfo SteamField = AccessTools.Field(typeof(NetworkConnectionHandler), "m_SteamLobby");
		static readonly MethodInfo SetCurrent = AccessTools.Method(typeof(Landfall.Network.ClientSteamLobby), "UpdateCurrentLobby");
		static readonly PropertyInfo IsOpen = AccessTools.Property(AccessTools.TypeByName("RWF.PrivateRoomHandler"), "IsOpen");
		/// <summary>
		/// True whenever a session is in any phase other than Idle, including Leaving; the Harmony
		/// prefixes use it to keep the game's own online flow out of the way.
		/// </summary>
		static bool Busy => instance && instance.phase != Phase.Idle;
		string room;
		string status = "";
		int port;
		/// <summary>
		/// deadline is the timeout for the current phase; notification is the time until which a
		/// Notify message overrides the default texts.
		/// </summary>
		float deadline, notification;
		ListMenuPage main, setup;
		Button launch, start, back;
		Transform onlineEntry;
		VerticalLayoutGroup mainLayout;
		RectOffset originalPadding;
		int groupSize;
		TextMeshProUGUI title, detail;
		ConfigEntry<bool> russian;
		bool useRussian, hasCyrillic;
		/// <summary>
		/// Takes over an existing lobby button while a session runs, saving its click event,
		/// caption, visibility and interactable state so that Restore can put the button back
		/// exactly.
		/// </summary>
		sealed class LobbyAction {
			internal readonly Button button;
			internal readonly TextMeshProUGUI label;
			readonly string original;
			readonly Button.ButtonClickedEvent clicks;
			readonly bool active, interactable;

			internal LobbyAction(Button item, UnityAction action) {
				button = item;
				label = Caption(button);
				original = label.text;
				clicks = button.onClick;
				active = button.gameObject.activeSelf;
				interactable = button.interactable;
				// Swapping in a fresh event keeps the button's own handlers from firing alongside
				// the new action.
				button.onClick = new Button.ButtonClickedEvent();
				button.onClick.AddListener(action);
			}

			internal void Restore() {
				if (!button) return;
				button.onClick = clicks;
				button.interactable = interactable;
				if (label) label.text = original;
				button.gameObject.SetActive(active);
			}
		}
		LobbyAction invite, exit;
		ListMenuPage lobbyPage;
		ListMenuButton lobbyFirst;
		TextMeshProUGUI sessionText;
		float nextPing;
		int ping;

		/// <summary>
		/// Each prefix is registered with Priority.First, so it runs before prefixes of the same
		/// priority and can skip the original method by returning false.
		/// </summary>
		void Awake() {
			instance = this;
			hooks = new Harmony("ixderix.rounds.selfhosting");
			Patch(typeof(Landfall.Network.ClientSteamLobby), "OnLobbyEnter", "EnterLobby");
			Patch(typeof(Landfall.Network.ClientSteamLobby), "OnLobbyJoinRequest", "CanTakeInvite");
			Patch(typeof(NetworkConnectionHandler), "NetworkRestart", "Restarting");
			Patch(typeof(NetworkConnectionHandler), "OnJoinRoomFailed", "OrdinaryOnline");
			Logger.LogInfo("Private Steam hosting enabled. Up to 8 PCs including host.");
		}

		void Patch(Type type, string method, string prefix) {
			var p = new HarmonyMethod(typeof(SelfHosting), prefix) {priority = Priority.First};
			hooks.Patch(AccessTools.Method(type, method), prefix: p);
		}

		/// <summary>
		/// Returning false while Busy skips the game's own room-join failure handling for the
		/// self-hosted room.
		/// </summary>
		static bool OrdinaryOnline() {
			return !Busy;
		}

		/// <summary>
		/// Refuses a Steam invite while a session is active, so the current lobby is not replaced.
		/// </summary>
		static bool CanTakeInvite() {
			if (!Busy) return true;
			instance.Notify("Выйди из текущей комнаты и прими приглашение ещё раз.");
			return false;
		}

		/// <summary>
		/// When Leave itself calls NetworkRestart, the phase is already Leaving, so this
		/// Leave(false) returns at once instead of recursing.
		/// </summary>
		static void Restarting() {
			if (Busy) instance.Leave(false);
		}

		/// <summary>
		/// Returning true lets the game handle the lobby as usual. That happens when the plugin is
		/// gone, when the second argument is true, when the enter failed, or when the lobby has no
		/// self-hosting data key.
		/// </summary>
		static bool EnterLobby(Landfall.Network.ClientSteamLobby __instance, LobbyEnter_t __0, bool __1) {
			if (!instance || __1 || __0.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess) return true;
			var id = new CSteamID(__0.m_ulSteamIDLobby);
			string data = SteamMatchmaking.GetLobbyData(id, LobbyRules.Key);
			if (string.IsNullOrEmpty(data)) return true;
			// A repeated enter event for the lobby already in use is swallowed without restarting
			// anything.
			if (Busy && instance.lobby == id) return false;
			var owner = SteamMatchmaking.GetLobbyOwner(id);
			// An invalid entry, or one that arrives while already busy or connected to Photon,
			// leaves the Steam lobby at once rather than half-joining.
			if (!LobbyRules.Valid(data, owner.m_SteamID) || Busy || PhotonNetwork.InRoom || PhotonNetwork.IsConnected) {
				SteamMatchmaking.LeaveLobby(id);
				instance.Notify("Выйди в главное меню и запроси новое приглашение.");
				return false;
			}
			instance.host = false;
			instance.gameLobby = __instance;
			instance.lobby = id;
			try {
				// The data uses the layout written by LobbyRules.Encode and is split on slashes:
				// "x/27015/abc" gives port 27015 and room "abc". A bad number or a missing part
				// throws, and Failed shows the generic message.
				var parts = data.Split('/');
				instance.port = int.Parse(parts[1]);
				instance.room = parts[2];
				instance.BeginLink(owner);
			} catch (Exception exception) {
				instance.Failed(exception);
			}
			return false;
		}

		/// <summary>
		/// Sets the phase, its status text and a timeout counted from now. On the first step out of
		/// Idle it also disables the region selector plugin and hides its toolbar and panel
		/// objects.
		/// </summary>
		void Transition(Phase step, string text, float timeout) {
			PluginInfo region;
			if (phase == Phase.Idle && Chainloader.PluginInfos.TryGetValue("ixderix.rounds.regionselector", out region) && region.Instance && region.Instance.enabled) {
				pausedRegions = region.Instance;
				pausedRegions.enabled = false;
				foreach (var name in new[] {"RegionSelectorToolbar", "RegionSelectorPanel"}) {
					var part = GameObject.Find(name);
					if (part) part.SetActive(false);
				}
			}
			phase = step;
			status = text;
			deadline = Time.realtimeSinceStartup + timeout;
		}

		/// <summary>
		/// Each precondition that fails shows a notice and returns without changing phase. Only
		/// after all checks pass does the host start the local server and enter Starting with a
		/// ten-second limit.
		/// </summary>
		void Host() {
			if (Busy) return;
			try {
				if (!SteamManager.Initialized || !SteamUser.BLoggedOn()) { Notify("Запусти Steam и войди в аккаунт."); return; }
				if (PhotonNetwork.IsConnected || PhotonNetwork.InRoom) { Notify("Сначала выйди из текущей комнаты."); return; }
				gameLobby = SteamField.GetValue(null) as Landfall.Network.ClientSteamLobby;
				if (gameLobby == null || !gameLobby.IsActive || !SteamUtils.IsOverlayEnabled()) { Notify("Включи оверлей Steam и перезапусти игру."); return; }
				PhotonSession.RoomUI();
				host = true;
				// A fresh GUID in "N" form gives a 32-hex-digit room name, and Tick later checks
				// the joined room against it.
				room = Guid.NewGuid().ToString("N");
				Transition(Phase.Starting, "Запускаем сервер на этом ПК…", 10);
				server = new LocalServer(Path.GetDirectoryName(Info.Location));
				port = server.Port;
			} catch (Exception exception) { Failed(exception); }
		}

		/// <summary>
		/// Steam may answer after the user cancelled. In that case any lobby that was created
		/// successfully is left at once rather than kept.
		/// </summary>
		void Created(LobbyCreated_t result, bool failed) {
			if (phase != Phase.Creating) {
				if (!failed && result.m_eResult == EResult.k_EResultOK) SteamMatchmaking.LeaveLobby(new CSteamID(result.m_ulSteamIDLobby));
				return;
			}
			try {
				if (failed || result.m_eResult != EResult.k_EResultOK) throw new IOException("Steam не создал лобби. " + result.m_eResult);
				lobby = new CSteamID(result.m_ulSteamIDLobby);
				// The lobby stays unjoinable until Tick has confirmed the Photon room and
				// published the connection data.
				SteamMatchmaking.SetLobbyJoinable(lobby, false);
				BeginLink(SteamUser.GetSteamID());
			} catch (Exception exception) { Failed(exception); }
		}

		/// <summary>
		/// Shared by host and guest. It makes the new lobby the game's current lobby through
		/// reflection, then builds the transport toward the lobby owner on the agreed port.
		/// </summary>
		void BeginLink(CSteamID owner) {
			Transition(Phase.Linking, "Устанавливаем соединение через Steam…", 32);
			SetCurrent.Invoke(gameLobby, new object[] {lobby});
			transport = new SteamRoom(lobby, owner, port, host);
		}

		void Invite() {
			if (phase != Phase.Playing || !host) return;
			if (SteamUtils.IsOverlayEnabled()) SteamFriends.ActivateGameOverlayInviteDialog(lobby);
			else Notify("Включи оверлей Steam для приглашений.");
		}

		/// <summary>
		/// Any exception from the phase machine or the menu drawing ends the session through
		/// Failed, instead of leaving it in a half-built state.
		/// </summary>
		void Update() {
			try {
				if (phase != Phase.Idle) Tick();
				DrawMenu();
			} catch (Exception exception) {
				Failed(exception);
			}
		}

		void Tick() {
			// While leaving, the code only waits until Photon disconnects or the six-second limit
			// passes, then finishes.
			if (phase == Phase.Leaving) {
				if (!PhotonNetwork.IsConnected || Time.realtimeSinceStartup > deadline) Finish();
				return;
			}
			// Every phase except Playing has a deadline; Playing is set with a zero timeout, which
			// is never checked.
			if (phase != Phase.Playing && Time.realtimeSinceStartup > deadline) throw new IOException("Время ожидания истекло. Проверь подключение к Steam.");
			if (server != null && server.Exited) throw new IOException("Локальный сервер остановлен.");
			// Tick polls the server each frame; once it reports ready, Tick asks Steam for a
			// private lobby of 8 members, and Created continues from there.
			if (phase == Phase.Starting && server.Ready) {
				Transition(Phase.Creating, "Создаём закрытое лобби Steam…", 20);
				if (creating == null) creating = CallResult<LobbyCreated_t>.Create(Created);
				creating.Set(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypePrivate, LobbyRules.Limit));
			}
			if (transport == null) return;
			// Before the Photon session exists, the transport ticks with no route.
			transport.Tick(session == null ? null : session.Route);
			if (phase == Phase.Linking && transport.Connected) {
				Transition(Phase.Connecting, "Подключаем RoundsWithFriends…", 32);
				joining = true;
				session = new PhotonSession(port, room, host);
			}
			if (session == null) return;
			session.Tick();
			if (phase == Phase.Connecting && PhotonNetwork.InRoom) {
				// Joining any room other than the expected name with eight slots is treated as a
				// failure.
				if (PhotonNetwork.CurrentRoom.Name != room || PhotonNetwork.CurrentRoom.MaxPlayers != LobbyRules.Limit) throw new IOException("Сервер вернул другую комнату.");
				// Only the host publishes the encoded lobby data and opens the lobby for joins, so
				// invited guests can read the port and room in EnterLobby.
				if (host) {
					string setup = LobbyRules.Encode(SteamUser.GetSteamID().m_SteamID, port, room);
					if (!SteamMatchmaking.SetLobbyData(lobby, LobbyRules.Key, setup) || !SteamMatchmaking.SetLobbyJoinable(lobby, true)) throw new IOException("Steam не открыл приглашения.");
				}
				Transition(Phase.Playing, "", 0);
				Logger.LogInfo(host ? "Private room ready" : "Joined the host via Steam");
			}
			// Losing the Photon room during play starts a normal leave with a network restart.
			if (phase == Phase.Playing && !PhotonNetwork.InRoom) Leave(true);
		}

		/// <summary>
		/// The message overrides the default texts for seven seconds.
		/// </summary>
		void Notify(string msg) {
			status = msg;
			notification = Time.realtimeSinceStartup + 7;
		}

		/// <summary>
		/// IOException messages are the user-facing texts thrown in this class and are shown as
		/// they are; any other exception shows a generic message and is only logged.
		/// </summary>
		void Failed(Exception e) {
			Logger.LogWarning(e);
			string text = e is IOException ? e.Message : "Ошибка подключения. Подробности в журнале BepInEx.";
			// Leave runs first because its Transition overwrites status; Notify afterwards keeps
			// the error text visible.
			Leave(true);
			Notify(text);
		}

		/// <summary>
		/// Tears down the transport, the Steam lobby and the server in that order, logging but not
		/// rethrowing errors from each one. Repeated calls during Leaving or Idle do nothing.
		/// </summary>
		void Leave(bool restart) {
			if (phase == Phase.Leaving || phase == Phase.Idle) return;
			// joining records whether a Photon session was started. Without one there is nothing
			// to wait for, so Finish runs at once.
			bool rwf = joining;
			joining = false;
			Transition(Phase.Leaving, "Выходим из комнаты…", 6);
			try { if (transport != null) transport.Dispose(); } catch (Exception e) { Logger.LogWarning(e.Message); }
			transport = null;
			try {
				if (lobby != CSteamID.Nil && SteamManager.Initialized) {
					SteamMatchmaking.LeaveLobby(lobby);
					if (gameLobby != null && gameLobby.CurrentLobby == lobby) SetCurrent.Invoke(gameLobby, new object[] {CSteamID.Nil});
				}
			} catch (Exception e) { Logger.LogWarning(e.Message); }
			lobby = CSteamID.Nil;
			try { if (server != null) server.Dispose(); } catch (Exception e) { Logger.LogWarning(e.Message); }
			server = null;
			if (!rwf) { Finish(); return; }
			// When a Photon session exists, the phase stays Leaving and Tick calls Finish after
			// Photon disconnects or the timeout passes.
			if (restart && NetworkConnectionHandler.instance) NetworkConnectionHandler.instance.NetworkRestart();
		}

		/// <summary>
		/// Restores the borrowed lobby buttons, disposes the Photon session, re-enables the region
		/// selector and resets all per-session state to Idle.
		/// </summary>
		void Finish() {
			RestoreLobby();
			if (session != null) session.Dispose();
			if (pausedRegions) pausedRegions.enabled = true;
			pausedRegions = null;
			session = null;
			host = false;
			gameLobby = null;
			room = null;
			phase = Phase.Idle;
			// A status set by Notify survives Finish until its seven seconds end.
			if (Time.realtimeSinceStartup >= notification) status = "";
		}

		void OnApplicationQuit() {
			Leave(false);
		}

		/// <summary>
		/// Finish is called directly because Leave may have left the phase at Leaving, and no
		/// further Update will complete it.
		/// </summary>
		void OnDestroy() {
			Leave(false);
			Finish();
			if (creating != null) creating.Dispose();
			if (hooks != null) hooks.UnpatchSelf();
			if (mainLayout && originalPadding != null) mainLayout.padding = originalPadding;
			if (launch) Destroy(launch.gameObject);
			if (setup) Destroy(setup.gameObject);
			instance = null;
		}

		string Local(string ru, string en) {
			return useRussian ? ru : en;
		}

		static TextMeshProUGUI Caption(Button button) {
			return button.GetComponentInChildren<TextMeshProUGUI>(true);
		}

		/// <summary>
		/// Clones a menu button with a fresh click event, so the source button's handlers are not
		/// copied onto it.
		/// </summary>
		static Button MenuButton(Button source, Transform parent, string name, UnityAction click) {
			var added = Instantiate(source, parent, false);
			added.name = name;
			added.onClick = new Button.ButtonClickedEvent();
			added.onClick.AddListener(click);
			var text = Caption(added);
			text.fontStyle = FontStyles.Normal;
			text.raycastTarget = true;
			return added;
		}

		/// <summary>
		/// Clones the button's caption as a non-clickable text line with a fixed 1800-wide layout
		/// size and the given font size and height.
		/// </summary>
		static TextMeshProUGUI Line(Button source, Transform parent, string name, float size, float height) {
			var added = Instantiate(Caption(source), parent, false);
			added.name = name;
			added.text = "";
			added.raycastTarget = false;
			added.fontStyle = FontStyles.Normal;
			added.enableAutoSizing = false;
			added.fontSize = size;
			added.alignment = TextAlignmentOptions.Center;
			added.rectTransform.sizeDelta = new Vector2(1800, height);
			var element = added.gameObject.AddComponent<LayoutElement>();
			element.minHeight = element.preferredHeight = height;
			element.minWidth = element.preferredWidth = 1800;
			return added;
		}

		/// <summary>
		/// Clears any old notice so the setup page opens with the default hint and the start button
		/// selected.
		/// </summary>
		void OpenSetup() {
			if (Busy) return;
			status = "";
			notification = 0;
			start.gameObject.SetActive(true);
			setup.firstSelected = start.GetComponent<ListMenuButton>();
			setup.Open();
		}

		void CancelSetup() {
			if (Busy) Leave(true);
		}

		/// <summary>
		/// Called once, when the main page is first seen. It inserts the launch entry after the
		/// Online button and builds the setup page from clones of that button.
		/// </summary>
		void Build(ListMenuPage page, Button online) {
			main = page;
			var parent = online.transform.parent;
			launch = MenuButton(online, parent, "SelfHostingMenu", OpenSetup);
			onlineEntry = online.transform;
			var add = launch.gameObject.AddComponent<LayoutElement>();
			add.preferredHeight = add.minHeight = 72;
			launch.GetComponent<ListMenuButton>().setBarHeight = 72;
			mainLayout = parent.GetComponent<VerticalLayoutGroup>();
			originalPadding = mainLayout.padding;
			// The top padding grows by the launch entry's 72-unit height; OnDestroy restores the
			// saved padding.
			mainLayout.padding = new RectOffset(originalPadding.left, originalPadding.right, originalPadding.top + 72, originalPadding.bottom);
			PlaceEntry();
			var panel = new GameObject("SelfHostingSetup", typeof(RectTransform));
			panel.transform.SetParent(main.transform.parent, false);
			var group = new GameObject("Group", typeof(RectTransform));
			// The group starts inactive.
			group.SetActive(false);
			group.transform.SetParent(panel.transform, false);
			var rect = group.GetComponent<RectTransform>();
			rect.sizeDelta = new Vector2(2050, 500);
			var layout = group.AddComponent<VerticalLayoutGroup>();
			layout.childAlignment = TextAnchor.MiddleCenter;
			layout.childControlWidth = true;
			layout.childControlHeight = true;
			layout.childForceExpandWidth = true;
			layout.childForceExpandHeight = false;
			title = Line(online, rect, "Heading", 76, 105);
			detail = Line(online, rect, "SelfHostingStatus", 34, 86);
			detail.color = new Color(0.65f, 0.92f, 0.89f);
			start = MenuButton(online, rect, "SelfHostingStart", Host);
			back = MenuButton(online, rect, "SelfHostingClose", delegate { CancelSetup(); main.Open(); });
			foreach (var part in new[] {start, back}) {
				var element = part.gameObject.AddComponent<LayoutElement>();
				element.minHeight = element.preferredHeight = main.barHeight;
			}
			// The GoBack component returns to the main page and also cancels any running session.
			var goBack = group.AddComponent<GoBack>();
			goBack.target = main;
			goBack.goBackEvent = new UnityEvent();
			goBack.goBackEvent.AddListener(CancelSetup);
			setup = panel.AddComponent<ListMenuPage>();
			setup.barHeight = main.barHeight;
			setup.firstSelected = start.GetComponent<ListMenuButton>();
			PluginInfo rounds;
			if (Chainloader.PluginInfos.TryGetValue("ixderix.rounds.roundsru", out rounds) && rounds.Instance) rounds.Instance.Config.TryGetEntry("Language", "Russian", out russian);
			// Russian text is used only if the button font has a Cyrillic glyph, or if a fallback
			// font has both tested letters.
			hasCyrillic = Caption(online).font.HasCharacter('Я') || TMP_Settings.fallbackFontAssets.Exists(f => f && f.HasCharacter('Я') && f.HasCharacter('й'));
			Translate();
		}

		/// <summary>
		/// Records the child count so that DrawMenu can re-place the entry when other entries are
		/// added. Both branches put the entry directly after Online: with launch at index 0 and
		/// Online at 2, launch moves to 2 and Online shifts to 1.
		/// </summary>
		void PlaceEntry() {
			var item = launch.transform;
			groupSize = item.parent.childCount;
			int existing = onlineEntry.GetSiblingIndex();
			item.SetSiblingIndex(item.GetSiblingIndex() < existing ? existing : existing + 1);
		}

		void Translate() {
			// Russian is used when the glyphs exist and the language setting is either absent or
			// true.
			useRussian = hasCyrillic && (russian == null || russian.Value);
			Caption(launch).text = title.text = Local("СВОЙ СЕРВЕР", "SELF HOSTING");
			Caption(start).text = Local("СОЗДАТЬ КОМНАТУ STEAM", "CREATE STEAM ROOM");
		}

		/// <summary>
		/// The status strings are Russian, so the English text comes from the phase, or else from
		/// fixed fragments of the status. Unknown messages fall back to a generic
		/// connection-failure line.
		/// </summary>
		string Message() {
			if (useRussian) return status;
			switch (phase) {
				case Phase.Starting: return "Starting local server...";
				case Phase.Creating: return "Creating private Steam lobby...";
				case Phase.Linking: return "Connecting via Steam...";
				case Phase.Connecting: return "Connecting to RoundsWithFriends...";
				case Phase.Leaving: return "Leaving the room...";
			}
			if (status.Contains("оверлей")) return "Enable the Steam overlay and restart the game.";
			if (status.StartsWith("Запусти Steam")) return "Start Steam and sign in first.";
			if (status.Contains("Выйди") || status.Contains("выйди")) return "Return to the main menu and try again.";
			return "Connection failed. Check Steam and the BepInEx log.";
		}

		/// <summary>
		/// Runs every frame, so the UI is built lazily once the main page named "Main" with
		/// Group/Online appears.
		/// </summary>
		void DrawMenu() {
			var menu = ListMenu.instance;
			if (!menu) return;
			DrawLobby();
			if (!launch) {
				var page = menu.selectedPage;
				if (!page || page.name != "Main") return;
				var original = page.transform.Find("Group/Online");
				if (!original) return;
				Build(page, original.GetComponent<Button>());
			}
			// Another mod adding entries changes the child count, which re-places the launch
			// entry.
			if (menu.selectedPage == main && onlineEntry && groupSize != onlineEntry.parent.childCount) PlaceEntry();
			if (useRussian != (hasCyrillic && (russian == null || russian.Value))) Translate();
			// A guest who accepts an invite from the main menu reaches Linking there, so the setup
			// page is opened to show progress.
			if (phase == Phase.Linking && menu.selectedPage == main) setup.Open();
			if (menu.selectedPage == setup) {
				bool idle = phase == Phase.Idle;
				// The start button is shown only when Idle; when it hides, the selection moves to
				// back so that the keyboard focus stays on a visible button.
				if (start.gameObject.activeSelf != idle) {
					start.gameObject.SetActive(idle);
					setup.firstSelected = (idle ? start : back).GetComponent<ListMenuButton>();
					menu.SelectButton(setup.firstSelected);
				}
				back.interactable = phase != Phase.Leaving;
				Caption(back).text = idle ? Local("НАЗАД", "BACK") : Local("ОТМЕНА", "CANCEL");
				// The default hint shows only while Idle and no notice is active; otherwise the
				// phase or error message from Message() is shown.
				detail.text = idle && Time.realtimeSinceStartup >= notification ? Local("До 8 игроков. Мод SelfHosting нужен всем.", "Up to 8 players. Everyone needs SelfHosting.") : Message();
			}
		}
		/// <summary>
		/// Takes over the private room page once it is open during a session, then refreshes its
		/// buttons and session line every frame.
		/// </summary>
		void DrawLobby() {
			if (phase != Phase.Playing && phase != Phase.Connecting && phase != Phase.Leaving) return;
			if (!lobbyPage) {
				if (phase == Phase.Leaving) return;
				var roomHandler = (Component)PhotonSession.RoomUI();
				if (!(bool)IsOpen.GetValue(roomHandler, null)) return;
				var group = roomHandler.transform.Find("Main/Group");
				if (!group) return;
				var button = group.Find("Invite");
				var close = group.Find("Back");
				if (!button || !close) return;
				var page = group.GetComponentInParent<ListMenuPage>();
				if (!page) return;
				lobbyPage = page;
				lobbyFirst = page.firstSelected;
				// Invite now opens the Steam invite dialog, and Back leaves the session with a
				// network restart; RestoreLobby undoes both.
				invite = new LobbyAction(button.GetComponent<Button>(), Invite);
				exit = new LobbyAction(close.GetComponent<Button>(), delegate { Leave(true); });
				sessionText = Line(invite.button, group, "SelfHostingSession", 32, 50);
				sessionText.color = new Color(0.65f, 0.92f, 0.89f);
				// Taking the invite button's sibling index puts the session line just above it.
				sessionText.transform.SetSiblingIndex(button.GetSiblingIndex());
				nextPing = 0;
				var current = ListMenu.instance.selectedButton;
				// Re-selecting the current button through ListMenu keeps the menu's selection in
				// step with the event system after the layout changed.
				if (current && current.transform.parent == group && EventSystem.current && EventSystem.current.currentSelectedGameObject == current.gameObject) ListMenu.instance.SelectButton(current);
			}
			if (!sessionText || !sessionText.gameObject.activeInHierarchy) return;
			bool live = phase == Phase.Playing;
			var room = PhotonNetwork.CurrentRoom;
			int players = room != null ? room.PlayerCount : 0;
			invite.button.gameObject.SetActive(host);
			// Only the host sees the invite button, and it is clickable only while Playing with
			// fewer than eight players.
			invite.button.interactable = host && live && players < LobbyRules.Limit;
			invite.label.text = Local("ПРИГЛАСИТЬ В STEAM", "INVITE VIA STEAM");
			exit.label.text = live ? Local("ВЫЙТИ ИЗ КОМНАТЫ", "LEAVE ROOM") : Local("ОТМЕНА", "CANCEL");
			exit.button.interactable = phase != Phase.Leaving;
			// With invite disabled, focus falls back to the exit button so that the menu never
			// rests on a dead entry.
			lobbyPage.firstSelected = invite.button.interactable ? lobbyFirst : exit.button.GetComponent<ListMenuButton>();
			if (!invite.button.interactable && ListMenu.instance.selectedButton == lobbyFirst && exit.button.interactable) ListMenu.instance.SelectButton(lobbyPage.firstSelected);
			if (live && (Time.realtimeSinceStartup >= notification || status == "")) {
				// The ping is sampled at most once a second.
				if (Time.realtimeSinceStartup >= nextPing) {
					ping = PhotonNetwork.GetPing();
					nextPing = Time.realtimeSinceStartup + 1;
				}
				// For a host with 3 players and a 45 ms ping, the English text reads "HOST    /
				// 3 / 8    /    45 ms".
				sessionText.text = (host ? Local("СВОЙ СЕРВЕР", "HOST") : "STEAM") + "    /    " + players + " / 8    /    " + ping + Local(" мс", " ms");
			} else sessionText.text = Message();
		}

		/// <summary>
		/// Puts the borrowed buttons and first selection back, and drops every reference so that
		/// the next session hooks the page again.
		/// </summary>
		void RestoreLobby() {
			if (invite != null) invite.Restore();
			if (exit != null) exit.Restore();
			if (lobbyPage) lobbyPage.firstSelected = lobbyFirst;
			if (sessionText) {
				// Destroy takes effect only at the end of the frame, so the line is hidden first
				// to keep it from drawing for that frame.
				sessionText.gameObject.SetActive(false);
				Destroy(sessionText.gameObject);
			}
			lobbyPage = null;
			lobbyFirst = null;
			invite = exit = null;
			sessionText = null;
		}
	}
}
