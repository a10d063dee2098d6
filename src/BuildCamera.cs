/*
 * Detaches Valheim's main camera from the local player while a building tool is equipped, pins the
 * body where it stood and flies the camera inside a sphere around it. Build raycasts are
 * lengthened to match. Tick runs toggle input, motion and the multi-build queue once per frame,
 * from the plugin's Update or from a Player.Update prefix, whichever comes first; GameCamera
 * patches then reapply the stored pose. Multi-build places a grid of the selected piece by
 * repeatedly calling the game's own UpdatePlacement while patches feed it a chosen cell, input and
 * ghost transform. StartCamera saves camera and reach values that StopCamera restores, and every
 * exception goes through Fail, which keeps the plugin off until the report key reloads it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ValheimBuildCamera
{
    /// <summary>
    /// DefaultExecutionOrder(1000) makes Unity run this behaviour's Update and LateUpdate after
    /// scripts with a lower order value, including default-order ones, so its pose writes land late
    /// in the frame.
    /// </summary>
    [BepInPlugin(PluginId, "Valheim Build Camera", PluginVersion)]
    [BepInProcess("valheim.exe")]
    [DefaultExecutionOrder(1000)]
    public sealed class BuildCamera : BaseUnityPlugin
    {
        /// <summary>
        /// Reflected private Player fields used by the multi-build code; ConfigureGrid throws if
        /// any is null, which aborts hook installation in Awake and leaves the plugin inactive.
        /// </summary>
        private static readonly FieldInfo GridGhostField = AccessTools.Field(typeof(Player), "m_placementGhost");
        private static readonly FieldInfo GridStatusField = AccessTools.Field(typeof(Player), "m_placementStatus");
        private static readonly FieldInfo GridLastUseField = AccessTools.Field(typeof(Player), "m_lastToolUseTime");
        private static readonly FieldInfo GridPressedField = AccessTools.Field(typeof(Player), "m_placePressedTime");
        private static readonly FieldInfo GridBlockRemoveField = AccessTools.Field(typeof(Player), "m_blockRemove");
        private static readonly FieldInfo GridRemovePressedField = AccessTools.Field(typeof(Player), "m_removePressedTime");
        /// <summary>
        /// Delegates bound once to the private ghost and placement updates, so BeginGrid and
        /// TickGridQueue can call them directly without reflecting each time.
        /// </summary>
        private static readonly Action<Player, bool> GridUpdateGhost = AccessTools.MethodDelegate<Action<Player, bool>>(AccessTools.Method(typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) }));
        private static readonly Action<Player, bool, float> GridUpdatePlacement = AccessTools.MethodDelegate<Action<Player, bool, float>>(AccessTools.Method(typeof(Player), "UpdatePlacement", new[] { typeof(bool), typeof(float) }));
        /// <summary>
        /// Title colour for the multi-build panels; GridInk below is their body text colour.
        /// </summary>
        private static readonly Color GridGold = new Color(.89f, .77f, .53f);
        private static readonly Color GridInk = new Color(.95f, .93f, .86f);
        public const string PluginId = "valheim.buildcamera";
        public const string PluginVersion = "0.1.45";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy; every static patch reads it and returns to stock
        /// behaviour when it is null or the component has been destroyed.
        /// </summary>
        internal static BuildCamera Instance;

        /// <summary>
        /// Frame number of the last Tick, letting the Player.Update prefix and Update share one run
        /// per frame.
        /// </summary>
        private int _tickFrame = -1;
        private string _lastExit = "Not activated yet";
        /// <summary>
        /// Depth of CheckPlacementGhostVSPlayers calls for the local player while active; the
        /// GetCharactersInRange prefix widens its radius only while this is above zero.
        /// </summary>
        internal static int CollisionQueries;

        private ConfigEntry<bool> _dismantleWarning;
        private DismantlePreview _dismantlePreview;
        private ConfigEntry<bool> _placementWarning;
        /// <summary>
        /// Unscaled time of the next circlet light update, throttled to every 0.25 s; StopCamera
        /// sets it to 0 so the next session updates at once.
        /// </summary>
        private float _nextCircletCheck;
        /// <summary>
        /// Set once the preview throws; only the assignment in UpdateDismantlePreview sets it, so
        /// the preview stays off for the rest of the plugin's lifetime while the camera keeps
        /// working.
        /// </summary>
        private bool _previewFailed;

        private ConfigEntry<bool> _enabled, _controllerToggle, _hidePlayer, _showIndicator, _exitOnDamage;
        private ConfigEntry<KeyboardShortcut> _toggleKey, _resetKey, _reportKey;
        private ConfigEntry<float> _speed, _fastMultiplier, _radius, _reach, _rangeMultiplier, _startPitch, _startFov;
        /// <summary>
        /// Debounces keyboard and stick-chord toggles across frames; Tick steps it every frame it
        /// runs, even on idle ones.
        /// </summary>
        private readonly CameraToggleInput _toggleInput = new CameraToggleInput();
        private Harmony _harmony;
        /// <summary>
        /// _ready is set only after all hooks install; _failed latches after an error; _chordHeld
        /// is true while both stick buttons are down and the chord may toggle.
        /// </summary>
        private bool _ready, _active, _failed, _chordHeld;
        private Player _player;
        private GameCamera _gameCamera;
        private Camera _camera, _skyCamera;
        /// <summary>
        /// _bodyOrigin is the body position at entry: the anchor KeepBodyAtAnchor holds the body to
        /// and, raised 1 m, the centre of the camera sphere. The _saved fields are restored on
        /// exit.
        /// </summary>
        private Vector3 _position, _bodyOrigin, _savedCameraPosition;
        private Quaternion _savedCameraRotation, _rotation;
        /// <summary>
        /// _appliedReach is the reach written into m_maxPlaceDistance at entry; StopCamera restores
        /// _savedReach only if the player's value still matches it.
        /// </summary>
        private float _yaw, _pitch, _fov, _savedFov, _savedSkyFov, _savedNearClip, _savedReach, _appliedReach;
        /// <summary>
        /// _suppressUntil is the unscaled time before which body input and camera movement are held
        /// back, normally 0.2 s after entering, resetting or a user-initiated exit.
        /// </summary>
        private float _suppressUntil, _nextRendererScan, _activeNearClip;
        private string _indicatorText;
        private GUIStyle _indicatorStyle;

        [HarmonyPatch(typeof(Player), "Update")]
        private static class BeforePlayerUpdate
        {
            /// <summary>
            /// Running Tick before Player.Update means _active, _chordHeld and _suppressUntil are
            /// current before the player reads its input this frame; _tickFrame stops the plugin's
            /// own Update from running it again.
            /// </summary>
            private static void Prefix(Player __instance)
            {
                var plugin = Instance;
                if (plugin && plugin.IsLocal(__instance)) plugin.Tick();
            }
        }

        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        private static class DetachedCameraLateUpdate
        {
            /// <summary>
            /// Reapplies the pose after GameCamera.LateUpdate so any camera movement made by that
            /// method this frame is overwritten; only the camera captured at StartCamera is
            /// touched.
            /// </summary>
            private static void Postfix(GameCamera __instance)
            {
                var plugin = Instance;
                if (!plugin || !plugin.Active || __instance != plugin._gameCamera) return;
                try { plugin.ApplyPose(); }
                catch (Exception error) { plugin.Fail(error); }
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
        private static class DetachedCamera
        {
            /// <summary>
            /// Returning false skips the stock UpdateCamera for the captured camera. If ApplyPose
            /// throws, Fail restores the camera and true lets the stock update run in that same
            /// frame.
            /// </summary>
            private static bool Prefix(GameCamera __instance)
            {
                var plugin = Instance;
                if (!plugin || !plugin.Active || __instance != plugin._gameCamera) return true;
                try
                {
                    plugin.ApplyPose();
                    return false;
                }
                catch (Exception error) { plugin.Fail(error); return true; }
            }
        }


        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class KeepBodyStill
        {
            /// <summary>
            /// Zeroes every movement and action flag while ControlsOwned is true, which covers the
            /// active camera, a held stick chord and the short suppression window after toggling.
            /// StopMovement is called only while actually active.
            /// </summary>
            private static void Prefix(Player __instance,
                ref Vector3 movedir,
                ref bool attack,
                ref bool attackHold,
                ref bool secondaryAttack,
                ref bool secondaryAttackHold,
                ref bool block,
                ref bool blockHold,
                ref bool jump,
                ref bool crouch,
                ref bool run,
                ref bool autoRun,
                ref bool dodge)
            {
                var plugin = Instance;
                if (!plugin || !plugin.ControlsOwned(__instance)) return;

                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = false;
                jump = crouch = run = autoRun = dodge = false;
                __instance.m_autoRun = false;
                if (plugin._active) __instance.StopMovement();
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetMouseLook))]
        private static class KeepBodyLook
        {
            /// <summary>
            /// Skipping SetMouseLook keeps the body's facing fixed while mouse and stick turn the
            /// free camera instead.
            /// </summary>
            private static bool Prefix(Player __instance)
            {
                var plugin = Instance;
                return !plugin || !plugin.ControlsOwned(__instance);
            }
        }


        [HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
        private static class ProtectToggleAndDialogs
        {
            /// <summary>
            /// Per-thread re-entrancy flag: if a TakeInput call happens while the postfix is
            /// evaluating, the nested postfix returns at once; the finally block clears the flag
            /// even when evaluation throws.
            /// </summary>
            [ThreadStatic]
            private static bool _insideTakeInputPostfix;

            /// <summary>
            /// Can only force the result to false, never true, so a denial from the game or another
            /// patch always stands.
            /// </summary>
            private static void EvaluateInput(Player player, ref bool result)
            {
                var plugin = Instance;
                if (!plugin || !plugin.HooksEnabled || !plugin.IsLocal(player)) return;

                // Entering or leaving the camera can occur in a frame that also
                // carries the old gamepad stick chord or dialog state. Never let
                // that same input make the body act.
                if (plugin._chordHeld || Time.unscaledTime < plugin._suppressUntil ||
                    (plugin._active && (plugin.GridCapturing || UnifiedPopup.IsVisible() || IsGamePausedSafe()))) result = false;
            }

            /// <summary>
            /// Postfix on the already computed result, so the stock logic runs first and this can
            /// only narrow it.
            /// </summary>
            private static void Postfix(Player __instance, ref bool __result)
            {
                if (_insideTakeInputPostfix) return;
                _insideTakeInputPostfix = true;
                try { EvaluateInput(__instance, ref __result); }
                finally { _insideTakeInputPostfix = false; }
            }
        }

        // While the local camera is active or its stick chord is held, never
        // allow a Guardian Power to start.
        [HarmonyPatch(typeof(Player), nameof(Player.StartGuardianPower))]
        private static class ProtectGuardianPowerChord
        {
            /// <summary>
            /// Skipping StartGuardianPower while active or while the chord is held stops the stick
            /// chord from also firing the power; outside the plugin's scope the original runs.
            /// </summary>
            private static bool Prefix(Player __instance)
            {
                var plugin = Instance;
                if (!plugin || !plugin.HooksEnabled || !plugin.IsLocal(__instance)) return true;
                return !plugin._active && !plugin._chordHeld;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.CheckPlacementGhostVSPlayers))]
        private static class PlacementCollisionScope
        {
            /// <summary>
            /// __state records whether this call raised the counter, so the finalizer lowers it
            /// only for calls that raised it.
            /// </summary>
            private static void Prefix(Player __instance, out bool __state)
            {
                var plugin = Instance;
                __state = plugin && plugin.Active && plugin.IsLocal(__instance);
                if (__state) CollisionQueries++;
            }

            /// <summary>
            /// Finalizers run even when the original throws; returning __exception passes it on
            /// unchanged, and Math.Max keeps the counter from going below zero.
            /// </summary>
            private static Exception Finalizer(Exception __exception, bool __state)
            {
                if (__state) CollisionQueries = Math.Max(0, CollisionQueries - 1);
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Player), "PieceRayTest")]
        private static class ExtendFreeCameraPlacementRay
        {
            /// <summary>
            /// PieceRayTest gets both rewrites: the lengthened build ray first, then the
            /// Transform.forward replacement used for multi-build aiming.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                return RewriteGridAimRay(RewriteBuildRay(instructions));
            }
        }

        /// <summary>
        /// Copying, removing and repair hover each cast their own build ray, so each gets the same
        /// distance rewrite as placement.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.CopyPiece))]
        private static class ExtendFreeCameraCopyRay
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                return RewriteBuildRay(instructions);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        private static class ExtendFreeCameraRemoveRay
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                return RewriteBuildRay(instructions);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdateWearNTearHover))]
        private static class ExtendFreeCameraRepairRay
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                return RewriteBuildRay(instructions);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.GetCharactersInRange))]
        private static class PreservePlacementCollisionCoverage
        {
            /// <summary>
            /// Widens the search to cover the long reach. With reach 50 m, radius becomes
            /// max(radius, max(60, 80)) = 80 m, so a stock radius of 10 m becomes 80 m; the radius
            /// is never reduced.
            /// </summary>
            private static void Prefix(ref float radius)
            {
                var plugin = Instance;
                if (CollisionQueries > 0 && plugin && plugin.Active)
                    radius = Mathf.Max(radius, Mathf.Max(60f, plugin._appliedReach + 30f));
            }
        }

        /// <summary>
        /// isActiveAndEnabled turns false when Unity disables the component, so every patch steps
        /// aside without unpatching.
        /// </summary>
        internal bool HooksEnabled => _ready && !_failed && isActiveAndEnabled;
        internal bool Active => HooksEnabled && _active;
        /// <summary>
        /// The base value times the multiplier. With defaults, 25 x 2 gives 50 m. The 8 m and 5 m
        /// arguments are the lowest base values, as in the settings' ranges.
        /// </summary>
        private float EffectiveCameraRadius => CameraMath.FreeCameraRange(_radius.Value, 8f, _rangeMultiplier.Value);
        /// <summary>
        /// Same calculation for build reach; 5 m matches the BuildReach setting's minimum.
        /// </summary>
        private float EffectiveBuildReach => CameraMath.FreeCameraRange(_reach.Value, 5f, _rangeMultiplier.Value);

        internal bool IsLocal(Player player) { return player && player == Player.m_localPlayer; }
        /// <summary>
        /// True while active, while the stick chord is held, or during the suppression window, so
        /// the frames around a toggle also keep the body still.
        /// </summary>
        internal bool ControlsOwned(Player player) { return HooksEnabled && IsLocal(player) && (_active || _chordHeld || Time.unscaledTime < _suppressUntil); }

        /// <summary>
        /// Binds every setting, then installs hooks. Validation and field checks run before
        /// PatchAll, so a missing game method leaves the game unpatched; a failure after patching
        /// is undone by UnpatchAll. A diagnostics file is written either way.
        /// </summary>
        private void Awake()
        {
            // Batch mode has no camera to drive. Returning before Instance is set and before
            // patching leaves _ready false, so Tick returns at once.
            if (Application.isBatchMode) return;
            Instance = this;
            _enabled = Config.Bind("General", "Enabled", true, "Enable the build camera on this client.");
            _toggleKey = Config.Bind("Controls", "ToggleKey", new KeyboardShortcut(KeyCode.F6), "Enter/leave build camera with a hammer or another building tool equipped.");
            _resetKey = Config.Bind("Controls", "ResetViewKey", new KeyboardShortcut(KeyCode.F7), "Reset the active camera to its initial angled view.");
            _reportKey = Config.Bind("Controls", "ReloadAndReportKey", new KeyboardShortcut(KeyCode.F10), "Write camera diagnostics, exit camera mode, and reload configuration. Separate from Larger HUD's F8.");
            _controllerToggle = Config.Bind("Controls", "ControllerStickToggle", true, "Press both stick buttons together to enter/leave. A building tool is needed to enter, but not to leave. Release both before toggling again.");
            _hidePlayer = Config.Bind("View", "HideLocalPlayer", true, "Hide your character's renderers on your own screen while active. Your body remains in the world.");
            _showIndicator = Config.Bind("View", "ShowIndicator", true, "Small top-centre reminder while the build camera is active.");
            _exitOnDamage = Config.Bind("Safety", "ExitOnDamage", true, "Exit immediately when the physical player takes damage. Set false only if you deliberately want environmental damage to be tolerated; death still exits.");
            _placementWarning = Config.Bind("Safety", "PlacementSupportPreview", true, "Show a small support estimate for the placement ghost while build camera is active.");
            _dismantleWarning = Config.Bind("Safety", "DismantleCollapsePreview", true,
                "While build camera is active, aim at a removable piece to preview additional support collapses. Orange target, red affected pieces, estimated count. Read-only and bounded; unsupported or oversized scans show unavailable. Set false to disable.");
            _speed = FloatSetting("Camera", "MoveSpeed", 6f, 1f, 15f, "Camera movement in metres per second.");
            _fastMultiplier = FloatSetting("Camera", "FastMultiplier", 2f, 1f, 3f, "Hold your Run control for faster camera movement.");
            _radius = FloatSetting("Camera", "CameraRadius", 25f, 8f, 25f,
                "Base camera radius in metres, multiplied by FreeCameraRangeMultiplier. Default 25 x 2 = 50 metres around the stationary body. Existing base settings are retained.");
            _reach = FloatSetting("Building", "BuildReach", 25f, 5f, 25f,
                "Base reach from your character's eyes, multiplied by FreeCameraRangeMultiplier only while free camera is active. Default 25 x 2 = 50 metres. Normal player reach is restored on exit; native building rules still apply.");
            _rangeMultiplier = FloatSetting("Camera", "FreeCameraRangeMultiplier", 2f, 1f, 2f,
                "Multiply both base camera radius and active build reach. New default 2 doubles existing settings without repeatedly changing the saved base values. Set 1 for the previous range. Does not affect normal player building reach.");
            _startPitch = FloatSetting("View", "StartingPitch", 50f, 20f, 75f,
                "Downward angle when entering/resetting the camera. Mouse/right stick can adjust it afterward.");
            _startFov = FloatSetting("View", "FieldOfView", 45f, 25f, 75f,
                "Starting perspective field of view. Page Up/Down zoom while active; mouse wheel keeps rotating pieces.");
            try
            {
                // Stick input is prepared before validation; its warnings go to the plugin log.
                StickInput.Initialize(typeof(ZInput), message => Logger.LogWarning(message));
                ValidateHooks();
                ConfigureGrid();
                ClearBuildingView.Initialize(this);
                _harmony = new Harmony(PluginId);
                _harmony.PatchAll(typeof(BuildCamera).Assembly);
                _ready = true;
                RefreshIndicatorText();
                Logger.LogInfo("Build Camera " + PluginVersion + " loaded. F6 toggle; F7 reset; F10 report/reload.");
            }
            catch (Exception error)
            {
                _ready = false;
                _failed = true;
                if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
                Logger.LogError("Build Camera could not install its game hooks and remains inactive. " + error);
            }
            WriteDiagnostics("Startup");
        }

        /// <summary>
        /// Attaches the allowed range to the config entry. Where values are read, the same default
        /// and bounds are passed to CameraMath.Clamp as well.
        /// </summary>
        private ConfigEntry<float> FloatSetting(string section, string key, float value, float min, float max, string text)
        {
            return Config.Bind(section, key, value, new ConfigDescription(text, new AcceptableValueRange<float>(min, max)));
        }

        private void Update()
        {
            Tick();
        }

        // Largest Build Catalog can replace Player.TakeInput before the normal
        // Postfix-based input path. Tick is also called from a prioritized
        // Player.Update hook, and only the first call per frame runs.
        internal void Tick()
        {
            // Also covers a failed Awake: _ready stays false there, so neither caller ever runs
            // the body.
            if (!_ready || !isActiveAndEnabled || _tickFrame == Time.frameCount) return;
            _tickFrame = Time.frameCount;
            try
            {
                // The report key is checked before the _failed test and clears _failed, so it is
                // the way back after Fail: it stops the camera, reloads settings and refreshes the
                // indicator text.
                if (Application.isFocused && _reportKey.Value.IsDown())
                {
                    WriteDiagnostics("F10 before reload");
                    StopCamera("Configuration reload", false);
                    ResetInput();
                    Config.Reload();
                    RefreshIndicatorText();
                    _failed = false;
                    Notify("Build camera settings reloaded; diagnostic report saved.");
                    return;
                }
                // After Fail the camera stays off, but the report key above still works.
                if (_failed) return;

                if (!_enabled.Value)
                {
                    StopCamera("Disabled in configuration", false);
                    ResetInput();
                    return;
                }

                var local = Player.m_localPlayer;
                // No local player or input system, for example during logout or loading: leave the
                // camera and drop pending toggles.
                if (!local || ZInput.instance == null)
                {
                    StopCamera("Player/input changed", false);
                    ResetInput();
                    return;
                }
                // Losing focus only clears input state; the camera stays active so the view holds
                // when the window regains focus.
                if (!Application.isFocused)
                {
                    ResetInput();
                    return;
                }

                bool keyboardDown = _toggleKey.Value.IsDown();
                bool leftDown = false;
                bool rightDown = false;
                if (_controllerToggle.Value) ReadControllerSticks(out leftDown, out rightDown);
                // Idle fast path while inactive with nothing pressed: menu state is not polled and
                // the chord flag is cleared, but the debounce still advances with a real frame
                // delta.
                if (!_active && !keyboardDown && !_toggleInput.HasPendingKeyboard && !leftDown && !rightDown)
                {
                    // Keep the debounce window measurable on still frames
                    // without polling menu state while the camera is inactive.
                    _toggleInput.Step(Time.frameCount, false, false, false, false, false, Time.unscaledDeltaTime);
                    _chordHeld = false;
                    return;
                }
                // Checked only past the fast path, because the menu probes touch many game
                // singletons.
                bool blocked = MenuBlocksCamera();
                // The final argument is true whenever active, so leaving through the chord does
                // not need a building tool; entering does.
                bool launcherEligible = CameraMath.ControllerToggleEligible(
                    _controllerToggle.Value, true, blocked, _active, _active || HasBuildingTool(local));
                _chordHeld = launcherEligible && leftDown && rightDown;
                // Keyboard toggles are accepted while active even behind a menu, so the camera can
                // always be left; entering needs no blocking menu.
                if (_toggleInput.Step(Time.frameCount, keyboardDown, _active || !blocked, leftDown, rightDown,
                    launcherEligible, Time.unscaledDeltaTime))
                {
                    // Returning right after a toggle keeps that frame's input from also moving the
                    // camera or driving the queue.
                    if (_active) StopCamera("Toggled off");
                    else if (!blocked) StartCamera(local);
                    return;
                }
                if (!_active) return;

                // Checked every frame, so teleport, death, mounting or a camera swap ends the
                // session before any pose is written.
                string invalid = InvalidActiveReason();
                if (invalid != null) { StopCamera(invalid); return; }
                KeepBodyAtAnchor();
                TickGridInput(blocked);
                // While the grid menu is open, or in the frame grid input was taken, only the pose
                // is kept; Escape, reset, movement and the queue wait until the next frame.
                if (_gridMenu) { ApplyPose(); return; }
                if (_gridInputFrame == Time.frameCount)
                {
                    ApplyPose();
                    return;
                }
                // Escape ends the session here; its exit sets a 0.2 s suppression window in
                // StopCamera.
                if (ZInput.GetKeyDown(KeyCode.Escape, true)) { StopCamera("Escape"); return; }
                if (_resetKey.Value.IsDown() && !blocked)
                {
                    ResetView();
                    // The reset press gets the same 0.2 s input suppression as toggling, so held
                    // movement keys do not nudge the fresh view.
                    _suppressUntil = Time.unscaledTime + 0.2f;
                }
                // Movement first, then pose, then the queue, so a queued placement runs against
                // this frame's camera pose.
                if (!blocked && !_chordHeld && Time.unscaledTime >= _suppressUntil) MoveCamera();
                ApplyPose();
                if (!blocked && !_chordHeld && Time.unscaledTime >= _suppressUntil) TickGridQueue();
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// Order matters: validity, anchor and pose first; then the light and the previews, which
        /// aim through the camera; pose again; then the preview draw and UI. Renderers are
        /// rescanned every 0.25 s rather than every frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!_active) return;
            try
            {
                // Rumble is stopped every late frame while active, and again in each ApplyPose.
                BuildCameraRumble.Stop();
                string invalid = InvalidActiveReason();
                if (invalid != null) { StopCamera(invalid); return; }
                KeepBodyAtAnchor();
                ApplyPose();
                if (Time.unscaledTime >= _nextCircletCheck)
                {
                    CircletCameraLight.Update(_player, _camera);
                    _nextCircletCheck = Time.unscaledTime + .25f;
                }
                UpdateDismantlePreview();
                UpdateGridPreview();
                UpdateGridCamera();
                ApplyPose();
                DrawGridPreview();
                UpdateGridUI();
                if (!_hidePlayer.Value) RestoreRenderers();
                else if (Time.unscaledTime >= _nextRendererScan) { HideRenderers(); _nextRendererScan = Time.unscaledTime + .25f; }
            }
            catch (Exception error) { Fail(error); }
        }

        /// <summary>
        /// Clears both previews while multi-build or its menu is on, when both warnings are off,
        /// behind a menu or without focus. The preview is created lazily, and an exception turns it
        /// off for good without leaving the camera.
        /// </summary>
        private void UpdateDismantlePreview()
        {
            if (_previewFailed) return;
            if (_gridEnabled || _gridMenu || ((!_dismantleWarning.Value && !_placementWarning.Value) || MenuBlocksCamera() || !Application.isFocused))
            {
                if (_dismantlePreview != null) { _dismantlePreview.Clear(); _dismantlePreview.TickPlacement(_player, false); }
                return;
            }
            try
            {
                if (_dismantlePreview == null) _dismantlePreview = new DismantlePreview();
                // Uses the same lengthened ray distance as the patched build rays, so the collapse
                // preview aims at the piece removal would hit.
                if (_dismantleWarning.Value) _dismantlePreview.Tick(_player, _camera, PlacementRayDistance(_player));
                else _dismantlePreview.Clear();
                _dismantlePreview.TickPlacement(_player, _placementWarning.Value);
            }
            catch (Exception error)
            {
                _previewFailed = true;
                Logger.LogWarning("Dismantle preview unavailable; camera remains active. " + error);
            }
        }

        /// <summary>
        /// Unity calls this after cameras render; the world overlay is drawn only while active and
        /// not behind a menu.
        /// </summary>
        private void OnRenderObject()
        {
            if (Active && !MenuBlocksCamera() && _dismantlePreview != null) _dismantlePreview.DrawWorld(_camera);
        }

        /// <summary>
        /// Only the right-hand item counts; an item is a building tool when its shared data has a
        /// piece table flag set.
        /// </summary>
        private static bool HasBuildingTool(Player player)
        {
            return IsBuildTool(player.RightItem);
        }

        private static bool IsBuildTool(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_buildPieces;
        }

        /// <summary>
        /// Combines the game's bound stick buttons with the Input System gamepad; if the Input
        /// System throws, the ZInput readings stand.
        /// </summary>
        private static void ReadControllerSticks(out bool left, out bool right)
        {
            left = ZInput.GetButton("JoyLStick");
            right = ZInput.GetButton("JoyRStick");
            try
            {
                Gamepad gamepad = Gamepad.current;
                if (gamepad == null) return;
                left |= gamepad.leftStickButton.isPressed;
                right |= gamepad.rightStickButton.isPressed;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Any of chat, console, text input, inventory, menu, store, map, text viewer, popup, piece
        /// selection, radial menu, barber or pause blocks the camera. A NullReferenceException from
        /// a half-built UI counts as blocked.
        /// </summary>
        internal static bool MenuBlocksCamera()
        {
            try
            {
                return (Chat.instance && Chat.instance.HasFocus()) ||
                    Console.IsVisible() || TextInput.IsVisible() || InventoryGui.IsVisible() ||
                    Menu.IsVisible() || StoreGui.IsVisible() || Minimap.IsOpen() ||
                    (TextViewer.instance && TextViewer.instance.IsVisible()) ||
                    UnifiedPopup.IsVisible() || Hud.IsPieceSelectionVisible() || Hud.InRadial() ||
                    PlayerCustomizaton.IsBarberGuiVisible() || IsGamePausedSafe();
            }
            catch (NullReferenceException) { return true; }
        }

        /// <summary>
        /// Without a network instance or local player this reports not paused, and a
        /// NullReferenceException from Game.IsPaused also reads as not paused.
        /// </summary>
        private static bool IsGamePausedSafe()
        {
            if (ZNet.instance == null || Player.m_localPlayer == null) return false;
            try { return Game.IsPaused(); }
            catch (NullReferenceException) { return false; }
        }

        /// <summary>
        /// Checks tool, body state and camera first, then saves camera, near clip, sky field of
        /// view and reach, marks the session active, freezes the body, extends reach, subscribes to
        /// damage, builds the initial view and applies it.
        /// </summary>
        private void StartCamera(Player local)
        {
            if (!local || !HasBuildingTool(local))
            {
                Notify("Equip your hammer or another building tool first.");
                return;
            }
            if (local.IsDead() || local.InCutscene() || local.IsTeleporting() || local.IsAttached() || local.GetDoodadController() != null || !local.IsOnGround() || local.IsSwimming())
            {
                Notify("Stand on solid ground to enter the build camera.");
                return;
            }
            if (!GameCamera.instance || GameCamera.InFreeFly())
            {
                Notify("Return to the normal game camera first.");
                return;
            }

            _gameCamera = GameCamera.instance;
            _camera = _gameCamera.GetComponent<Camera>();
            if (!_camera)
            {
                Notify("The game camera is not ready yet.");
                _gameCamera = null;
                return;
            }
            _skyCamera = _gameCamera.m_skyCamera;
            _player = local;
            _bodyOrigin = local.transform.position;
            _savedCameraPosition = _gameCamera.transform.position;
            _savedCameraRotation = _gameCamera.transform.rotation;
            _savedFov = _camera.fieldOfView;
            _savedNearClip = _camera.nearClipPlane;
            // Valheim or another mod can temporarily leave the main camera
            // with a multi-metre near clip, producing the blank, crisp area
            // seen above the body. Build Camera owns the main camera while
            // active, so expose a stable forward view and restore it at exit.
            _activeNearClip = Mathf.Min(_savedNearClip, .1f);
            // With no sky camera the main camera's field of view is saved in its place, so
            // StopCamera still has a value.
            _savedSkyFov = _skyCamera ? _skyCamera.fieldOfView : _savedFov;
            _savedReach = local.m_maxPlaceDistance;
            // Reach is fixed at entry; setting changes take effect on the next entry, and the
            // reload key stops the camera first.
            _appliedReach = EffectiveBuildReach;
            // Clears any multi-build state and UI left from before, before the session is marked
            // active.
            ResetGrid();
            _active = true;
            local.m_autoRun = false;
            local.StopMovement();
            // This call also passes through KeepBodyStill, which now sees _active and stops the
            // body again.
            local.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            local.m_maxPlaceDistance = _appliedReach;
            // Paired with the unsubscribe in StopCamera, so damage exits only count during this
            // session.
            local.m_onDamaged += OnPlayerDamaged;
            ResetView();
            if (_hidePlayer.Value) HideRenderers();
            _suppressUntil = Time.unscaledTime + .2f;
            _nextRendererScan = Time.unscaledTime + .25f;
            ApplyPose();
            Notify("Build camera ON. Jump: up; Crouch: down. F6 or press both stick clicks: exit.");
            WriteDiagnostics("Activated");
        }

        /// <summary>
        /// A drift over 1 cm (squared 0.0001) snaps the body back; Physics.SyncTransforms pushes
        /// the move to physics at once so later queries this frame see the anchored body.
        /// </summary>
        private void KeepBodyAtAnchor()
        {
            if (!_player) return;
            if ((_player.transform.position - _bodyOrigin).sqrMagnitude > .0001f)
            {
                _player.transform.position = _bodyOrigin;
                Physics.SyncTransforms();
            }
            _player.StopMovement();
        }

        /// <summary>
        /// Returns the exit reason or null. Leaving the ground is not checked here, only at entry.
        /// </summary>
        private string InvalidActiveReason()
        {
            if (!_player || _player != Player.m_localPlayer) return "Player changed";
            if (!_gameCamera || GameCamera.instance != _gameCamera || !_camera) return "Camera changed";
            if (_player.IsDead()) return "Player died";
            if (_player.InCutscene() || _player.IsTeleporting() || _player.IsAttached() || _player.GetDoodadController() != null) return "Player changed activity";
            return null;
        }

        /// <summary>
        /// Any positive damage ends the session when the setting is on; zero damage does not.
        /// </summary>
        private void OnPlayerDamaged(float damage, Character attacker)
        {
            if (_active && _exitOnDamage.Value && damage > 0f) StopCamera("You took damage");
        }

        /// <summary>
        /// With the default 50° pitch, the focus is 5 m ahead of the body and 1 m up, and the
        /// camera sits 12 m back along the view: about 9.19 m above and 7.71 m behind the focus, or
        /// 2.71 m behind the body and 10.19 m up.
        /// </summary>
        private void ResetView()
        {
            ResetGridCamera();
            _yaw = _player.m_eye.rotation.eulerAngles.y;
            _pitch = CameraMath.Clamp(_startPitch.Value, 50f, 20f, 75f);
            _fov = CameraMath.Clamp(_startFov.Value, 45f, 25f, 75f);
            _rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            Vector3 focus = _player.transform.position + Quaternion.Euler(0f, _yaw, 0f) * Vector3.forward * 5f + Vector3.up;
            _position = focus - _rotation * Vector3.forward * 12f;
            ClampCameraPosition();
        }

        private void MoveCamera()
        {
            // Frame time is capped at 0.05 s, so a stall moves at most 0.3 m at the default 6 m/s.
            float seconds = CameraMath.Clamp(Time.unscaledDeltaTime, 0f, 0f, 0.05f);
            Vector2 look = Vector2.zero;
            // Mouse look uses the game's sensitivity and inversion settings.
            if (ZInput.IsMouseActive())
            {
                look = ZInput.GetMouseDelta() * (ZInput.IsGamepadMouseActive() ? PlayerController.m_switchMouseSens : PlayerController.m_mouseSens);
                if (PlayerController.m_invertMouse) look.y *= -1f;
            }
            else if (ZInput.IsGamepadActive() && !ZInput.GetButton("JoyRotate") && !ZInput.GetButton("JoyRotateRight"))
            {
                float lx = StickInput.RightStickX();
                float ly = -StickInput.RightStickY();
                if (_gridEnabled) CameraMath.PrecisionStick(ref lx, ref ly);
                // Full stick deflection turns 110° per second, or 88° in multi-build, times
                // gamepad sensitivity.
                look = new Vector2(lx, ly) * (_gridEnabled ? 88f : 110f) * seconds * PlayerController.m_gamepadSens;
                if (PlayerController.m_invertCameraX) look.x *= -1f;
                if (PlayerController.m_invertCameraY) look.y *= -1f;
            }
            // Yaw wraps into 0–360° and pitch stays between 80° up and 85° down.
            _yaw = Mathf.Repeat(_yaw + look.x, 360f);
            _pitch = Mathf.Clamp(_pitch - look.y, -80f, 85f);
            // Page Down is Valheim's built-in zoom-out key. Leave the mouse
            // wheel bound to piece rotation so building and zooming do not
            // unexpectedly fight one another; Page Up/Down provide orbit zoom.
            if (ZInput.GetKey(KeyCode.PageUp, true)) _fov -= 25f * seconds;
            if (ZInput.GetKey(KeyCode.PageDown, true)) _fov += 25f * seconds;
            // At 25° per second, zoom crosses the full 25–75° range in 2 s.
            _fov = Mathf.Clamp(_fov, 25f, 75f);
            _rotation = Quaternion.Euler(_pitch, _yaw, 0f);

            // Panning level with the ground applies only to gamepad in multi-build; keyboard
            // movement still follows the tilted view.
            bool panel = _gridEnabled && ZInput.IsGamepadActive();
            float sideInput = StickInput.LeftStickX();
            float forwardInput = -StickInput.LeftStickY();
            if (panel) CameraMath.PrecisionStick(ref sideInput, ref forwardInput);
            float side = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f) + sideInput;
            float forward = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f) + forwardInput;
            float vertical = (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump") ? 1f : 0f) -
                             (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch") ? 1f : 0f);
            // Keyboard/controller pairs can be 1.4142. Normalise the whole
            // combined move, not each source, while leaving an analogue stick's
            // lighter partial input unchanged.
            CameraMath.NormalizeInput(ref side, ref vertical, ref forward);
            float speed = CameraMath.Clamp(_speed.Value, 6f, 1f, 15f);
            // Holding Run scales speed by the fast multiplier, 6 × 2 = 12 m/s by default.
            if (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun")) speed *= CameraMath.Clamp(_fastMultiplier.Value, 2f, 1f, 3f);
            // Look and zoom were already applied, so a frame with no movement input still turns
            // the camera.
            if (side == 0f && vertical == 0f && forward == 0f) return;

            // In gamepad grid mode, movement pans level with the ground
            // instead of drifting along the tilted view axis. Vertical stays
            // absolute world up/down.
            var move = CameraMath.ViewRelativeMovement(_yaw, panel ? 0f : _pitch, side, vertical, forward);
            // Normalised again after the world-space conversion, so the moved distance stays
            // within one unit of speed per second.
            CameraMath.NormalizeInput(ref move.X, ref move.Y, ref move.Z);
            _position += new Vector3(move.X, move.Y, move.Z) * speed * seconds;
            ClampCameraPosition();
        }

        /// <summary>
        /// The sphere is centred 1 m above the body's entry position, with the effective radius of
        /// 50 m by default.
        /// </summary>
        private void ClampCameraPosition()
        {
            Vector3 focus = _bodyOrigin + Vector3.up;
            Vector3 offset = _position - focus;
            CameraMath.ClampToSphere(ref offset.x, ref offset.y, ref offset.z, EffectiveCameraRadius);
            _position = focus + offset;
        }

        /// <summary>
        /// Called several times a frame from Tick, LateUpdate and both GameCamera patches. Writes
        /// are skipped when values already match, and the near clip is forced to the value chosen
        /// at entry.
        /// </summary>
        internal void ApplyPose()
        {
            if (!_active || !_camera || !_gameCamera) return;
            BuildCameraRumble.Stop();
            Transform cameraTransform = _gameCamera.transform;
            Quaternion pose = GridViewRotation;
            if (!cameraTransform.position.Equals(_position) || !cameraTransform.rotation.Equals(pose))
                cameraTransform.SetPositionAndRotation(_position, pose);
            if (_camera.fieldOfView != _fov) _camera.fieldOfView = _fov;
            if (_camera.nearClipPlane != _activeNearClip) _camera.nearClipPlane = _activeNearClip;
            if (_skyCamera && _skyCamera.fieldOfView != _fov) _skyCamera.fieldOfView = _fov;
        }

        private void HideRenderers()
        {
            LocalPlayerVisuals.Hide(_player, _camera);
        }

        /// <summary>
        /// Grid, preview, light and pending toggles are cleared even when not active, so OnDisable,
        /// reload and Fail can call this freely; the rest runs once per session.
        /// </summary>
        private void StopCamera(string reason, bool message = true)
        {
            ClearBuildingView.Stop();
            ResetGrid();
            _nextCircletCheck = 0f;
            if (_dismantlePreview != null) { _dismantlePreview.Dispose(); _dismantlePreview = null; }
            if (_active) BuildCameraRumble.Stop();
            CircletCameraLight.Stop();
            _toggleInput.CancelPending();
            if (!_active) return;
            _active = false;
            _lastExit = reason;
            try
            {
                if (_player)
                {
                    _player.m_onDamaged -= OnPlayerDamaged;
                    // Reach goes back only if it still equals the applied value, so a later change
                    // made by the game or another plugin is kept.
                    if (Mathf.Approximately(_player.m_maxPlaceDistance, _appliedReach))
                        _player.m_maxPlaceDistance = _savedReach;
                }
            }
            catch (Exception error) { Logger.LogWarning("Build reach cleanup: " + error.Message); }
            RestoreRenderers();
            try
            {
                if (_camera)
                {
                    _camera.fieldOfView = _savedFov;
                    _camera.nearClipPlane = _savedNearClip;
                }
                if (_skyCamera)
                {
                    _skyCamera.fieldOfView = _savedSkyFov;
                }
                // Restore the stock pose when gameplay exits the camera. If
                // Valheim is mid-teleport/cutscene/casting transition, or Build
                // Camera is being disabled after the player has moved too far,
                // preserve the current camera owner's pose instead.
                if (_player && _player == Player.m_localPlayer &&
                    !_player.IsTeleporting() && !_player.InCutscene() &&
                    !_player.IsAttached() && _player.GetDoodadController() == null &&
                    (_player.transform.position - _bodyOrigin).sqrMagnitude < 1f &&
                    _gameCamera && _gameCamera == GameCamera.instance && !GameCamera.InFreeFly())
                    _gameCamera.transform.SetPositionAndRotation(_savedCameraPosition, _savedCameraRotation);
            }
            catch (Exception error) { Logger.LogWarning("Camera cleanup: " + error.Message); }
            _player = null;
            _gameCamera = null;
            _camera = null;
            _skyCamera = null;
            // Only user-initiated exits suppress input for 0.2 s; other exits return control at
            // once.
            _suppressUntil = reason == "Toggled off" || reason == "Escape" || reason == "Configuration reload"
                ? Time.unscaledTime + .2f : 0f;
            if (message) Notify("Build camera OFF: " + reason + ".");
            Logger.LogInfo("Build Camera stopped: " + reason);
        }

        private void RestoreRenderers()
        {
            LocalPlayerVisuals.Restore();
        }

        /// <summary>
        /// StopCamera runs before _failed is set, so the session is undone while the hooks still
        /// count as enabled.
        /// </summary>
        internal void Fail(Exception error)
        {
            StopCamera("Stopped after an error", false);
            _failed = true;
            ResetInput();
            Logger.LogError("Build Camera stopped and restored its local changes. " + error);
            WriteDiagnostics("Error: " + error.GetType().Name + ": " + error.Message);
        }

        /// <summary>
        /// Silently does nothing when the message HUD is not ready.
        /// </summary>
        private static void Notify(string text)
        {
            if (MessageHud.instance) MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
        }

        /// <summary>
        /// The clear-view control is drawn on every GUI event, even while inactive; the indicator
        /// and dismantle overlay only on Repaint while active and not behind a menu.
        /// </summary>
        private void OnGUI()
        {
            ClearBuildingView.Draw(Active, MenuBlocksCamera());
            if (!Active || MenuBlocksCamera()) return;
            if (_showIndicator.Value && Event.current.type == EventType.Repaint) DrawIndicator();
            if (Event.current.type == EventType.Repaint && !_gridEnabled && !_gridMenu && _dismantlePreview != null) _dismantlePreview.DrawUI(_camera);
        }

        /// <summary>
        /// The style is built on first use because GUI.skin is available only inside OnGUI.
        /// </summary>
        private void DrawIndicator()
        {
            if (_indicatorStyle == null) _indicatorStyle = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleCenter };
            Matrix4x4 matrix = GUI.matrix;
            try
            {
                // Scaled for a 1080-pixel-tall screen like the clear-view button, and drawn just
                // above it.
                float scale = Mathf.Max(0.65f, Screen.height / 1080f);
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
                // Centred in scaled units: on a 2560-wide screen at scale 1.333 the view is 1920
                // units wide, so the 440-unit label starts at 740.
                GUI.Label(new Rect((Screen.width / scale - 440f) * 0.5f, 40f, 440f, 30f), _indicatorText, _indicatorStyle);
            }
            finally { GUI.matrix = matrix; }
        }

        /// <summary>
        /// Rebuilt at load and after every reload, so the shown key and stick hint follow the
        /// current settings.
        /// </summary>
        private void RefreshIndicatorText()
        {
            _indicatorText = "BUILD CAMERA  |  " + _toggleKey.Value + (_controllerToggle.Value ? " / press both stick clicks to exit" : " to exit");
        }
        /// <summary>
        /// Drops pending toggles, the chord flag and any suppression window.
        /// </summary>
        private void ResetInput() { _toggleInput.Reset(true); _chordHeld = false; _suppressUntil = 0f; }
        /// <summary>
        /// Losing focus clears toggle input but leaves the camera running.
        /// </summary>
        private void OnApplicationFocus(bool focused) { ClearBuildingView.FocusChanged(focused); if (!focused) ResetInput(); }
        private void OnDisable() { StopCamera("Plugin disabled", false); ResetInput(); }

        /// <summary>
        /// The session is stopped before unpatching, so cleanup still runs with the hooks in place;
        /// Instance is cleared only if it still points here.
        /// </summary>
        private void OnDestroy()
        {
            ClearBuildingView.Shutdown();
            StopCamera("Plugin unloaded", false);
            ResetInput();
            if (_harmony != null) _harmony.UnpatchAll(_harmony.Id);
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Overwrites one file in the BepInEx config folder on each call; a write failure is only
        /// logged.
        /// </summary>
        private void WriteDiagnostics(string reason)
        {
            try
            {
                var report = new StringBuilder();
                report.AppendLine("Valheim Build Camera " + PluginVersion + " - client diagnostics");
                report.AppendLine("Reason: " + reason);
                report.AppendLine("No player names, server addresses, chat, item descriptions or world coordinates included.");
                report.AppendLine("Unity=" + Application.unityVersion + "; screen=" + Screen.width + "x" + Screen.height);
                report.AppendLine("Ready=" + _ready + "; failed=" + _failed + "; active=" + _active + "; last exit=" + _lastExit);
                report.AppendLine("Effective camera radius=" + EffectiveCameraRadius +
                    "; configured free-camera reach=" + EffectiveBuildReach + "; range multiplier=" + _rangeMultiplier.Value);
                report.AppendLine("Game assembly=" + typeof(Player).Assembly.GetName().Version + "; Harmony=" + typeof(Harmony).Assembly.GetName().Version);
                if (_player)
                {
                    report.AppendLine("Building tool=" + HasBuildingTool(_player) + "; grounded=" + _player.IsOnGround() + "; menu paused=" + MenuBlocksCamera());
                    // Invariant culture keeps the decimal point the same on every system locale.
                    report.AppendLine("Camera distance from body=" + Vector3.Distance(_position, _bodyOrigin).ToString("F2", CultureInfo.InvariantCulture));
                    report.AppendLine("Pitch=" + _pitch + "; FOV=" + _fov + "; temporary reach=" + _player.m_maxPlaceDistance + "; original reach=" + _savedReach);
                    report.AppendLine("Tracked local renderers=" + LocalPlayerVisuals.RendererCount + "; collision query depth=" + CollisionQueries);
                }
                report.AppendLine("No debug fly, god mode, no-cost mode, workbench bypass, ward bypass or network hooks installed.");
                File.WriteAllText(Path.Combine(Paths.ConfigPath, "valheim.buildcamera.diagnostics.txt"), report.ToString());
            }
            catch (Exception error) { Logger.LogWarning("Could not write build camera diagnostics: " + error.Message); }
        }

        /// <summary>
        /// Each target is looked up by exact parameter types among the type's own declared methods;
        /// a missing one throws MissingMethodException, ending Awake's setup before PatchAll.
        /// </summary>
        private static void ValidateHooks()
        {
            Require(typeof(Player), "Update", Type.EmptyTypes);
            Require(typeof(Player), "SetControls", new[] { typeof(Vector3), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool) });
            Require(typeof(Player), "SetMouseLook", new[] { typeof(Vector2) });
            Require(typeof(Player), "TakeInput", Type.EmptyTypes);
            Require(typeof(Player), "StartGuardianPower", Type.EmptyTypes);
            Require(typeof(GameCamera), "UpdateCamera", new[] { typeof(float) });
            Require(typeof(GameCamera), "LateUpdate", Type.EmptyTypes);
            Require(typeof(Player), "CheckPlacementGhostVSPlayers", Type.EmptyTypes);
            Require(typeof(Player), "PieceRayTest", new[] { typeof(Vector3).MakeByRefType(), typeof(Vector3).MakeByRefType(), typeof(Piece).MakeByRefType(), typeof(Heightmap).MakeByRefType(), typeof(Collider).MakeByRefType(), typeof(bool) });
            Require(typeof(Player), "CopyPiece", Type.EmptyTypes);
            Require(typeof(Player), "RemovePiece", Type.EmptyTypes);
            Require(typeof(Player), "UpdateWearNTearHover", Type.EmptyTypes);
            Require(typeof(Character), "GetCharactersInRange", new[] { typeof(Vector3), typeof(float), typeof(List<Character>) });
        }

        /// <summary>
        /// DeclaredMethod does not search base classes, so the method must be declared on the named
        /// type itself.
        /// </summary>
        private static void Require(Type type, string name, Type[] arguments)
        {
            if (AccessTools.DeclaredMethod(type, name, arguments) == null) throw new MissingMethodException(type.FullName, name);
        }

        /// <summary>
        /// Called from the rewritten IL of the build ray methods. Outside an active session for the
        /// local player it returns 50; otherwise it hands BuildRayDistance the camera-to-eye
        /// distance, the applied reach and the piece's extra placement distance.
        /// </summary>
        private static float PlacementRayDistance(Player player)
        {
            var plugin = Instance;
            if (!plugin || !plugin.Active || !plugin.IsLocal(player)) return 50f;
            Piece selected = player.GetSelectedPiece();
            return CameraMath.BuildRayDistance(
                Vector3.Distance(plugin._position, player.m_eye.position),
                plugin._appliedReach,
                selected ? selected.m_extraPlacementDistance : 0f);
        }

        /// <summary>
        /// Finds the Raycast overload taking origin, direction, out hit, distance and layer mask,
        /// and gives it to PlacementRayPatch.Rewrite together with PlacementRayDistance.
        /// </summary>
        private static IEnumerable<CodeInstruction> RewriteBuildRay(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo raycast = AccessTools.DeclaredMethod(typeof(Physics), nameof(Physics.Raycast),
                new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) });
            return PlacementRayPatch.Rewrite(instructions, raycast, AccessTools.DeclaredMethod(typeof(BuildCamera), nameof(PlacementRayDistance)));
        }

        private static Vector3 GridPlacementForward(Transform target)
        {
            // Valheim snaps to a 45-degree-rounded yaw, so the real wall
            // normal can be diagonal (for example +/-0.5,1,+/-0.5). A cardinal
            // view axis projected onto that plane points into the corner and
            // normally collapses to zero. Keep PieceRayTest's original, exact
            // placement transform: it owns both the target position and the
            // surface normal, so other modded rounding cannot be reversed.
            return target.forward;
        }

        /// <summary>
        /// Every call to the Transform.forward getter in PieceRayTest is redirected to
        /// GridPlacementForward. The opcode becomes Call because the replacement is static; it
        /// takes the same Transform and returns the same Vector3, so the stack is unchanged.
        /// </summary>
        private static IEnumerable<CodeInstruction> RewriteGridAimRay(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo forward = typeof(Transform).GetProperty("forward", BindingFlags.Public | BindingFlags.Instance).GetGetMethod();
            MethodInfo replacement = typeof(BuildCamera).GetMethod("GridPlacementForward", BindingFlags.NonPublic | BindingFlags.Static);
            foreach (CodeInstruction instruction in instructions)
            {
                var method = instruction.operand as MethodInfo;
                if (method != null && method == forward)
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Binds the multi-build key and checks that all six reflected fields resolved; throwing
        /// here aborts Awake's hook setup.
        /// </summary>
        private void ConfigureGrid()
        {
            _gridKey = Config.Bind("Controls", "GridOptionsKey", new KeyboardShortcut(KeyCode.F9),
                "Toggle live multi-build in the build camera. F9 / LB+Y: on/off. D-pad: width/height. LB+Up/Down: layout. Shift+F9: layout. Arrow keys: resize. Starts in single-piece mode.");
            if (GridGhostField == null || GridStatusField == null || GridLastUseField == null ||
                GridPressedField == null || GridBlockRemoveField == null || GridRemovePressedField == null)
                throw new MissingFieldException("Native grid placement fields are unavailable.");
        }

        /// <summary>
        /// Width shared by the options panel, the hint panel and the layout pass.
        /// </summary>
        private const float GridPanelWidth = 360f;
        private GridFocusMotion _gridFocusYaw;
        private GridFocusMotion _gridFocusPitch;
        /// <summary>
        /// One mesh of the ghost with its transform relative to the ghost root, kept so the same
        /// mesh can be redrawn at every grid cell.
        /// </summary>
        private struct GridMesh { internal Mesh Mesh; internal Matrix4x4 Local; internal MeshRenderer Renderer; internal List<Material> Materials; internal MaterialPropertyBlock Properties; }
        private ConfigEntry<KeyboardShortcut> _gridKey;
        /// <summary>
        /// _gridInputFrame marks the frame in which grid input was taken; Tick skips movement and
        /// Escape in it, and GridCapturing reports true.
        /// </summary>
        private int _gridWidth = 1, _gridHeight = 1, _gridInputFrame = -1;
        /// <summary>
        /// _gridExecuting is true only around the synthetic UpdatePlacement call; _gridPlaced
        /// receives TryPlacePiece's result during it.
        /// </summary>
        private bool _gridEnabled, _gridMenu, _gridExecuting, _gridPlaced;
        /// <summary>
        /// _gridNext is the next cell index, _gridTotal the queue size (0 means idle), _gridBuilt
        /// the successful placements.
        /// </summary>
        private int _gridNext, _gridTotal, _gridBuilt, _gridAimDepth;
        private float _gridNextTime;
        private Piece _gridPiece, _gridPreviewPiece;
        private ItemDrop.ItemData _gridTool;
        /// <summary>
        /// Last surface normal from a successful idle aim, used by GridTargetRay during execution;
        /// it starts as world up.
        /// </summary>
        private Vector3 _gridOrigin, _gridTarget, _gridNormal = Vector3.up;
        private Quaternion _gridRotation;
        /// <summary>
        /// Per-axis spacing between cells, measured from the selected piece's snap points and mesh
        /// size.
        /// </summary>
        private float _gridStepX, _gridStepY, _gridStepZ;
        /// <summary>
        /// Layout mode 0 is Auto, 1 Upright and 2 Ground; the width sign is +1 or −1 and sets which
        /// way columns grow.
        /// </summary>
        private int _gridLayoutMode, _gridWidthSign = 1;
        private Piece _gridLayoutPiece;
        private GridBasis _gridAutoBasis, _gridBasis;
        /// <summary>
        /// The queue copies are frozen at BeginGrid, so resizing or a preview rebuild cannot move a
        /// running queue's cells.
        /// </summary>
        private Vector3 _gridAcross, _gridAlong, _gridQueueAcross, _gridQueueAlong;
        private int _gridQueueWidth;
        private GameObject _gridGhost;
        private readonly List<GridVector> _gridSnapGeometry = new List<GridVector>();
        private string _gridStatus = "Choose a building piece, then aim to preview.";
        private float _gridStatusUntil;
        private Material _gridMaterial;
        private readonly GridMenuInput _gridInput = new GridMenuInput();
        private readonly GridMenuInput _gridKeyboardInput = new GridMenuInput();
        private float _gridCaptureUntil;
        private bool _gridSuppressRemoveRelease;
        private readonly List<Transform> _gridSnapPoints = new List<Transform>();
        private readonly List<GridMesh> _gridMeshes = new List<GridMesh>();
        /// <summary>
        /// Overlap buffer of 128 hits; a completely full buffer is read as a duplicate.
        /// </summary>
        private readonly Collider[] _gridDuplicateHits = new Collider[128];
        private CursorLockMode _gridSavedLock;
        private bool _gridSavedCursor;
        private GameObject _gridCanvas, _gridPanel, _gridHint;
        private Canvas _gridUICanvas;
        private GameObject _gridPreviousSelection;
        private TMP_Text _gridWidthText, _gridHeightText, _gridHeightLabel, _gridPanelStatus, _gridHintTitle, _gridHintText, _gridHintStatus;
        private Button _gridAuto, _gridWall, _gridFloor;
        private TMP_Text _gridFontTemplate;
        private Button _gridButtonTemplate;
        private readonly List<Button> _gridAdjustButtons = new List<Button>();
        private readonly Vector3[] _gridCorners = new Vector3[4];
        private HotkeyBar[] _gridToolbars;
        private Hud _gridHud;
        private float _gridToolbarScanAt, _gridHintUntil;
        private readonly List<GridHudLayout.Box> _gridToolbarBounds = new List<GridHudLayout.Box>();
        private Quaternion _gridViewAdjustment = Quaternion.identity;
        private int _gridFocusFrame = -1;

        /// <summary>
        /// Running means a piece is held and cells remain; CancelGrid ends it by clearing the piece
        /// and total.
        /// </summary>
        private bool GridBusy { get { return _gridPiece && _gridNext < _gridTotal; } }

        /// <summary>
        /// Left bumper plus Y from either the bound buttons or the Input System gamepad.
        /// </summary>
        private static bool GridChordHeld()
        {
            Gamepad gamepad = Gamepad.current;
            return (ZInput.GetButton("JoyLBumper") || (gamepad != null && gamepad.leftShoulder.isPressed)) &&
                   (ZInput.GetButton("JoyButtonY") || (gamepad != null && gamepad.buttonNorth.isPressed));
        }

        /// <summary>
        /// While any part is true, native placement, the inventory, the pause menu and body input
        /// are held back, so grid shortcuts never also act in the game.
        /// </summary>
        private bool GridCapturing
        {
            get { return _gridMenu || _gridInputFrame == Time.frameCount || Time.unscaledTime < _gridCaptureUntil || GridChordHeld(); }
        }

        private void SetGridMenu(bool open)
        {
            _gridMenu = false;
        }

        /// <summary>
        /// Unlocks the cursor while the grid menu is open, hiding it for gamepad and showing it for
        /// mouse.
        /// </summary>
        private void GridCursor()
        {
            if (!_gridMenu) return;
            ZCursor.LockState = CursorLockMode.None;
            if (ZInput.IsGamepadActive()) ZCursor.Hide();
            else ZCursor.Show();
        }

        /// <summary>
        /// Marks removal blocked and pushes the place and remove press times far into the past, so
        /// the same button press cannot place or remove anything. Input stays captured for 0.2 s,
        /// and longer while the left bumper is held.
        /// </summary>
        private void ConsumeGridShortcut()
        {
            if (!_player) return;
            GridBlockRemoveField.SetValue(_player, true);
            GridRemovePressedField.SetValue(_player, -9999f);
            GridPressedField.SetValue(_player, -9999f);
            _gridCaptureUntil = Time.unscaledTime + .2f;
            Gamepad gamepad = Gamepad.current;
            _gridSuppressRemoveRelease |= ZInput.GetButton("JoyLBumper") || (gamepad != null && gamepad.leftShoulder.isPressed);
        }

        /// <summary>
        /// Leaving multi-build hands the grid view back to the free camera and cancels a running
        /// queue, keeping pieces already built. Entering starts at 1 × 1 and rebuilds the preview;
        /// leaving shows the hint for 5 s.
        /// </summary>
        private void SetGridEnabled(bool enabled)
        {
            GridPreviewMaterials.Clear();
            if (!enabled && _gridEnabled) LeaveGridCamera();
            SetGridMenu(false);
            if (GridBusy) CancelGrid("Stopped. Placed pieces remain.");
            _gridEnabled = enabled;
            if (enabled) { _gridWidth = _gridHeight = 1; _gridStatusUntil = 0; _gridPreviewPiece = null; UpdateGridPreview(); }
            else _gridHintUntil = Time.unscaledTime + 5f;
            ConsumeGridShortcut();
            _gridInputFrame = Time.frameCount;
        }

        /// <summary>
        /// Runs on every StartCamera and StopCamera: destroys the grid UI and fallback material and
        /// returns all multi-build state to single-piece defaults.
        /// </summary>
        private void ResetGrid()
        {
            ResetGridCamera();
            SetGridMenu(false);
            DestroyGridUI();
            _gridInput.Reset(); _gridKeyboardInput.Reset(); _gridCaptureUntil = 0; _gridSuppressRemoveRelease = false;
            _gridEnabled = _gridExecuting = false;
            _gridNormal = Vector3.up;
            _gridWidth = _gridHeight = 1;
            _gridLayoutMode = 0;
            _gridLayoutPiece = null;
            _gridWidthSign = 1;
            _gridHintUntil = Time.unscaledTime + 7f;
            _gridPiece = null; _gridTool = null; _gridPreviewPiece = null; _gridGhost = null;
            _gridNext = _gridTotal = _gridBuilt = 0;
            _gridMeshes.Clear(); GridPreviewMaterials.Clear(); _gridSnapPoints.Clear();
            if (_gridMaterial) Destroy(_gridMaterial);
            _gridMaterial = null;
        }

        /// <summary>
        /// Clearing the piece and total makes GridBusy false; the message shows for 4 s and the
        /// place press time is pushed back so no stray placement follows.
        /// </summary>
        private void CancelGrid(string message)
        {
            _gridPiece = null; _gridTool = null; _gridTotal = 0;
            _gridStatus = message; _gridStatusUntil = Time.unscaledTime + 4f;
            GridPressedField.SetValue(_player, -9999f);
        }

        /// <summary>
        /// Both input pollers are sampled even when modal, so their repeat timers stay current;
        /// removal suppression also applies first. Only then do a modal UI or lost focus end the
        /// pass.
        /// </summary>
        private void TickGridInput(bool modal)
        {
            ClearBuildingView.Tick(Active, modal);
            Gamepad gamepad = Gamepad.current;
            var sample = GridMenuInput.Sample(
                name => ZInput.GetButton(name),
                gamepad != null && gamepad.leftShoulder.isPressed,
                gamepad != null && gamepad.buttonNorth.isPressed,
                gamepad != null && gamepad.buttonSouth.isPressed,
                gamepad != null && gamepad.buttonEast.isPressed,
                gamepad != null && gamepad.dpad.left.isPressed,
                gamepad != null && gamepad.dpad.right.isPressed,
                gamepad != null && gamepad.dpad.up.isPressed,
                gamepad != null && gamepad.dpad.down.isPressed,
                0f, 0f, gamepad != null && gamepad.buttonWest.isPressed);
            var actions = _gridInput.Poll(sample, Time.unscaledTime);
            // When a gamepad modifier really produces native Attack/Remove input,
            // immediately ignore those Player fields until every source is up.
            if (_gridSuppressRemoveRelease)
            {
                GridBlockRemoveField.SetValue(_player, true);
                GridRemovePressedField.SetValue(_player, -9999f);
                if (!sample.Modifier) { _gridSuppressRemoveRelease = false; _gridCaptureUntil = Time.unscaledTime + .2f; }
            }

            // Keyboard resizing remains independent and both surfaces are
            // clamped by the shared rules.
            var keyboardSample = new GridMenuInput.State { Left = ZInput.GetKey(KeyCode.LeftArrow, true), Right = ZInput.GetKey(KeyCode.RightArrow, true), Up = ZInput.GetKey(KeyCode.UpArrow, true), Down = ZInput.GetKey(KeyCode.DownArrow, true) };
            var keyboard = _gridKeyboardInput.Poll(keyboardSample, Time.unscaledTime);
            if (modal || !Application.isFocused)
            {
                if (_gridMenu) SetGridMenu(false);
                return;
            }

            // Counts as pressed only on the main key's down frame with every configured modifier
            // held.
            bool hotkey = ZInput.GetKeyDown(_gridKey.Value.MainKey, true);
            foreach (KeyCode modifier in _gridKey.Value.Modifiers) hotkey &= ZInput.GetKey(modifier, true);
            bool shiftDown = ZInput.GetKey(KeyCode.LeftShift, true) || ZInput.GetKey(KeyCode.RightShift, true);
            // Shift plus the key cycles the layout mode instead of toggling, and only while
            // multi-build is on.
            if (hotkey && shiftDown && _gridEnabled) { AdjustGridRow(2, 1); return; }
            if (hotkey || actions.Toggle) { SetGridEnabled(!_gridEnabled); return; }
            if (_gridEnabled && sample.Modifier)
            {
                // Left bumper with up or down changes layout, so that press is kept from the game.
                if (sample.Up || sample.Down) ConsumeGridShortcut();
            }

            if (_gridMenu)
            {
                GridCursor();
                if (ZInput.GetKeyDown(KeyCode.Escape, true)) { SetGridMenu(false); return; }
                // Leaving the menu should not make a bumper remain a stolen
                // chord. Closing positively on an unrelated native input is
                // simpler and safer than a source-specific occlusion heuristic.
                if (sample.Modifier || sample.Accept || sample.Back || sample.Single || sample.Left || sample.Right || sample.Up || sample.Down || StickMoved(StickInput.LeftStickX) || StickMoved(StickInput.LeftStickY) || StickMoved(StickInput.RightStickX) || StickMoved(StickInput.RightStickY))
                    SetGridMenu(false);
            }
            // Resizing is ignored while a queue runs, so the frozen queue and the displayed size
            // cannot disagree.
            if (!_gridEnabled || GridBusy) return;

            GridMenuInput.Resize(actions, false, ref _gridWidth, ref _gridHeight, ref _gridLayoutMode);
            GridMenuInput.Resize(keyboard, false, ref _gridWidth, ref _gridHeight, ref _gridLayoutMode);
            // Right and left brackets add or remove a column; equals and minus do the same for
            // rows.
            AdjustGridRow(0, (ZInput.GetKeyDown(KeyCode.RightBracket, true) ? 1 : 0) - (ZInput.GetKeyDown(KeyCode.LeftBracket, true) ? 1 : 0));
            AdjustGridRow(1, (ZInput.GetKeyDown(KeyCode.Equals, true) ? 1 : 0) - (ZInput.GetKeyDown(KeyCode.Minus, true) ? 1 : 0));
        }

        /// <summary>
        /// A stick counts as moved past 0.2 deflection on the axis read.
        /// </summary>
        private static bool StickMoved(Func<float> read) { return read != null && Mathf.Abs(read()) > .2f; }
        /// <summary>
        /// Row 0 is width, row 1 height, both through GridLayout.ClampCount; row 2 cycles the
        /// layout mode, so mode 0 stepped −1 gives (0 − 1 + 3) % 3 = 2 and mode 2 stepped +1 gives
        /// 0.
        /// </summary>
        private void AdjustGridRow(int row, int step)
        {
            if (GridBusy) return;
            if (row == 0) _gridWidth = GridLayout.ClampCount(_gridWidth + step);
            if (row == 1) _gridHeight = GridLayout.ClampCount(_gridHeight + step);
            if (row == 2 && step != 0) _gridLayoutMode = (_gridLayoutMode + Math.Sign(step) + 3) % 3;
        }
        /// <summary>
        /// Clamped to 0–2 and ignored while a queue runs.
        /// </summary>
        private void SetGridPlane(int mode)
        {
            if (!GridBusy) _gridLayoutMode = Math.Max(0, Math.Min(2, mode));
        }
        private void UpdateGridBasis()
        {
            // Upright and Ground build their basis from the measured steps; Auto uses the basis
            // resolved for the selected piece.
            _gridBasis = _gridLayoutMode == 1
                ? GridOrientation.Wall(_gridStepX, _gridStepY, _gridStepZ)
                : _gridLayoutMode == 2
                    ? GridOrientation.Ground(_gridStepX, _gridStepZ)
                    : _gridAutoBasis;
            _gridAcross = new Vector3(_gridBasis.Across.X, _gridBasis.Across.Y, _gridBasis.Across.Z);
            _gridAlong = new Vector3(_gridBasis.Along.X, _gridBasis.Along.Y, _gridBasis.Along.Z);
            if (_gridGhost)
            {
                // The across direction, turned by the live ghost, is compared with the camera's
                // right so columns grow toward the viewer's right; the previous sign is passed in
                // with the dot product.
                Vector3 liveAcross = _gridGhost.transform.rotation * _gridAcross;
                _gridWidthSign = GridLayout.WidthSign(Vector3.Dot(liveAcross.normalized, _rotation * Vector3.right), _gridWidthSign);
                _gridAcross *= _gridWidthSign;
            }
        }

        /// <summary>
        /// Repair and remove tools, terrain modifiers, terrain operations and plants are excluded
        /// from multi-build.
        /// </summary>
        private bool GridPieceAllowed(Piece piece)
        {
            return piece && !piece.m_repairPiece && !piece.m_removePiece &&
                !piece.GetComponent<TerrainModifier>() && !piece.GetComponent<TerrainOp>() && !piece.GetComponent<Plant>();
        }

        /// <summary>
        /// Re-measures only when the selected piece or ghost object changes; otherwise it just
        /// refreshes the basis. A running queue re-anchors the ghost to its next cell first.
        /// </summary>
        private void UpdateGridPreview()
        {
            if (!_gridEnabled || MenuBlocksCamera() || !Application.isFocused) return;
            Piece selected = _player.GetSelectedPiece();
            var ghost = GridGhostField.GetValue(_player) as GameObject;
            if (!GridPieceAllowed(selected) || !ghost || !ghost.activeInHierarchy)
            {
                // Without a usable piece or ghost the preview is dropped, but the ghost is still
                // remembered so drawing can check it.
                _gridPreviewPiece = null; _gridGhost = ghost; return;
            }
            // Valheim may rebuild the vanilla ghost while the camera drags its
            // aim point. Apply the exact anchor after that rebuild too, so
            // multi-build's 2-pixel preview cannot drift in screen space.
            if (GridBusy)
            {
                Vector3 anchored = GridCellPosition(_gridNext, _gridQueueWidth, _gridOrigin, _gridRotation, _gridQueueAcross, _gridQueueAlong);
                ghost.transform.SetPositionAndRotation(anchored, _gridRotation);
            }
            if (_gridPreviewPiece == selected && _gridGhost == ghost)
            {
                UpdateGridBasis();
                return; // No rebinding while merely resuming a 128-piece queue
            }
            // Choosing a different piece returns the layout to Auto; reselecting the same piece
            // keeps the chosen mode.
            if (_gridLayoutPiece != selected)
            {
                _gridLayoutPiece = selected;
                _gridLayoutMode = 0;
            }
            _gridPreviewPiece = selected; _gridGhost = ghost;
            _gridMeshes.Clear(); GridPreviewMaterials.Clear(); _gridSnapPoints.Clear();
            Bounds total = default(Bounds); bool hasTotal = false;
            // Each mesh is stored relative to the ghost root, so one per-cell transform can redraw
            // every part.
            Matrix4x4 worldToGhost = ghost.transform.worldToLocalMatrix;
            // LOD children overlap. Their mesh-only boxes are inflated: vine
            // increased the delivery box from about 6.5 × 4.7 × 5.4 m to
            // 6.8 × 8.7 × 6.6 m. Ignore every shared LOD child so each vanilla
            // ghost mesh is measured exactly once.
            var lodShared = new HashSet<Renderer>();
            LODGroup[] lodGroups = ghost.GetComponentsInChildren<LODGroup>();
            for (int groupIndex = 0; groupIndex < lodGroups.Length; groupIndex++)
            {
                LOD[] lods = lodGroups[groupIndex].GetLODs();
                if (lods.Length == 0) continue;
                // Renderers in the first LOD are kept; any that appear only in later LODs are left
                // out of both drawing and bounds.
                var first = new HashSet<Renderer>(lods[0].renderers);
                for (int lodIndex = 1; lodIndex < lods.Length; lodIndex++)
                {
                    Renderer[] rendererList = lods[lodIndex].renderers;
                    for (int rendererIndex = 0; rendererIndex < rendererList.Length; rendererIndex++)
                    {
                        Renderer renderer = rendererList[rendererIndex];
                        if (renderer && !first.Contains(renderer)) lodShared.Add(renderer);
                    }
                }
            }
            MeshFilter[] meshList = ghost.GetComponentsInChildren<MeshFilter>();
            for (int i = 0; i < meshList.Length; i++)
            {
                MeshFilter meshFilter = meshList[i];
                Mesh mesh = meshFilter.sharedMesh;
                MeshRenderer renderer = meshFilter.GetComponent<MeshRenderer>();
                if (!mesh || !renderer || !renderer.enabled || lodShared.Contains(renderer)) continue;
                Matrix4x4 localToGhost = worldToGhost * meshFilter.transform.localToWorldMatrix;
                _gridMeshes.Add(new GridMesh { Mesh = mesh, Local = localToGhost, Renderer = renderer, Materials = new List<Material>(), Properties = new MaterialPropertyBlock() });
                var box = mesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // The three low bits pick the signs of each extent: corner 5 (bits 1 and 4) is
                    // (+x, −y, +z). All eight corners go into the ghost-space bounds.
                    var point = localToGhost.MultiplyPoint3x4(box.center + Vector3.Scale(box.extents, new Vector3((corner & 1) != 0 ? 1 : -1, (corner & 2) != 0 ? 1 : -1, (corner & 4) != 0 ? 1 : -1)));
                    if (!hasTotal) { total = new Bounds(point, Vector3.zero); hasTotal = true; } else total.Encapsulate(point);
                }
            }
            selected.GetSnapPoints(_gridSnapPoints);
            // Measure vanilla connectors in the selected prefab's own space.
            // Scaling a center-to-center offset by the current preview/live
            // transform scales the one-metre pitch inversely, doubling the
            // normal 0.5 m preview for a 2x prefab and shrinking a 0.5x one.
            Bounds vanilla = default(Bounds); bool hasVanilla = false;
            _gridSnapGeometry.Clear();
            foreach (var point in _gridSnapPoints)
            {
                // Snap points are read in the prefab's own space; the geometry list is then scaled
                // by the ghost's scale, while the bounds stay unscaled.
                Vector3 local = selected.transform.InverseTransformPoint(point.position);
                Vector3 geometry = Vector3.Scale(local, ghost.transform.lossyScale);
                _gridSnapGeometry.Add(new GridVector(geometry.x, geometry.y, geometry.z));
                if (!hasVanilla) { vanilla = new Bounds(local, Vector3.zero); hasVanilla = true; } else vanilla.Encapsulate(local);
            }
            // The absolute scale keeps the step positive even for a mirrored ghost.
            _gridStepX = GridLayout.Spacing(vanilla.size.x, total.size.x) * Mathf.Abs(ghost.transform.lossyScale.x);
            _gridStepY = GridLayout.Spacing(vanilla.size.y, total.size.y) * Mathf.Abs(ghost.transform.lossyScale.y);
            _gridStepZ = GridLayout.Spacing(vanilla.size.z, total.size.z) * Mathf.Abs(ghost.transform.lossyScale.z);
            Vector3 delivered = Vector3.Scale(total.size, ghost.transform.lossyScale);
            // The name text, steps, delivered size, snap geometry and ground or floor flags decide
            // the Auto layout.
            _gridAutoBasis = GridOrientation.Resolve(
                selected.gameObject.name + " " + selected.m_name,
                _gridStepX, _gridStepY, _gridStepZ,
                Mathf.Abs(delivered.x), Mathf.Abs(delivered.y), Mathf.Abs(delivered.z),
                _gridSnapGeometry, selected.m_groundOnly || selected.m_groundPiece || selected.m_waterPiece, selected.m_notOnFloor);
            UpdateGridBasis();
        }

        /// <summary>
        /// The column and row offsets are in the ghost's local frame and are turned by the grid
        /// rotation before being added to the origin.
        /// </summary>
        private Vector3 GridCellPosition(int index, int width, Vector3 origin, Quaternion rotation, Vector3 across, Vector3 along)
        {
            int column, row;
            GridLayout.Cell(index, width, out column, out row);
            return origin + rotation * (column * across + row * along);
        }

        /// <summary>
        /// Refreshes the ghost so the status matches the current aim and requires the game to
        /// report Valid. It then freezes origin, rotation, tool, size and axes, and schedules the
        /// first attempt; a 0.25 s place delay gives 0.27 s.
        /// </summary>
        private bool BeginGrid(Piece piece)
        {
            if (GridBusy || _gridMenu || !GridPieceAllowed(piece)) return false;
            GridUpdateGhost(_player, false);
            UpdateGridPreview();
            if (!_gridGhost || !_gridGhost.activeInHierarchy || Convert.ToInt32(GridStatusField.GetValue(_player)) != (int)Player.PlacementStatus.Valid)
            {
                _gridStatus = "Aim at a valid starting position."; _gridStatusUntil = Time.unscaledTime + 3f; return false;
            }
            _gridOrigin = _gridGhost.transform.position; _gridRotation = _gridGhost.transform.rotation;
            _gridPiece = piece; _gridTool = _player.RightItem;
            _gridQueueWidth = _gridWidth; _gridTotal = _gridWidth * _gridHeight;
            _gridQueueAcross = _gridAcross; _gridQueueAlong = _gridAlong;
            _gridNext = _gridBuilt = 0;
            _gridNextTime = Time.time + Mathf.Max(.15f, _player.m_placeDelay + .02f);
            _gridStatus = "Building from the bottom row…";
            return true;
        }

        /// <summary>
        /// Tool, piece and durability problems cancel the queue; low stamina waits 0.25 s and the
        /// game's own place delay retries next frame. A valid cell runs the native placement with
        /// _gridExecuting set, so the patches supply the target, input and ghost transform.
        /// </summary>
        private void TickGridQueue()
        {
            if (!GridBusy || _gridMenu || Time.time < _gridNextTime) return;
            if (_player.RightItem != _gridTool || _player.GetSelectedPiece() != _gridPiece || !_gridTool.m_shared.m_buildPieces)
            { CancelGrid("Stopped: piece or tool changed."); return; }
            if (_gridTool.m_shared.m_useDurability && _gridTool.m_durability <= 0f) { CancelGrid("Stopped: repair your tool."); return; }
            if (!_player.HaveStamina(_gridTool.m_shared.m_attack.m_attackStamina)) { _gridStatus = "Waiting for stamina…"; _gridNextTime = Time.time + .25f; return; }
            // Respects the game's cooldown measured from its last tool use.
            if (Time.time - (float)GridLastUseField.GetValue(_player) <= _player.m_placeDelay) return;

            _gridTarget = GridCellPosition(_gridNext, _gridQueueWidth, _gridOrigin, _gridRotation, _gridQueueAcross, _gridQueueAlong);
            if (!GridInRange(_gridTarget, _gridPiece)) { CancelGrid("Stopped: outside build reach."); return; }
            // An identical piece already in this cell stops the queue instead of stacking a copy.
            if (GridDuplicate(_gridTarget, _gridRotation, _gridPiece)) { CancelGrid("Stopped: a piece is already here."); return; }

            _gridExecuting = true; _gridPlaced = false;
            // The finally block clears the flag, pushes the place press time back and refreshes
            // the ghost, even if placement throws.
            try { GridUpdatePlacement(_player, true, Time.deltaTime); }
            finally { _gridExecuting = false; GridPressedField.SetValue(_player, -9999f); GridUpdateGhost(_player, false); }

            // TryPlacePiece's postfix set _gridPlaced; false means the game refused the piece, and
            // the queue stops.
            if (!_gridPlaced) { CancelGrid("Stopped: blocked, or missing materials/station."); return; }
            _gridNext++; _gridBuilt++;
            _gridStatus = "Built " + _gridBuilt + " / " + _gridTotal;
            _gridNextTime = Time.time + Mathf.Max(.15f, _player.m_placeDelay + .02f);
            // After the last cell the queue ends through CancelGrid with a finished message.
            if (_gridNext >= _gridTotal) CancelGrid("Finished: " + _gridBuilt + " pieces built.");
        }

        private bool GridInRange(Vector3 point, Piece piece)
        {
            // Strictly less than reach plus the piece's extra distance from the eyes: with 50 m
            // reach and no extra, 49.9 m is in range and 50 m is not.
            return piece && Vector3.Distance(_player.m_eye.position, point) < _player.m_maxPlaceDistance + piece.m_extraPlacementDistance;
        }

        private bool GridDuplicate(Vector3 point, Quaternion rotation, Piece piece)
        {
            // Search radius is the largest step, but at least 2 m, on the piece layer only.
            int count = Physics.OverlapSphereNonAlloc(point, Mathf.Max(2f, Mathf.Max(_gridStepX, Mathf.Max(_gridStepY, _gridStepZ))), _gridDuplicateHits, LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore);
            if (count == _gridDuplicateHits.Length) return true;
            for (int i = 0; i < count; i++)
            {
                Piece existing = _gridDuplicateHits[i].GetComponentInParent<Piece>();
                // A match is a different object with the same piece name within 5 cm (0.0025
                // squared) and under 1° of rotation.
                if (existing && existing.gameObject != _gridGhost && existing.m_name == piece.m_name &&
                    (existing.transform.position - point).sqrMagnitude < 0.0025f && Quaternion.Angle(existing.transform.rotation, rotation) < 1f) return true;
            }
            return false;
        }
        private void DrawGridPreview()
        {
            // Cell 0 is the game's own ghost, so only the extra cells are drawn here.
            if (!_gridEnabled || !_gridPreviewPiece || !_gridGhost || !_gridGhost.activeInHierarchy || !_camera || MenuBlocksCamera() || !Application.isFocused) return;
            if (!_gridMaterial)
            {
                // Fallback red material for cells out of reach, created once and destroyed in
                // ResetGrid.
                Shader shader = Shader.Find("Hidden/Internal-Colored");
                if (!shader) return;
                _gridMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                _gridMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                _gridMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                _gridMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
                _gridMaterial.SetInt("_ZWrite", 1);
                _gridMaterial.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
                _gridMaterial.SetColor("_Color", new Color(1f, .2f, .15f, 1f));
            }
            // Materials and property blocks are read from the live ghost each frame, so the copies
            // follow the game's placement tint.
            foreach (GridMesh mesh in _gridMeshes)
                if (mesh.Renderer) { GridPreviewMaterials.GetProperties(mesh.Renderer, mesh.Properties); GridPreviewMaterials.GetMaterials(mesh.Renderer, mesh.Materials); }
            bool live = GridBusy;
            int width = live ? _gridQueueWidth : _gridWidth;
            int total = live ? _gridTotal : _gridWidth * _gridHeight;
            Vector3 origin = live ? _gridOrigin : _gridGhost.transform.position;
            Quaternion rotation = live ? _gridRotation : _gridGhost.transform.rotation;
            Vector3 across = live ? _gridQueueAcross : _gridAcross;
            Vector3 along = live ? _gridQueueAlong : _gridAlong;
            // While running, the cell at _gridNext is where the ghost is anchored, so drawing
            // starts one after it.
            for (int index = live ? _gridNext + 1 : 1; index < total; index++)
            {
                Vector3 position = GridCellPosition(index, width, origin, rotation, across, along);
                bool valid = GridInRange(position, _gridPreviewPiece);
                Matrix4x4 decoration = Matrix4x4.TRS(position, rotation, _gridGhost.transform.lossyScale);
                foreach (GridMesh mesh in _gridMeshes)
                    for (int sub = 0; sub < mesh.Mesh.subMeshCount; sub++)
                    {
                        // Out-of-reach cells, and submeshes without a material, use the red
                        // fallback without the property block.
                        Material material = valid && sub < mesh.Materials.Count && mesh.Materials[sub] ? mesh.Materials[sub] : _gridMaterial;
                        Graphics.DrawMesh(mesh.Mesh, decoration * mesh.Local, material, _gridGhost.layer, _camera, sub, valid ? mesh.Properties : null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
                    }
            }
        }

        /// <summary>
        /// Called from the rewritten UpdatePlacement IL. During a synthetic placement only Attack
        /// reports a fresh press, so the game places once; held, released and scroll inputs read as
        /// idle.
        /// </summary>
        private static bool GridButtonDown(string name) { var p = Instance; return !p || !p._gridExecuting ? ZInput.GetButtonDown(name) : name == "Attack"; }
        private static bool GridButton(string name) { var p = Instance; return (!p || !p._gridExecuting) && ZInput.GetButton(name); }
        private static bool GridButtonUp(string name) { var p = Instance; return (!p || !p._gridExecuting) && ZInput.GetButtonUp(name); }
        private static float GridScroll() { var p = Instance; return !p || !p._gridExecuting ? ZInput.GetMouseScrollWheel() : 0f; }
        /// <summary>
        /// True only during a synthetic placement and only for the ghost's own transform.
        /// </summary>
        private static bool GridOwnTransform(Transform target) { var p = Instance; return p && p._gridExecuting && p._gridGhost && target == p._gridGhost.transform; }
        /// <summary>
        /// Used in place of the transform setters in UpdatePlacementGhost, so during a synthetic
        /// placement the ghost stays on the queued cell and rotation.
        /// </summary>
        private static void GridGhostPosition(Transform target, Vector3 value) { target.position = GridOwnTransform(target) ? Instance._gridTarget : value; }
        private static void GridGhostRotation(Transform target, Quaternion value) { target.rotation = GridOwnTransform(target) ? Instance._gridRotation : value; }

        /// <summary>
        /// Opening saves and clears the UI selection; closing restores the saved one only if
        /// nothing is focused or the focus lies inside the grid canvas.
        /// </summary>
        private void GridUISelection(bool open)
        {
            EventSystem system = EventSystem.current; if (!system) return;
            if (open) { _gridPreviousSelection = system.currentSelectedGameObject; system.SetSelectedGameObject(null); }
            else
            {
                GameObject focused = system.currentSelectedGameObject;
                if (!focused || (_gridCanvas && focused.transform.IsChildOf(_gridCanvas.transform)))
                    system.SetSelectedGameObject(_gridPreviousSelection && _gridPreviousSelection.activeInHierarchy ? _gridPreviousSelection : null);
                _gridPreviousSelection = null;
            }
        }
        private void DestroyGridUI()
        {
            // Unsubscribing first stops the layout callback from running once the canvas is gone.
            Canvas.willRenderCanvases -= LayoutGridUI;
            if (_gridCanvas) { _gridCanvas.SetActive(false); Destroy(_gridCanvas); }
            _gridCanvas = _gridPanel = _gridHint = null;
            _gridToolbars = null; _gridHud = null; _gridAdjustButtons.Clear();
        }
        /// <summary>
        /// Needs the inventory's take-all button as a style template; until it exists this returns
        /// false and UpdateGridUI tries again next frame. The layout callback is subscribed once
        /// per canvas.
        /// </summary>
        private bool EnsureGridUI()
        {
            if (_gridCanvas) return true;
            if (!InventoryGui.instance) return false;
            _gridButtonTemplate = AccessTools.Field(typeof(InventoryGui), "m_takeAllButton").GetValue(InventoryGui.instance) as Button;
            if (!_gridButtonTemplate) return false;
            _gridFontTemplate = _gridButtonTemplate.GetComponentInChildren<TMP_Text>(true);
            if (!_gridFontTemplate) return false;

            _gridCanvas = new GameObject("Build camera live controls", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            _gridUICanvas = _gridCanvas.GetComponent<Canvas>();
            // An overlay canvas with sort order 32000 draws above the game's HUD canvases.
            _gridUICanvas.renderMode = RenderMode.ScreenSpaceOverlay; _gridUICanvas.sortingOrder = 32000;

            _gridPanel = GridPanel("Mouse adjustments", _gridCanvas.transform, GridPanelWidth, 300f);
            _gridPanel.GetComponent<Image>().raycastTarget = true;
            GridText(_gridPanel.transform, "Set preview size", 14, 8, 330, 32, 24, GridGold);
            GridCountControls(0, 48, "Columns", out _gridWidthText);
            _gridHeightLabel = GridCountControls(1, 92, "Rows", out _gridHeightText);
            _gridAuto = GridButton(_gridPanel.transform, "Auto", 14, 138, 104, 36, () => SetGridPlane(0));
            _gridWall = GridButton(_gridPanel.transform, "Upright", 128, 138, 104, 36, () => SetGridPlane(1));
            _gridFloor = GridButton(_gridPanel.transform, "Ground", 242, 138, 104, 36, () => SetGridPlane(2));
            _gridPanelStatus = GridText(_gridPanel.transform, "", 14, 180, 332, 72, 20, GridInk);
            GridButton(_gridPanel.transform, "Resume", 14, 256, 160, 32, () => SetGridMenu(false));
            GridButton(_gridPanel.transform, "Single piece", 186, 256, 160, 32, () => SetGridEnabled(false));

            _gridHint = GridPanel("Live build hint", _gridCanvas.transform, GridPanelWidth, 192f);
            _gridHint.GetComponent<Image>().raycastTarget = false;
            _gridHintTitle = GridText(_gridHint.transform, "", 14, 8, 332, 32, 24, GridGold);
            _gridHintText = GridText(_gridHint.transform, "", 14, 44, 332, 82, 20, GridInk);
            _gridHintStatus = GridText(_gridHint.transform, "", 14, 134, 332, 50, 20, GridInk);
            _gridHintText.alignment = _gridHintStatus.alignment = TextAlignmentOptions.TopLeft;
            Canvas.willRenderCanvases += LayoutGridUI;
            return true;
        }

        /// <summary>
        /// Builds a label, −, value and + row; its two buttons are kept so they can be disabled
        /// while a queue runs.
        /// </summary>
        private TMP_Text GridCountControls(int row, float y, string label, out TMP_Text value)
        {
            TMP_Text title = GridText(_gridPanel.transform, label, 14, y, 156, 36, 22, GridInk);
            _gridAdjustButtons.Add(GridButton(_gridPanel.transform, "−", 180, y, 38, 36, () => AdjustGridRow(row, -1)));
            value = GridText(_gridPanel.transform, "", 220, y, 84, 36, 24, GridInk);
            value.alignment = TextAlignmentOptions.Center;
            _gridAdjustButtons.Add(GridButton(_gridPanel.transform, "+", 308, y, 38, 36, () => AdjustGridRow(row, 1)));
            return title;
        }

        /// <summary>
        /// Runs before canvases render: scales the canvas to the safe area, collects toolbar slot
        /// rectangles in screen pixels, then asks GridHudLayout for a spot clear of them. The panel
        /// is hidden when nothing fits.
        /// </summary>
        private void LayoutGridUI()
        {
            if (!_gridCanvas || !_gridCanvas.activeInHierarchy) return;
            Rect safe = Screen.safeArea;
            // Safe-area coordinates are physical overlay pixels. Use an
            // explicit canvas scale instead of Unity's scale-with-resolution
            // rounding, and hide the guide whenever the safe area is too short.
            float scale = Mathf.Max(.1f, Mathf.Min(safe.width / 1920f, safe.height / 1080f));
            _gridUICanvas.scaleFactor = scale;
            // Toolbars are rescanned at most once a second, or at once when the HUD object
            // changes.
            if (_gridToolbars == null || _gridHud != Hud.instance || Time.unscaledTime >= _gridToolbarScanAt)
            {
                _gridHud = Hud.instance;
                _gridToolbars = _gridHud ? _gridHud.GetComponentsInChildren<HotkeyBar>(true) : Array.Empty<HotkeyBar>();
                _gridToolbarScanAt = Time.unscaledTime + 1f;
            }
            _gridToolbarBounds.Clear();
            foreach (HotkeyBar bar in _gridToolbars)
            {
                if (!bar || !bar.isActiveAndEnabled) continue;
                Canvas canvas = bar.GetComponentInParent<Canvas>();
                // A screen-space camera is not a perspective eye; pass null
                // for overlay mode so UGUI reports Unity's true screen rect.
                Camera toolbarCamera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                foreach (Transform transform in bar.transform)
                {
                    var item = transform as RectTransform;
                    if (!item || !transform.gameObject.activeInHierarchy) continue;
                    item.GetWorldCorners(_gridCorners);
                    Vector2 first = RectTransformUtility.WorldToScreenPoint(toolbarCamera, _gridCorners[0]);
                    float minX = first.x, maxX = first.x, minY = first.y, maxY = first.y;
                    for (int c = 1; c < 4; c++)
                    {
                        Vector2 point = RectTransformUtility.WorldToScreenPoint(toolbarCamera, _gridCorners[c]);
                        minX = Mathf.Min(minX, point.x); maxX = Mathf.Max(maxX, point.x);
                        minY = Mathf.Min(minY, point.y); maxY = Mathf.Max(maxY, point.y);
                    }
                    if (maxX > minX && maxY > minY) _gridToolbarBounds.Add(new GridHudLayout.Box(minX, minY, maxX - minX, maxY - minY));
                }
            }

            // The options panel is 300 high and the idle hint 36; the active hint is 192 for
            // gamepad and 252 for keyboard, which lists more keys.
            float height = _gridMenu ? 300f : !_gridEnabled ? 36f : ZInput.IsGamepadActive() ? 192f : 252f;
            var panelTransform = (RectTransform)(_gridMenu ? _gridPanel : _gridHint).transform;
            panelTransform.sizeDelta = new Vector2(GridPanelWidth, height);
            GridHudLayout.Box placement;
            bool fits = GridHudLayout.PlaceHint(new GridHudLayout.Box(safe.x, safe.y, safe.width, safe.height), scale,
                GridPanelWidth, height, _gridToolbarBounds, out placement);
            _gridPanel.SetActive(_gridMenu && fits);
            _gridHint.SetActive(!_gridMenu && fits);
            // Converts the chosen centre from screen pixels to canvas units around the screen
            // centre: at scale 1 on 1920 × 1080, a centre at (960, 900) becomes (0, 360).
            if (fits)
                panelTransform.anchoredPosition = (new Vector2(placement.X + placement.W * .5f, placement.Y + placement.H * .5f) -
                    new Vector2(Screen.width, Screen.height) * .5f) / scale;
        }

        /// <summary>
        /// A running queue or a recent timed message wins; then the missing piece and missing ghost
        /// hints; otherwise the size, so 3 × 2 reads "6 pieces · Place to build".
        /// </summary>
        private string GridLiveStatus()
        {
            if (GridBusy || Time.unscaledTime < _gridStatusUntil) return _gridStatus;
            if (!GridPieceAllowed(_player.GetSelectedPiece())) return "Choose a piece in the Build Menu.";
            if (!_gridGhost || !_gridGhost.activeInHierarchy) return "Aim at a surface to see the preview.";
            int total = _gridWidth * _gridHeight;
            return total.ToString() + (total == 1 ? " piece" : " pieces") + " · Place to build";
        }

        /// <summary>
        /// Hidden when inactive, behind a menu or without focus; otherwise it fills the hint with
        /// the current size, layout and bound keys and positions the panel.
        /// </summary>
        private void UpdateGridUI()
        {
            if (!Active || MenuBlocksCamera() || !Application.isFocused) { if (_gridCanvas) _gridCanvas.SetActive(false); return; }
            if (!EnsureGridUI()) return;
            _gridCanvas.SetActive(true);
            bool gamepad = ZInput.IsGamepadActive();
            string toggle = gamepad ? "LB + Y" : _gridKey.Value.ToString();
            string attackButton = ZInput.instance.GetBoundKeyString("Attack", true);
            if (Localization.instance != null) attackButton = Localization.instance.Localize(attackButton);
            // Falls back to generic text when the Attack binding has no printable name.
            if (string.IsNullOrEmpty(attackButton)) attackButton = "Place button";
            _gridHintTitle.gameObject.SetActive(_gridEnabled);
            _gridHintStatus.gameObject.SetActive(_gridEnabled);
            _gridHint.GetComponent<Image>().color = new Color(.055f, .05f, .04f, _gridEnabled ? .82f : .65f);
            if (_gridEnabled)
            {
                GridRect(_gridHintText.rectTransform, 14, 44, 332, gamepad ? 82 : 154);
                GridRect(_gridHintStatus.rectTransform, 14, gamepad ? 134 : 204, 332, gamepad ? 50 : 40);
                _gridHintText.alignment = TextAlignmentOptions.TopLeft;
                string rowAxis = string.IsNullOrEmpty(_gridBasis.RowLabel) ? "Rows" : _gridBasis.RowLabel;
                string planeLabel = _gridBasis.Label ?? "Select piece";
                _gridHintTitle.text = _gridWidth + " × " + _gridHeight + " · " + planeLabel;
                _gridHintText.text = gamepad
                    ? "← / → Width    ↑ / ↓ " + rowAxis + "\nLB + ↑ / ↓  Change layout\nLB + Y  Leave multi-build mode"
                    : "← / →  Fewer / more columns\n↑ / ↓  More / fewer rows\nShift + F9  Change layout\n" + attackButton + "  Build preview\n" + toggle + "  Leave multi-build mode";
                _gridHintStatus.text = GridLiveStatus();
            }
            else
            {
                GridRect(_gridHintText.rectTransform, 12, 0, 336, 36);
                _gridHintText.alignment = TextAlignmentOptions.MidlineLeft;
                _gridHintText.text = toggle + "  Enter multi-build mode";
            }
            if (_gridMenu)
            {
                _gridWidthText.text = _gridWidth.ToString();
                _gridHeightText.text = _gridHeight.ToString();
                _gridHeightLabel.text = "Rows (" + (_gridBasis.RowLabel ?? "height").ToLowerInvariant() + ")";
                _gridAuto.GetComponentInChildren<TMP_Text>().text = _gridLayoutMode == 0 ? "Auto ✓" : "Auto";
                _gridWall.GetComponentInChildren<TMP_Text>().text = _gridLayoutMode == 1 ? "Upright ✓" : "Upright";
                _gridFloor.GetComponentInChildren<TMP_Text>().text = _gridLayoutMode == 2 ? "Ground ✓" : "Ground";
                // Layout buttons are disabled while a queue runs, matching the checks in
                // SetGridPlane and AdjustGridRow.
                _gridWall.interactable = _gridFloor.interactable = _gridAuto.interactable = !GridBusy;
                _gridPanelStatus.text = GridBusy ? "Building paused. Use normal controls."
                    : "Click − / + to resize.\nUse normal controls. " + attackButton + " to build.\nAuto chooses the piece layout.";
                foreach (Button button in _gridAdjustButtons) button.interactable = !GridBusy;
            }
            LayoutGridUI();
        }
        /// <summary>
        /// A centred panel with a dark fill and a 2-pixel bronze strip on its left edge.
        /// </summary>
        private GameObject GridPanel(string name, Transform parent, float w, float h)
        {
            var panel = new GameObject(name, typeof(RectTransform), typeof(Image)); panel.transform.SetParent(parent, false);
            var rect = (RectTransform)panel.transform; rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f); rect.sizeDelta = new Vector2(w, h);
            panel.GetComponent<Image>().color = new Color(.055f, .05f, .04f, .9f);
            var edge = GridImage(panel.transform, "Subtle bronze edge", 0, 0, 0, 0, new Color(.48f, .39f, .22f, .6f));
            edge.rectTransform.anchorMin = new Vector2(0, 0); edge.rectTransform.anchorMax = new Vector2(0, 1); edge.rectTransform.offsetMin = Vector2.zero; edge.rectTransform.offsetMax = new Vector2(2, 0);
            return panel;
        }
        /// <summary>
        /// Anchors to the parent's top-left, so x runs right and y runs down from the top edge.
        /// </summary>
        private static void GridRect(RectTransform rect, float x, float y, float w, float h)
        {
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1); rect.pivot = new Vector2(0, 1); rect.anchoredPosition = new Vector2(x, -y); rect.sizeDelta = new Vector2(w, h);
        }
        private static void GridCopyImage(Image image, Image template)
        {
            image.sprite = template.sprite; image.type = template.type; image.color = template.color; image.material = template.material; image.pixelsPerUnitMultiplier = template.pixelsPerUnitMultiplier;
        }
        private Image GridImage(Transform parent, string name, float x, float y, float w, float h, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image)); go.transform.SetParent(parent, false);
            GridRect((RectTransform)go.transform, x, y, w, h); var image = go.GetComponent<Image>(); image.color = color; image.raycastTarget = false; return image;
        }
        private TMP_Text GridText(Transform parent, string text, float x, float y, float w, float h, int size, Color color)
        {
            var go = new GameObject("Text", typeof(RectTransform)); go.transform.SetParent(parent, false);
            GridRect((RectTransform)go.transform, x, y, w, h); var label = go.AddComponent<TextMeshProUGUI>();
            label.font = _gridFontTemplate.font; label.fontSharedMaterial = _gridFontTemplate.fontSharedMaterial;
            label.fontSize = size; label.enableAutoSizing = false; label.color = color; label.text = text;
            label.alignment = TextAlignmentOptions.MidlineLeft; label.textWrappingMode = TextWrappingModes.Normal; label.overflowMode = TextOverflowModes.Overflow; label.raycastTarget = false; return label;
        }
        /// <summary>
        /// Copies the template button's sprite, colours and transition; navigation is turned off so
        /// a gamepad cannot wander into the panel.
        /// </summary>
        private Button GridButton(Transform parent, string text, float x, float y, float w, float h, Action action)
        {
            var go = new GameObject(text, typeof(RectTransform), typeof(Image), typeof(GridPointerButton)); go.transform.SetParent(parent, false);
            GridRect((RectTransform)go.transform, x, y, w, h);
            Image image = go.GetComponent<Image>(); Image template = _gridButtonTemplate.GetComponent<Image>();
            if (template) GridCopyImage(image, template); else image.color = new Color(.23f, .18f, .1f);
            Button button = go.GetComponent<GridPointerButton>();
            button.targetGraphic = image; button.colors = _gridButtonTemplate.colors; button.transition = _gridButtonTemplate.transition == Selectable.Transition.SpriteSwap ? Selectable.Transition.SpriteSwap : Selectable.Transition.ColorTint; button.spriteState = _gridButtonTemplate.spriteState; button.navigation = new Navigation { mode = Navigation.Mode.None };
            // Clicks act only while the menu is open.
            button.onClick.AddListener(() => { if (_gridMenu) action(); });
            GridText(go.transform, text, 5, 0, w - 10, h, 21, GridGold).alignment = TextAlignmentOptions.Center;
            return button;
        }
        private Quaternion GridViewRotation { get { return _rotation; } }
        /// <summary>
        /// Clears the view adjustment and both focus motions.
        /// </summary>
        private void ResetGridCamera()
        {
            _gridViewAdjustment = Quaternion.identity;
            _gridFocusYaw.Reset();
            _gridFocusPitch.Reset();
            _gridFocusFrame = -1;
        }

        /// <summary>
        /// Re-derives yaw and pitch from the current rotation. DeltaAngle maps an Euler x of 350°
        /// to −10°, which is then held within −80° to 85°.
        /// </summary>
        private void LeaveGridCamera()
        {
            Quaternion current = GridViewRotation;
            _yaw = current.eulerAngles.y;
            float pitch = Mathf.DeltaAngle(0f, current.eulerAngles.x);
            _pitch = Mathf.Clamp(pitch, -80f, 85f);
            _rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            ResetGridCamera();
        }

        // Deliberately does not rotate the camera. Valheim samples Player.m_eye
        // for ray targets before these grid methods run, so turning here would
        // misalign the reticle and hover/collapse widget by one frame.
        private void UpdateGridCamera() { }

        // Tracks nested placement-ghost updates while multi-build is enabled;
        // each scope restores the depth it saved.
        private void BeginGridAimScope(Player player, out int previous)
        {
            // −1 tells EndGridAimScope that this call did not count, so nothing is restored.
            previous = -1;
            if (!Active || !_gridEnabled || _gridExecuting || !IsLocal(player)) return;
            previous = _gridAimDepth;
            _gridAimDepth++;
        }

        private void EndGridAimScope(int previous)
        {
            if (previous < 0) return;
            _gridAimDepth = previous;
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        private static class GridNativeAction
        {
            /// <summary>
            /// Native placement runs only when no grid input is captured and no queue runs, or when
            /// the call is the plugin's own synthetic one.
            /// </summary>
            private static bool Prefix(Player __instance)
            {
                var plugin = Instance;
                return !plugin || !plugin.Active || !plugin.IsLocal(__instance) || plugin._gridExecuting || (!plugin.GridCapturing && !plugin.GridBusy);
            }

            /// <summary>
            /// Replaces the ZInput button and scroll calls in UpdatePlacement by name with the
            /// static Grid wrappers, which take the same arguments and return the same types.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                foreach (var instruction in instructions)
                {
                    var method = instruction.operand as MethodInfo;
                    if (method != null && method.DeclaringType == typeof(ZInput))
                    {
                        string replacement = method.Name == "GetButtonDown" ? "GridButtonDown"
                            : method.Name == "GetButton" ? "GridButton"
                            : method.Name == "GetButtonUp" ? "GridButtonUp"
                            : method.Name == "GetMouseScrollWheel" ? "GridScroll"
                            : null;
                        if (replacement != null)
                            instruction.operand = typeof(BuildCamera).GetMethod(replacement, BindingFlags.NonPublic | BindingFlags.Static);
                    }
                    yield return instruction;
                }
            }
        }

        [HarmonyPatch(typeof(Player), "UpdateBuildGuiInput")]
        private static class GridKeepSelection
        {
            /// <summary>
            /// Build menu input is skipped during a synthetic placement, so the selected piece
            /// stays the one TickGridQueue checked.
            /// </summary>
            private static bool Prefix(Player __instance)
            {
                var plugin = Instance;
                return !plugin || !plugin.IsLocal(__instance) || !plugin._gridExecuting;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
        private static class GridStartInsteadOfSingle
        {
            /// <summary>
            /// With multi-build on, a normal placement press starts the queue instead and reports
            /// failure, so no single piece is placed. Synthetic calls run the original, and the
            /// postfix records their result.
            /// </summary>
            private static bool Prefix(Player __instance, Piece __0, ref bool __result)
            {
                var plugin = Instance;
                if (!plugin || !plugin.Active || !plugin.IsLocal(__instance) || !plugin._gridEnabled || plugin._gridExecuting)
                    return true;
                plugin.BeginGrid(__0);
                __result = false;
                return false;
            }

            private static void Postfix(Player __instance, bool __result)
            {
                var plugin = Instance;
                if (plugin && plugin._gridExecuting && plugin.IsLocal(__instance))
                    plugin._gridPlaced = __result;
            }
        }

        [HarmonyPatch(typeof(Player), "PieceRayTest")]
        private static class GridTargetRay
        {
            /// <summary>
            /// During a synthetic placement the ray returns the queued cell. A probe along the
            /// saved normal, from clearance above to clearance below, fills in the real surface
            /// normal, piece and heightmap; with 2 m steps, clearance is max(0.25, 1.1) = 1.1 m
            /// over 2.2 m.
            /// </summary>
            private static bool Prefix(Player __instance, ref Vector3 __0, ref Vector3 __1, ref Piece __2, ref Heightmap __3, ref Collider __4, ref bool __result)
            {
                var plugin = Instance;
                if (!plugin || !plugin._gridExecuting || !plugin.IsLocal(__instance)) return true;
                __0 = plugin._gridTarget;
                __1 = plugin._gridNormal;
                __2 = null; __3 = null; __4 = null;
                RaycastHit hit;
                Vector3 normal = plugin._gridNormal.sqrMagnitude > .5f ? plugin._gridNormal : Vector3.up;
                int pieceMask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid", "Default_small");
                float clearance = Mathf.Max(.25f, Mathf.Max(plugin._gridStepX, Mathf.Max(plugin._gridStepY, plugin._gridStepZ)) * .55f);
                if (Physics.Raycast(plugin._gridTarget + normal * clearance, -normal, out hit, clearance * 2f, pieceMask, QueryTriggerInteraction.Ignore))
                {
                    __1 = hit.normal;
                    __2 = hit.collider.GetComponentInParent<Piece>();
                    __3 = hit.collider.GetComponent<Heightmap>();
                }
                // A 0.2 m downward probe through the cell finds a water collider, including
                // trigger colliders.
                if (Physics.Raycast(plugin._gridTarget + Vector3.up * .1f, Vector3.down, out hit, .2f, LayerMask.GetMask("Water"), QueryTriggerInteraction.Collide))
                    __4 = hit.collider;
                __result = plugin.GridInRange(plugin._gridTarget, plugin._gridPiece);
                return false;
            }

            /// <summary>
            /// Keeps the surface normal of each successful idle aim for later synthetic placements.
            /// </summary>
            private static void Postfix(Player __instance, Vector3 __1, bool __result)
            {
                var plugin = Instance;
                if (plugin && plugin.Active && plugin._gridEnabled && !plugin._gridExecuting && !plugin.GridBusy && plugin.IsLocal(__instance) && __result)
                    plugin._gridNormal = __1;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
        private static class GridExactGhost
        {
            /// <summary>
            /// Opens an aim scope, and during a synthetic placement places the ghost on the queued
            /// cell before the game positions it.
            /// </summary>
            private static void Prefix(Player __instance, out int __state)
            {
                var plugin = Instance;
                __state = -1;
                if (plugin) plugin.BeginGridAimScope(__instance, out __state);
                if (plugin && plugin._gridExecuting && plugin.IsLocal(__instance) && plugin._gridGhost)
                    plugin._gridGhost.transform.SetPositionAndRotation(plugin._gridTarget, plugin._gridRotation);
            }

            private static void Finalizer(int __state)
            {
                var plugin = Instance;
                if (plugin) plugin.EndGridAimScope(__state);
            }

            /// <summary>
            /// Replaces the Transform position and rotation setters in UpdatePlacementGhost with
            /// the Grid wrappers. Fewer than two of either throws, which makes PatchAll fail in
            /// Awake and leaves the plugin inactive.
            /// </summary>
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                int positions = 0, rotations = 0;
                foreach (var instruction in instructions)
                {
                    var method = instruction.operand as MethodInfo;
                    if (method != null && method.DeclaringType == typeof(Transform))
                    {
                        if (method.Name == "set_position" || method.Name == "set_rotation")
                        {
                            bool position = method.Name == "set_position";
                            instruction.opcode = OpCodes.Call;
                            instruction.operand = typeof(BuildCamera).GetMethod(position ? nameof(GridGhostPosition) : nameof(GridGhostRotation), BindingFlags.NonPublic | BindingFlags.Static);
                            if (position) positions++; else rotations++;
                        }
                    }
                    yield return instruction;
                }
                if (positions < 2 || rotations < 2) throw new InvalidOperationException("Unsupported grid ghost positioning layout.");
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class GridMenuCursor
        {
            /// <summary>
            /// Runs after the game's own mouse capture, so the grid menu's cursor state wins.
            /// </summary>
            private static void Postfix()
            {
                var plugin = Instance;
                if (plugin && plugin.Active && plugin._gridMenu) plugin.GridCursor();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Show", new Type[] { typeof(Container), typeof(int) })]
        private static class GridMenuInventoryGuard
        {
            // Blocks opening a container inventory while grid input is captured.
            private static bool Prefix()
            {
                var plugin = Instance;
                return !plugin || !plugin.Active || !plugin.GridCapturing;
            }
        }

        [HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
        private static class GridMenuEscapeGuard
        {
            /// <summary>
            /// Holds back the pause menu's update while grid input is captured, unless the menu is
            /// already open and needs its update to close.
            /// </summary>
            private static bool Prefix()
            {
                var plugin = Instance;
                return !plugin || !plugin.Active || Menu.IsVisible() || !plugin.GridCapturing;
            }
        }
    }
}
