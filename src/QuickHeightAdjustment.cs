/*
 * BepInEx plugin entry point that binds the height settings, applies the game patches and builds a
 * wrist-menu page whose buttons change a requested offset. Each frame, Update does everything on
 * the main thread: it polls the config file, copies changed settings into Cfg, passes the request
 * and settings to HeightRig.Tick, and refreshes the readout label a few times a second. Button
 * handlers only change _requested and the label, and the rig follows on later frames. OnDestroy
 * gives the rig back.
 */
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Sodalite;
using Sodalite.Api;
using UnityEngine;

namespace Dravirix
{
    [BepInPlugin(Id, "QuickHeightAdjustment", "1.0.0")]
    [BepInDependency("nrgill28.Sodalite", BepInDependency.DependencyFlags.HardDependency)]
    [BepInProcess("h3vr.exe")]
    public class QuickHeightAdjustment : BaseUnityPlugin
    {
        public const string Id = "Dravirix.QuickHeightAdjustment";

        /// <summary>
        /// Set in Awake; static handlers use it to reach this instance's buttons.
        /// </summary>
        public static QuickHeightAdjustment Instance { get; private set; }

        public static string Name
        {
            get { return "QuickHeightAdjustment"; }
        }

        public static string Version
        {
            get { return "1.0.0"; }
        }

        internal static ManualLogSource Logger { get; private set; }

        // Config entries, bound in BindSettings.
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<float> _stepMeters;
        private static ConfigEntry<float> _minEyeHeight;
        private static ConfigEntry<float> _maxEyeHeight;
        private static ConfigEntry<float> _transitionSeconds;
        private static ConfigEntry<bool> _ceilingCheck;
        private static ConfigEntry<bool> _debugLog;

        /// <summary>
        /// Read by Update, RefreshLabels and LogDebug. Every field is false or 0 until the first
        /// RefreshSettings call in Awake.
        /// </summary>
        internal static HeightSettings Cfg;

        // The offset the player has asked for, in metres, before clamping to the
        // real height.
        private static float _requested = 0f;

        // Every readout label starts with this.
        private const string LabelPrefix = "Height ";

        // The wrist menu page and its buttons.
        private WristMenuSectionProxy _page;
        private WristMenuButton _readout;
        private WristMenuButton _increase;
        private WristMenuButton _decrease;
        private WristMenuButton _restore;

        // Config-file polling state. Polled rather than watched so everything
        // runs on the main thread, at the cost of up to a second of delay.
        private DateTime _configStamp = DateTime.MinValue;
        /// <summary>
        /// Unscaled times at which the next file poll and the next label refresh are due.
        /// </summary>
        private float _nextConfigCheck;
        private float _nextLabelRefresh;

        // Set by SettingChanged and by the file poll, consumed in Update so all
        // of the reading and clamping happens on the main thread.
        private static bool _settingsDirty = true;

        private void Awake()
        {
            Instance = this;
            Logger = base.Logger;

            // Settings are bound and copied into Cfg before anything else, because LogDebug and
            // every later step read Cfg.
            BindSettings();
            RefreshSettings();
            // Taking the current stamp here stops the first poll from reloading a file that was
            // just read.
            _configStamp = ReadConfigStamp();

            Config.SettingChanged += OnSettingChanged;

            try
            {
                // Patch failure is caught so the wrist page is still built and height changes
                // still move the rig.
                HeightPatches.Apply(new Harmony(Id));
            }
            catch (Exception e)
            {
                Logger.LogWarning("height reader patches not applied: " + e.Message);
            }

            try
            {
                BuildWristPage();
            }
            catch (Exception e)
            {
                Logger.LogWarning("wrist menu page not created: " + e.Message);
            }

            Logger.LogMessage("Hello, world! Sent from " + Id + " " + Version);
        }

        private void Update()
        {
            // Unscaled time keeps the poll and label timers running even when the game's time
            // scale is changed or zero.
            float now = Time.unscaledTime;

            PollConfigFile(now);

            if (_settingsDirty)
            {
                RefreshSettings();
            }

            // This is called every frame, even with no body, so the rig can follow body changes
            // and detach.
            HeightRig.Tick(
                Time.deltaTime,
                _requested,
                Cfg.Enabled,
                Cfg.MinEyeHeight,
                Cfg.MaxEyeHeight,
                Cfg.TransitionSeconds,
                Cfg.CeilingCheck);

            // The readout wants the *applied* height, which the rig only knows
            // once the body exists.
            if (HeightRig.Attached && now >= _nextLabelRefresh)
            {
                // Throttled to about three times a second while the eased height moves.
                _nextLabelRefresh = now + 0.3f;
                RefreshLabels();
            }
        }

        private void OnDestroy()
        {
            // Hands the rig back to the game when the plugin is destroyed.
            HeightRig.Detach();
        }

