/*
 * A testing window for symptoms and the sanity meter. Create builds one persistent hidden object
 * carrying this component. Update polls F7 against the DebugKeys config entry, keeps the cursor
 * free while open, and every 0.5 s runs Refresh, which rebuilds the per-symptom status strings and
 * the Now page lines. OnGUI draws the window through DrawWindow, which only reads those cached
 * strings and switches between the tabs. SetOpen is the single place that changes the open state,
 * and it gives back the player's look input and cursor lock on close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Sanity.Symptoms;
using UnityEngine;
using UnityEngine.InputSystem;
using Cursor = UnityEngine.Cursor;
using FileInfo = System.IO.FileInfo;
using GUI = UnityEngine.GUI;
using GameObject = UnityEngine.GameObject;
using Mathf = UnityEngine.Mathf;
using Time = UnityEngine.Time;
using HideFlags = UnityEngine.HideFlags;
using Object = UnityEngine.Object;

namespace Sanity
{
    ///<summary>Debug window: one button per symptom, the meter, and the live state</summary>
    ///<remarks>
    ///  The window exists for testing: fire any symptom at any tier, force sanity to a value,
    ///  freeze it, pause everything, or ignore the checks.
    ///  F7 toggles it. Config off ([Debug] DebugKeys) disables F7 and closes an open window.
    ///</remarks>
    internal sealed class DebugMenu : MonoBehaviour
    {
        /// <summary>
        /// The size is fixed: OnGUI writes it back into the rect on every call, so GUILayout
        /// content cannot grow the window.
        /// </summary>
        const float Width = 460f;
        const float Height = 540f;
        /// <summary>
        /// Values for the Set sanity buttons; each label is the value formatted with "0".
        /// </summary>
        static readonly float[] SanityPresets = { 100f, 70f, 60f, 40f, 15f, 0f };
        /// <summary>
        /// Index 0 means "use the current tier". StrengthTier casts indices 1 to 3 straight to
        /// SanityTier, so this order must match the enum's numeric values.
        /// </summary>
        static readonly string[] StrengthNames = { "Current", "Uneasy", "Disturbed", "Breaking" };
        static readonly string[] Tabs = { "Now", "Symptoms", "Log", "Tools" };
        /// <summary>
        /// Parallel to LogKinds: the toolbar index picks the Kind string at the same position. Both
        /// arrays must keep the same length and order.
        /// </summary>
        static readonly string[] LogFilters = { "All", "Symptoms", "Chains", "Presence", "Meter", "Problems" };
        /// <summary>
        /// An empty kind means no filtering.
        /// </summary>
        static readonly string[] LogKinds = { "", "symptom", "chain", "presence", "meter", "problem" };

        bool open;
        /// <summary>
        /// True only when this menu set disableLookInput itself. On close the flag is cleared only
        /// then, so another system's lock is left alone.
        /// </summary>
        bool weDisabledLook;
        int strength;            // 0 = current sanity, otherwise override: Uneasy..Breaking
        int tab;
        int logFilter;
        Rect window;
        Vector2 scroll;
        /// <summary>
        /// Counts down in Update. Setting it to 0 forces a Refresh on the next frame the window is
        /// open.
        /// </summary>
        float statusTimer;
        /// <summary>
        /// Result text of the last button press, shown under the scroll view whenever no tooltip is
        /// active.
        /// </summary>
        string message = "";
        /// <summary>
        /// Full status per symptom, used as the hover tooltip. It is indexed like
        /// SanityDirector.Symptoms.
        /// </summary>
        string[] statuses = Array.Empty<string>();
        /// <summary>
        /// Status cut to 44 characters, drawn on the symptom's row.
        /// </summary>
        string[] statusesShort = Array.Empty<string>();
        // The Now page, rebuilt on the status timer rather than in every OnGUI call.
        // Lines starting with # are section headings.
        readonly List<string> nowLines = new List<string>();
        /// <summary>
        /// Built on the first open OnGUI call, where GUI.skin can be read. They are null before
        /// that, and DrawWindow uses them.
        /// </summary>
        GUIStyle small, heading;

        /// <summary>
        /// Static mirror of the instance's open flag, kept in step only by SetOpen.
        /// </summary>
        internal static bool IsOpen { get; private set; }

        ///<summary>Put the menu into the game</summary>
        internal static void Create()
        {
            // Each call adds another menu with its own F7 handling, so it is meant to be called
            // once.
            GameObject gameObject = new GameObject("Sanity.DebugMenu");
            // HideAndDontSave keeps the object out of the hierarchy and out of scene saves.
            // DontDestroyOnLoad keeps it alive across level loads.
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(gameObject);
            gameObject.AddComponent<DebugMenu>();
        }

        void Awake()
        {
            // Top-right corner: 20 px from the right edge and 40 px from the top.
            window = new Rect(Screen.width - Width - 20f, 40f, Width, Height);
        }

        void Update()
        {
            // The config toggle alone turns the key off, with no restart to disable F7.
            bool allowed = Plugin.DebugKeys.Value;
            // Keyboard.current is null when no keyboard is present, so the key check is skipped
            // then.
            if (allowed && Keyboard.current != null && Keyboard.current.f7Key.wasPressedThisFrame)
                SetOpen(!open);
            else if (open && !allowed)
                SetOpen(false);             // switching it off with the window open takes effect now
            // Everything below runs only while open. The cursor is otherwise left to the game.
            if (!open)
                return;

            // Using the menu can skew the meter and loot numbers, so the session is flagged.
            Reactions.NoteConfound("debug menu");

            // Keep the cursor free while the window is open.
            Cursor.lockState = CursorLockMode.None;
            // Set every frame, because the game can re-lock the cursor at any moment.
            Cursor.visible = true;

            // With deltaTime, Refresh runs about twice a second regardless of frame rate.
            statusTimer -= Time.deltaTime;
            if (statusTimer <= 0f)
            {
                statusTimer = 0.5f;             // states move on their own (cooldowns, armed, showing)
                Refresh();
            }
        }

        ///<summary>Rebuild what the screen shows: tab status lines and the Now page notes</summary>
        ///<remarks>Called 0.5 s apart and when the menu toggles, never per OnGUI.</remarks>
        void Refresh()
        {
            // Either can be null outside a game. Refresh then still fills the symptom statuses and
            // reports "Not in a game." on the Now page.
            GameNetworkManager manager = GameNetworkManager.Instance;
            var player = manager == null ? null : manager.localPlayerController;
            var symptoms = SanityDirector.Symptoms;
            // Only reallocate when the number of symptoms changes.
            if (statuses.Length != symptoms.Count)
            {
                // Both arrays are resized together so one index addresses the same symptom in
                // each.
                statuses = new string[symptoms.Count];
                statusesShort = new string[symptoms.Count];
            }
            for (int i = 0; i < symptoms.Count; i++)
            {
                var symptom = symptoms[i];
                string state;
                // The order decides which state wins. A symptom turned off in config reads "off in
                // config" even if it is still running, and running beats armed.
                if (!symptom.Enabled)
                    state = "off in config";
                else if (player == null || !SanityMeter.OnMoon)
                    state = "not on a moon";
                else if (symptom.RunningState(player).Length > 0)
                    state = "RUNNING: " + symptom.RunningState(player);
                else if (symptom is ArmedSymptom armed && armed.IsArmed)
                {
                    string holding = armed.HeldByNow;
                    // For example, ArmedFor 12.4 and WaitLimit 30 with nothing holding give "ARMED
                    // 12/30s; " followed by the moment status.
                    state = string.Format(CultureInfo.InvariantCulture, "ARMED {0:F0}/{1:F0}s{2}; {3}", armed.ArmedFor,
                        armed.WaitLimit, holding.Length > 0 ? ", held: " + holding : "", armed.MomentStatus(player));
                }
                else
                {
                    // An empty reason means nothing blocks a natural roll. The tier is then
                    // compared against MinTier to tell "ready" from "ready, needs X".
                    string cantBecause = SanityDirector.NaturalCantPlayReason(symptom, player);
                    state = cantBecause.Length > 0 ? "can't: " + cantBecause
                        : SanityMeter.Tier < symptom.MinTier ? string.Format(CultureInfo.InvariantCulture, "ready, needs {0}", symptom.MinTier)
                        : "ready";
                }
                // Recovery is a fraction. For example, 0.35 shows as "(recovery 35%)".
                statuses[i] = string.Format(CultureInfo.InvariantCulture, "{0} (recovery {1:F0}%)", state, symptom.Recovery * 100f);
                // Long states end in "~" at 44 characters; the full text stays in the tooltip.
                statusesShort[i] = Short(state, 44);
            }
            nowLines.Clear();
            // Without a local player, the Now page has just this line and BuildNow is not run.
            if (player == null)
            {
                nowLines.Add("Not in a game.");
                return;
            }
            BuildNow(player);
        }

        ///<summary>Fill <see cref="nowLines"/>; each page has its own heading, the rest are the lines. Runs off the debug timer and when the menu opens, not inside OnGUI.</summary>
        void BuildNow(GameNetcodeStuff.PlayerControllerB player)
        {
            // The relax suffix appears only while the director is relaxing, e.g. ", RELAX 12s".
            string relax = SanityDirector.Relaxing ? string.Format(CultureInfo.InvariantCulture, ", RELAX {0:F0}s", SanityDirector.RelaxLeft) : "";
            nowLines.Add("#Director");
            nowLines.Add(string.Format(CultureInfo.InvariantCulture, "chance {0:F3}/s, wave {1} x{2}, mood {3}{4}",
                SanityDirector.ChancePerSecond, Waves.High ? "high" : "low", Waves.Multiplier, DayMood.Name, relax));
            nowLines.Add(string.Format(CultureInfo.InvariantCulture, "last: {0}, {1} since something showed, quiet {2:F0}s",
                SanityDirector.LastSymptom, Ago(SanityDirector.SecondsSinceVisible), SanityDirector.QuietSeconds));
            string pending = Chains.PendingSummary;
            if (pending.Length > 0)
                nowLines.Add("chain coming: " + pending);
            // #Armed and showing
            nowLines.Add("#Armed and showing");
            {
            // Counts every line added under this heading. When it stays 0, a fallback line still
            // shows the Presence state.
            int shown = 0;
            foreach (var symptom in SanityDirector.Symptoms)
                if (symptom is ArmedSymptom armed && (armed.IsArmed || armed.IsShowing))
                {
                    string holding = armed.HeldByNow;
                    nowLines.Add(armed.IsArmed
                        ? string.Format(CultureInfo.InvariantCulture, "{0}: armed {1:F0}/{2:F0}s{3}. {4}", armed.Name, armed.ArmedFor,
                            armed.WaitLimit, holding.Length > 0 ? ", HELD by " + holding : "", armed.MomentStatus(player))
                        : armed.Name + ": showing. " + armed.MomentStatus(player));
                    shown++;
                }
            if (PresenceSymptom.Active)
            {
                nowLines.Add("Presence: " + PresenceSymptom.DebugState(player));
                nowLines.Add("  did: " + PresenceSymptom.LastNotes);
                shown++;
            }
            if (PhantomHitSymptom.DebugState.Length > 0)
            {
                nowLines.Add("Phantom hit: " + PhantomHitSymptom.DebugState);
                shown++;
            }
            // Skipped while Presence is active, which has its own lines above.
            if (PhantomAudio.IsPlaying && !PresenceSymptom.Active)
            {
                nowLines.Add("a phantom sound or steps is playing");
                shown++;
            }
            if (shown == 0)
                nowLines.Add("nothing armed or showing. Presence: " + PresenceSymptom.DebugState(player));
            }
            // #Meter
            nowLines.Add("#Meter");
            nowLines.Add(string.Format(CultureInfo.InvariantCulture, "inside {0:F2} outside {1:F2} night {2:F2} fear {3:F2} ship +{4:F2} /s",
                SanityMeter.PartInside, SanityMeter.PartOutside, SanityMeter.PartNight, SanityMeter.PartFear, SanityMeter.PartShip));
            nowLines.Add(SanityReliefs.DebugSummary);
            {
                // A negative distance is read as no teammate at all.
                string teammate = SanityMeter.NearestTeammateDistance < 0f ? "nobody"
                    : string.Format(CultureInfo.InvariantCulture, "{0:F0} m{1}", SanityMeter.NearestTeammateDistance,
                        SanityMeter.NearTeammate ? " (company)" : "");
                nowLines.Add(string.Format(CultureInfo.InvariantCulture, "nearest teammate {0}, lobby {1} (x{2:0.##}), loot today +{3:F1}",
                    teammate, SanityMeter.PlayersAtStart, SanityMeter.LobbyMultiplier, LootRecovery.GainedToday));
            }
            // #World and loaded
            nowLines.Add("#World and loaded");
            nowLines.Add(string.Format(CultureInfo.InvariantCulture, "{0} (out x{1:0.##} in x{2:0.##}), day x{3:0.##} long{4}, phantom loudness {5:0.##}x closer",
                Weather.Name, Weather.Outside, Weather.Inside, DayLength.Factor, DayLength.Measured ? "" : " (measuring)", PhantomAudio.Closer));
            nowLines.Add("mods seen: " + Telemetry.ModsSummary());
            // First match wins: telemetry off, then failed, then no file yet, then the file name
            // without its folder.
            string logState = !Plugin.TelemetryEnabled.Value ? "off"
                : Telemetry.Failed ? "FAILED (see BepInEx log)"
                : Telemetry.FilePath.Length == 0 ? "on (file starts at first landing)"
                : Path.GetFileName(Telemetry.FilePath);
            nowLines.Add("telemetry: " + logState);
            if (Diagnostics.LastProblem.Length > 0)
                nowLines.Add("problem seen: " + Diagnostics.LastProblem);
        }

        /// <summary>
        /// The only writer of open and IsOpen. Both the key, the config check and the toggles go
        /// through here.
        /// </summary>
        void SetOpen(bool value)
        {
            open = value;
            IsOpen = value;
            var player = LocalPlayer();
            if (open)
            {
                message = "";
                // Zero makes the next Update refresh at once, so the page is not half a second
                // stale.
                statusTimer = 0f;           // refresh right away
                // Stop the camera following the mouse, unless something else already did.
                if (player != null && !player.disableLookInput)
                {
                    // Recorded so closing re-enables look input only if this menu was the one that
                    // disabled it.
                    player.disableLookInput = true;
                    weDisabledLook = true;
                }
            }
            else
            {
                // Lock the cursor again only when no game menu needs it.
                if (player != null)
                {
                    // Cleared unconditionally so the next open decides ownership afresh.
                    if (weDisabledLook)
                        player.disableLookInput = false;
                    // Ownership of the look flag is given back with it.
                    weDisabledLook = false;
                    // The cursor stays free while the quick menu, terminal or a special menu is
                    // open, since those need it.
                    if (!player.quickMenuManager.isMenuOpen && !player.inTerminalMenu && !player.inSpecialMenu)
                    {
                        Cursor.lockState = CursorLockMode.Locked;
                        Cursor.visible = false;
                    }
                }
            }
        }

        void OnGUI()
        {
            if (!open)
                return;
            // Styles are created once, then reused.
            if (small == null)
            {
                small = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true, richText = false };
                small.margin = new RectOffset(2, 2, 0, 0);
                small.padding = new RectOffset(2, 2, 1, 1);
                heading = new GUIStyle(small) { fontStyle = FontStyle.Bold };
            }
            // The size is written back each call, so the layout cannot stretch the window. Only
            // the position from dragging survives.
            window.width = Width;
            window.height = Height;
            // GetInstanceID gives the window a stable id across frames. The returned rect carries
            // any drag.
            window = GUILayout.Window(GetInstanceID(), window, DrawWindow, "Sanity debug  (F7 closes)", GUILayout.Width(Width), GUILayout.Height(Height));
        }

        void DrawWindow(int id)
        {
            var player = LocalPlayer();
            var text = small;
            // Each active test switch appends a word, e.g. " FROZEN PAUSED".
            string flags = (SanityMeter.Frozen ? " FROZEN" : "") + (SanityDirector.Paused ? " PAUSED" : "") +
                           (SanityDirector.IgnoreConditions ? " NO-CHECKS" : "") + (SanityDirector.ChainsAlways ? " CHAINS-ALWAYS" : "");
            GUILayout.Label(string.Format(CultureInfo.InvariantCulture, "Sanity {0:F1} {1}   {2:+0.00;-0.00}/s   fear {3:F2}{4}",
                SanityMeter.Value, SanityMeter.Tier, SanityMeter.Rate, SanityMeter.Fear, flags), heading);

            // The tab index selects the page below. Any value past 2 falls to Tools.
            tab = GUILayout.Toolbar(tab, Tabs);
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(420f));
            switch (tab)
            {
                case 0: DrawNow(text); break;
                case 1: DrawSymptoms(player, text); break;
                case 2: DrawLog(text); break;
                default: DrawTools(text); break;
            }
            GUILayout.EndScrollView();

            // A hovered control's tooltip, such as a symptom's full status, replaces the message
            // for as long as it is hovered.
            string note = GUI.tooltip.Length > 0 ? GUI.tooltip : message;
            GUILayout.Label(note, text, GUILayout.Height(34f));
            // With no rectangle, the whole window acts as the drag handle.
            GUI.DragWindow();
        }

        void DrawNow(GUIStyle text)
        {
            // A leading "#" marks a heading. It is stripped and drawn in bold.
            foreach (string line in nowLines)
                if (line.StartsWith("#"))
                    GUILayout.Label(line.Substring(1), heading);
                else
                    GUILayout.Label(line, text);
        }

        void DrawSymptoms(GameNetcodeStuff.PlayerControllerB player, GUIStyle text)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Fire at:", text, GUILayout.Width(48f));
            // 0 fires at the current tier, other values at a forced tier; see StrengthTier.
            strength = GUILayout.Toolbar(strength, StrengthNames);
            GUILayout.EndHorizontal();
            GUILayout.Label("Tick = allowed naturally (saved). Button = fire / arm now. Hover a line for all of it.", text);
            var symptoms = SanityDirector.Symptoms;
            for (int i = 0; i < symptoms.Count; i++)
            {
                var symptom = symptoms[i];
                GUILayout.BeginHorizontal();
                // Symptoms without a config entry get no checkbox, so their row starts with the
                // button.
                if (symptom.EnabledEntry != null)
                {
                    bool was = symptom.EnabledEntry.Value;
                    bool on = GUILayout.Toggle(was, "", GUILayout.Width(16f));
                    if (on != was)
                    {
                        // This writes the config entry, so the change is saved. The status is
                        // refreshed at once.
                        symptom.EnabledEntry.Value = on;
                        statusTimer = 0f;       // refresh now
                    }
                }
                if (GUILayout.Button(symptom.Name, GUILayout.Width(112f)))
                {
                    // DebugFire's returned text becomes the message line under the list.
                    message = player == null ? "Not in a game." : SanityDirector.DebugFire(player, symptom, StrengthTier());
                    statusTimer = 0f;           // a started symptom shows "running" right away
                }
                // The bounds checks cover frames where the symptom count changed but Refresh has
                // not yet resized the arrays.
                string status = i < statuses.Length ? statuses[i] : "";
                GUILayout.Label(new GUIContent(i < statusesShort.Length ? statusesShort[i] : "", symptom.Name + ": " + status), text);
                GUILayout.EndHorizontal();
            }
        }

        void DrawLog(GUIStyle text)
        {
            GUILayout.BeginHorizontal();
            logFilter = GUILayout.Toolbar(logFilter, LogFilters);
            if (GUILayout.Button("Clear", GUILayout.Width(48f)))
                DebugLog.Clear();
            GUILayout.EndHorizontal();
            // logFilter comes from a toolbar over LogFilters, so it stays within LogKinds' range.
            string kind = LogKinds[logFilter];
            var entries = DebugLog.All;
            int shown = 0;
            // Walks backwards so the newest entry is drawn first.
            for (int e = entries.Count - 1; e >= 0; e--)
            {
                var entry = entries[e];
                // The Symptoms filter also lets chain entries through. Every other filter matches
                // its kind exactly.
                if (kind.Length > 0 && entry.Kind != kind && !(kind == "symptom" && entry.Kind == "chain"))
                    continue;
                // The age is right-aligned in 5 characters and the mark padded to 2. For example,
                // an entry 75 s old shows "1m".
                GUILayout.Label(string.Format(CultureInfo.InvariantCulture, "{0,5} {1,-2} {2}", Ago(Time.time - entry.At), entry.Mark, entry.Text), text);
                shown++;
            }
            if (shown == 0)
                GUILayout.Label("Nothing yet.", text);
            GUILayout.Label("> played   + armed   -> chained follow-up   x dropped/failed   . detail   ! problem", text);
        }

        ///<summary>Meter tools and config display toggles</summary>
        ///<remarks>
        ///  Preset SetSanity buttons, the test switches (freeze, pause, ignore gaps or conditions,
        ///  chains always), and display toggles: readout, presence and phantom loudness.
        ///</remarks>
        void DrawTools(GUIStyle text)
        {
            GUILayout.Label("Set sanity", heading);
            GUILayout.BeginHorizontal();
            // Each press sets the meter to that value and shows DebugSetSanity's reply as the
            // message.
            foreach (float preset in SanityPresets)
                if (GUILayout.Button(preset.ToString("0")))
                    message = SanityMeter.DebugSetSanity(preset);
            GUILayout.EndHorizontal();

            GUILayout.Label("Tests", heading);
            // Each switch is a static field passed by ref, so the change takes effect at once and
            // is also logged to telemetry.
            Toggle(ref SanityMeter.Frozen, "Freeze sanity", "sanity frozen", "sanity unfrozen");
            Toggle(ref SanityDirector.Paused, "Pause natural symptoms", "director paused", "director resumed");
            Toggle(ref SanityDirector.IgnoreGapsNatural, "Ignore gaps: natural rolls (recovery check, fear gap)", "gaps ignored (natural)", "gaps restored (natural)");
            Toggle(ref SanityDirector.IgnoreGapsForced, "Ignore gaps: F8 and buttons", "gaps ignored (forced)", "gaps restored (forced)");
            Toggle(ref SanityDirector.IgnoreConditions, "Ignore conditions: F8 and buttons skip every check (may look wrong)", "conditions ignored (forced)", "conditions restored (forced)");
            Toggle(ref SanityDirector.ChainsAlways, "Chains always follow (every link rolls in)", "chains always", "chains by chance");
            GUILayout.Label("Armed from a button: no 5 s gap or relax wait (tier still applies unless Ignore conditions).", text);

            GUILayout.Label("Display", heading);
            ConfigToggle(Plugin.ShowReadout, "On-screen readout");
            ConfigToggle(Plugin.ShowPresence, "Show the Presence (a red ball)");
            // Loudness is checked for null first, and the slider is drawn only when it is set.
            if (PhantomAudio.Loudness != null)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(string.Format(CultureInfo.InvariantCulture, "Phantom loudness {0:0.00}", PhantomAudio.Loudness.Value), text, GUILayout.Width(150f));
                // The slider spans 0.25 to 4.
                float value = GUILayout.HorizontalSlider(PhantomAudio.Loudness.Value, 0.25f, 4f);
                // Only a move larger than 0.049 is written, snapped to 0.1. For example, 1.3
                // dragged to 1.37 is stored as 1.4, while a drag to 1.33 writes nothing.
                if (Mathf.Abs(value - PhantomAudio.Loudness.Value) > 0.049f)
                    PhantomAudio.Loudness.Value = Mathf.Round(value * 10f) / 10f;   // snap to steps of 0.1
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// A telemetry event, 1 for on and 0 for off, is sent only when the box actually changes,
        /// not on every repaint.
        /// </summary>
        static void Toggle(ref bool value, string label, string on, string off)
        {
            bool now = GUILayout.Toggle(value, " " + label);
            if (now != value)
            {
                value = now;
                Telemetry.Event("DEBUG", now ? 1f : 0f, now ? on : off);
            }
        }

        /// <summary>
        /// Writes the config entry only on a change, so an unchanged box never touches the saved
        /// value.
        /// </summary>
        static void ConfigToggle(BepInEx.Configuration.ConfigEntry<bool> entry, string label)
        {
            bool now = GUILayout.Toggle(entry.Value, " " + label);
            if (now != entry.Value)
                entry.Value = now;
        }

        /// <summary>
        /// Strength 0 uses the live tier but turns Calm into Uneasy. For example, a calm meter
        /// fires at Uneasy, and strength 3 casts to (SanityTier)3.
        /// </summary>
        SanityTier StrengthTier() => strength > 0 ? (SanityTier)strength : (SanityMeter.Tier == SanityTier.Calm ? SanityTier.Uneasy : SanityMeter.Tier);

        /// <summary>
        /// The result never exceeds the given length. For example, a 50-character state with length
        /// 44 becomes its first 43 characters plus "~".
        /// </summary>
        static string Short(string value, int length) => value.Length > length ? value.Substring(0, length - 1) + "~" : value;

        /// <summary>
        /// Under a minute shows seconds, e.g. 30 gives "30s". Above that it shows minutes, e.g. 600
        /// gives "10m". Anything over 9000 s shows "-".
        /// </summary>
        static string Ago(float seconds) => seconds > 9000f ? "-" : seconds < 60f ? string.Format(CultureInfo.InvariantCulture, "{0:F0}s", seconds) : string.Format(CultureInfo.InvariantCulture, "{0:F0}m", seconds / 60f);

        /// <summary>
        /// Returns null when there is no network manager or no local player yet. Callers check for
        /// null before using it.
        /// </summary>
        static GameNetcodeStuff.PlayerControllerB LocalPlayer() => GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
    }
}