        private void BindSettings()
        {
            _enabled = Config.Bind(
                "General",
                "Enabled",
                true,
                "Master switch. Off restores your real height.");

            _stepMeters = Config.Bind(
                "Height",
                "StepMeters",
                0.2f,
                new ConfigDescription(
                    "Metres added or removed per button press.",
                    new AcceptableValueRange<float>(0.01f, 0.5f)));

            _minEyeHeight = Config.Bind(
                "Height",
                "MinEyeHeight",
                0.6f,
                new ConfigDescription(
                    "Lowest eye height above the floor, in metres.",
                    new AcceptableValueRange<float>(0.2f, 1.5f)));

            _maxEyeHeight = Config.Bind(
                "Height",
                "MaxEyeHeight",
                2.2f,
                new ConfigDescription(
                    "Highest eye height above the floor, in metres.",
                    new AcceptableValueRange<float>(1.2f, 10f)));

            _transitionSeconds = Config.Bind(
                "Height",
                "TransitionSeconds",
                0.16f,
                new ConfigDescription(
                    "Smooth time for a height change, in seconds. 0 = instant.",
                    new AcceptableValueRange<float>(0f, 1f)));

            _ceilingCheck = Config.Bind(
                "Height",
                "CeilingCheck",
                true,
                "Stop raising the eye when a ceiling is right above it.");

            _debugLog = Config.Bind(
                "Debug",
                "DebugLog",
                false,
                "Write height changes and rig attach/detach lines to the log.");
        }

        private void OnSettingChanged(object sender, EventArgs e)
        {
            // This only flags the change; the reading happens later in Update.
            _settingsDirty = true;
        }

        private void RefreshSettings()
        {
            Cfg.Enabled = _enabled.Value;
            Cfg.Step = Mathf.Clamp(_stepMeters.Value, 0.01f, 1f);
            Cfg.MinEyeHeight = Mathf.Max(0.1f, _minEyeHeight.Value);
            // Example: min 1.5 and max 1.2 give a max of 1.6, because the maximum is kept at least
            // 0.1 above the minimum, which itself never drops below 0.1.
            Cfg.MaxEyeHeight = Mathf.Max(Cfg.MinEyeHeight + 0.1f, _maxEyeHeight.Value);
            Cfg.TransitionSeconds = Mathf.Max(0f, _transitionSeconds.Value);
            Cfg.CeilingCheck = _ceilingCheck.Value;
            Cfg.DebugLog = _debugLog.Value;
            _settingsDirty = false;
            // The readout is refreshed at once, so OFF and limit changes show without waiting for
            // the label timer.
            RefreshLabels();
            LogDebug(string.Format(
                CultureInfo.InvariantCulture,
                "settings: enabled={0} step={1:0.###}m min={2:0.###}m max={3:0.###}m smooth={4:0.###}s ceiling={5}",
                Cfg.Enabled,
                Cfg.Step,
                Cfg.MinEyeHeight,
                Cfg.MaxEyeHeight,
                Cfg.TransitionSeconds,
                Cfg.CeilingCheck));
        }

        private DateTime ReadConfigStamp()
        {
            try
            {
                // A missing or unreadable file gives DateTime.MinValue.
                if (File.Exists(Config.ConfigFilePath))
                {
                    return File.GetLastWriteTimeUtc(Config.ConfigFilePath);
                }
            }
            catch (Exception)
            {
            }
            return DateTime.MinValue;
        }

        // Re-reads the config when the file on disk changes.
        private void PollConfigFile(float now)
        {
            // The file is checked at most once a second.
            if (now < _nextConfigCheck)
            {
                return;
            }
            _nextConfigCheck = now + 1f;

            try
            {
                var stamp = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
                // Any change of write time, earlier or later, counts as a change.
                if (stamp == _configStamp)
                {
                    return;
                }
                _configStamp = stamp;
                // Reload reads the file into the bound entries, and the flag makes Update copy
                // them into Cfg.
                Config.Reload();
                _settingsDirty = true;
                LogDebug("config file changed on disk, reloaded.");
            }
            catch (Exception e)
            {
                // Back off rather than logging every second.
                Logger.LogWarning("config poll failed: " + e.Message);
                _nextConfigCheck = now + 5f;
            }
        }

        private void BuildWristPage()
        {
            _page = WristMenuAPI.CreateSection("Height Adjust");

            // Readout, then the two directions, then back to default. The
            // readout text is overwritten in place by RefreshLabels.
            _readout = AddButton(LabelPrefix + "1.60 m", OnReadout);
            _increase = AddButton("Increase Height", OnIncrease);
            _decrease = AddButton("Decrease Height", OnDecrease);
            _restore = AddButton("Restore to Default", OnRestore);

            RefreshLabels();
        }

        // Registers a button and refreshes the labels when its instance is
        // created.
        private WristMenuButton AddButton(string text, ButtonClickEvent click)
        {
            var button = new WristMenuButton(text, click);
            button.OnCreate += (sender, instance) => RefreshLabels();
            _page.Buttons.Add(button);
            return button;
        }

        // --- wrist menu handlers ----------------------------------------------

        private static void OnReadout(object sender, ButtonClickEventArgs args)
        {
            RefreshLabels();
        }

        private static void OnIncrease(object sender, ButtonClickEventArgs args)
        {
            Nudge(1f);
        }

        private static void OnDecrease(object sender, ButtonClickEventArgs args)
        {
            Nudge(-1f);
        }

        private static void OnRestore(object sender, ButtonClickEventArgs args)
        {
            // Only the request is zeroed; Tick eases the rig back and then detaches it.
            SetRequest(0f, "restore");
        }

        // --- height requests --------------------------------------------------

        // direction is +1 to raise, -1 to lower.
        //
        // Until the body exists steps are bounded by HeightMath.RequestLimit;
        // after that, by the configured MinEyeHeight..MaxEyeHeight.
        private static void Nudge(float direction)
        {
            if (!Cfg.Enabled)
            {
                LogDebug("height " + (direction > 0f ? "increase" : "decrease") + " ignored: the master switch is off.");
                return;
            }

            // The step is at least 1 cm, so a press always asks for a visible change.
            float step = Mathf.Max(0.01f, Cfg.Step);
            float real = HeightRig.RealEyeHeight;

            float before = HeightMath.ClampOffset(_requested, real, Cfg.MinEyeHeight, Cfg.MaxEyeHeight);
            float next = HeightMath.Nudge(_requested, direction * step, real, Cfg.MinEyeHeight, Cfg.MaxEyeHeight);

            // Both values are compared after clamping. Example: with real 1.6, max 2.2 and request
            // 0.6, before is 0.6 and next is 0.8 clamped to 0.6, so the press is ignored and the
            // request is left as it is.
            if (Mathf.Abs(HeightMath.ClampOffset(next, real, Cfg.MinEyeHeight, Cfg.MaxEyeHeight) - before) < 0.0001f)
            {
                // Already at the edge: keep the label honest about why.
                RefreshLabels();
                LogDebug("height " + (direction > 0f ? "increase" : "decrease") + " ignored: already at the limit.");
                return;
            }

            // This stores the clamped result of HeightMath.Nudge, so an old request outside the
            // limits is replaced by one inside them.
            SetRequest(next, direction > 0f ? "increase" : "decrease");
        }

        private static void SetRequest(float value, string reason)
        {
            // The value is stored as given; Tick clamps it again against the real height every
            // frame.
            _requested = value;
            RefreshLabels();
            // The logged eye height comes from HeightRig.Current, which is the eased value at the
            // moment of the press, not the new target.
            LogDebug(string.Format(
                CultureInfo.InvariantCulture,
                "height {0}: offset {1:+0.00;-0.00;0.00} m -> eye {2:0.00} m (real {3:0.00} m){4}",
                reason,
                value,
                HeightRig.AppliedEyeHeight,
                HeightRig.RealEyeHeight,
                HeightRig.DescribeLimit()));
        }

        // Rewrites the readout label in place. Labels are kept short so they
        // fit the wrist menu.
        internal static void RefreshLabels()
        {
            var self = Instance;
            if (self == null || self._readout == null)
            {
                return;
            }

            if (!Cfg.Enabled)
            {
                self._readout.Text = LabelPrefix + "OFF";
                return;
            }

            if (!HeightRig.HasBody)
            {
                self._readout.Text = LabelPrefix + "--";
                return;
            }

            // Uses the eased offset, so the readout climbs or falls along with the transition.
            float eye = HeightMath.EyeHeight(HeightRig.RealEyeHeight, HeightRig.Current);
            // Heights of 10 m or more get one decimal to keep the label short: 12.34 shows as
            // 12.3, while 1.6 shows as 1.60.
            string height = eye >= 10f
                ? eye.ToString("0.0", CultureInfo.InvariantCulture)
                : eye.ToString("0.00", CultureInfo.InvariantCulture);

            string text = LabelPrefix + height + "m";
            // Only one suffix is shown, in the same priority order as HeightRig.DescribeLimit.
            if (HeightRig.Blocked)
            {
                text += " CEIL";
            }
            else if (HeightRig.AtMin)
            {
                text += " MIN";
            }
            else if (HeightRig.AtMax)
            {
                text += " MAX";
            }

            self._readout.Text = text;
        }

        internal static void LogDebug(string message)
        {
            // Cfg.DebugLog is false before the first RefreshSettings, so early calls write
            // nothing.
            if (!Cfg.DebugLog)
            {
                return;
            }
            if (Instance != null && Logger != null)
            {
                Logger.LogInfo(message);
            }
        }

        // Plain copies of the config, so Update does not read ConfigEntry.Value.
        internal struct HeightSettings
        {
            /// <summary>
            /// As filled by RefreshSettings: Step is kept at 0.01..1, MinEyeHeight at 0.1 or more,
            /// MaxEyeHeight at least 0.1 above it, and TransitionSeconds at 0 or more.
            /// </summary>
            public bool Enabled;
            public float Step;
            public float MinEyeHeight;
            public float MaxEyeHeight;
            public float TransitionSeconds;
            public bool CeilingCheck;
            public bool DebugLog;
        }
    }
}
