/*
 * While the free build camera is active, lets the player toggle a local clear view. EnvMan.SetEnv
 * is patched so it gets a fogless clone of the "Clear" preset at full day intensity with a fixed
 * 0.5 day fraction, and mist particle renderers are switched off only while the main camera
 * renders. Initialize binds the key and controller settings and hooks the camera callbacks, Tick
 * runs toggle input once per frame, Draw shows a clickable status button, and Stop or Shutdown put
 * back the natural environment and renderer states. While the chord is in use, a ZInput patch
 * reports five gamepad button names as not pressed, and ClearViewInput turns the chord into a
 * single press.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValheimBuildCamera
{
    public static class ClearBuildingView
    {
        static BaseUnityPlugin owner;
        static ConfigEntry<KeyboardShortcut> key;
        static ConfigEntry<bool> controller;
        static bool enabled, cameraActive, blocked, warned;
        static float captureUntil;
        static EnvMan manager;
        static EnvSetup clear, natural;
        static float naturalDay, naturalNight, naturalMorning, naturalEvening;
        static Camera renderingCamera;
        static GUIStyle buttonStyle;
        static readonly ClearViewInput input = new ClearViewInput();
        static int inputFrame = -1;

        /// <summary>
        /// Open-instance delegate to the private SetEnv, with the EnvMan as first argument; SetEnv
        /// is patched, so calls through it also pass VisualEnvironment.Prefix and the transpiled
        /// day fraction.
        /// </summary>
        static readonly Action<EnvMan, EnvSetup, float, float, float, float, float> ApplyEnvironment =
            (Action<EnvMan, EnvSetup, float, float, float, float, float>)Delegate.CreateDelegate(
                typeof(Action<EnvMan, EnvSetup, float, float, float, float, float>),
                AccessTools.Method(typeof(EnvMan), "SetEnv"));
        /// <summary>
        /// observed holds components already scanned, mist the particle renderers to hide, and
        /// hidden each renderer's forceRenderingOff value from before BeforeCamera changed it.
        /// </summary>
        static readonly HashSet<Component> observed = new HashSet<Component>();
        static readonly HashSet<Renderer> mist = new HashSet<Renderer>();
        static readonly Dictionary<Renderer, bool> hidden = new Dictionary<Renderer, bool>();
        static readonly FieldInfo LocalMistParticles = AccessTools.Field(typeof(MistEmitter), "m_psystem");
        static readonly FieldInfo DistantMistParticles = AccessTools.Field(typeof(DistantFogEmitter), "m_psystems");

        /// <summary>
        /// Clear view applies only while it is toggled on, the camera is active, the plugin
        /// component is enabled and a local player exists.
        /// </summary>
        static bool Active
        { get { return enabled && cameraActive && owner && owner.isActiveAndEnabled && Player.m_localPlayer; } }

        public static void Initialize(BaseUnityPlugin plugin)
        {
            owner = plugin;
            key = plugin.Config.Bind("Controls", "ClearBuildingViewKey",
                new KeyboardShortcut(KeyCode.F11),
                "While free build camera is active, toggle local sunny noon and hide weather fog/Mistlands mist. Real time/weather keep running. Restores on camera exit.");
            controller = plugin.Config.Bind("Controls", "ClearBuildingViewController", true,
                "Hold left stick click and press Y (L3 + Triangle) in free build camera to toggle clear midday lighting and mist removal.");
            // Removing before adding keeps a repeated Initialize from registering the callbacks
            // twice.
            Camera.onPreCull -= BeforeCamera;
            Camera.onPostRender -= AfterCamera;
            Camera.onPreCull += BeforeCamera;
            Camera.onPostRender += AfterCamera;
        }

        public static void Tick(bool active, bool menuBlocked)
        {
            cameraActive = active;
            blocked = menuBlocked;
            if (!active) { Stop(); return; }
            // Runs at most once per frame however often Tick is called; RestoreMist then puts back
            // any renderer still hidden from an earlier render.
            if (inputFrame == Time.frameCount) return;
            inputFrame = Time.frameCount;
            RestoreMist();

            bool eligible = !blocked && Application.isFocused && owner && owner.isActiveAndEnabled;
            bool chord = ChordHeld();
            // Keeps capturing gamepad buttons for 0.15 s after the chord was last seen, so
            // CaptureChord still blocks them briefly after release.
            if (eligible && chord) captureUntil = Time.unscaledTime + 0.15f;
            // The key toggles on its own IsDown, while the chord toggles only on a fresh press as
            // ClearViewInput decides.
            if (input.Step(eligible, eligible && key != null && key.Value.IsDown(), chord)) Toggle();
        }

        static bool ChordHeld()
        {
            if (controller == null || !controller.Value) return false;
            Gamepad gamepad = Gamepad.current;
            return gamepad != null && gamepad.leftStickButton.isPressed && gamepad.buttonNorth.isPressed;
        }

        static void Toggle()
        {
            try
            {
                if (enabled)
                {
                    // enabled is cleared before RefreshNatural so the re-run SetEnv prefix lets
                    // the natural environment through.
                    enabled = false;
                    RestoreMist();
                    RefreshNatural();
                }
                else
                {
                    EnvMan env = EnvMan.instance;
                    if (!env || !PrepareClear(env))
                    {
                        Notify("Clear building view unavailable: clear weather preset was not found.");
                        return;
                    }
                    // enabled is set before RefreshNatural so the re-run SetEnv swaps to the clear
                    // preset at once; existing mist sources are scanned now, and later ones
                    // through the Update postfixes.
                    enabled = true;
                    foreach (ParticleMist particleMist in UnityEngine.Object.FindObjectsByType<ParticleMist>(FindObjectsSortMode.None))
                        Observe(particleMist);
                    foreach (MistEmitter emitter in UnityEngine.Object.FindObjectsByType<MistEmitter>(FindObjectsSortMode.None))
                        Observe(emitter);
                    foreach (DistantFogEmitter fog in UnityEngine.Object.FindObjectsByType<DistantFogEmitter>(FindObjectsSortMode.None))
                        Observe(fog);
                    RefreshNatural();
                }
                Notify(enabled ? "Clear building view ON: sunny noon, mist hidden (only you)." : "Clear building view OFF: normal weather and time restored.");
            }
            catch (Exception error) { Stop(); Warn(error); }
        }

        static bool PrepareClear(EnvMan env)
        {
            // The cache belongs to one EnvMan, and a new instance drops it.
            if (manager != env) { manager = env; clear = null; natural = null; }
            if (clear != null) return true;

            // Finds the preset by name, ignoring case; without it clear view cannot turn on.
            EnvSetup source = env.m_environments.Find(e => string.Equals(e.m_name, "Clear", StringComparison.OrdinalIgnoreCase));
            if (source == null) return false;

            // The cached clear preset is the clone with all four fog densities zeroed, no particle
            // systems or env object, and no rain clouds.
            clear = source.Clone();
            clear.m_fogDensityDay = clear.m_fogDensityNight = clear.m_fogDensityMorning = clear.m_fogDensityEvening = 0f;
            clear.m_psystems = null;
            clear.m_envObject = null;
            clear.m_rainCloudAlpha = 0f;
            return true;
        }

        static void RefreshNatural()
        {
            // Re-applies the last environment the prefix recorded, but only for the same EnvMan
            // and only when the main camera, CameraEffects and AudioMan exist.
            if (manager && manager == EnvMan.instance && natural != null &&
                Utils.GetMainCamera() && CameraEffects.instance && AudioMan.instance)
                ApplyEnvironment(manager, natural, naturalDay, naturalNight, naturalMorning, naturalEvening, 0f);
        }

        public static void Stop()
        {
            // Only a view that was on needs the natural environment re-applied; the sets are
            // emptied so the next enable scans mist again.
            bool wasEnabled = enabled;
            enabled = false;
            cameraActive = false;
            captureUntil = 0;
            input.Reset();
            RestoreMist();
            observed.Clear();
            mist.Clear();
            if (wasEnabled)
            {
                try { RefreshNatural(); }
                catch (Exception error) { Warn(error); }
            }
        }

        public static void Shutdown()
        {
            Stop();
            Camera.onPreCull -= BeforeCamera;
            Camera.onPostRender -= AfterCamera;
            owner = null;
            manager = null;
            natural = null;
            clear = null;
            buttonStyle = null;
        }

        /// <summary>
        /// Losing focus drops the chord arming and capture time and restores hidden renderers, but
        /// clear view itself stays on.
        /// </summary>
        public static void FocusChanged(bool focused)
        { if (!focused) { input.Reset(); captureUntil = 0; RestoreMist(); } }

        public static void Draw(bool active, bool menuBlocked)
        {
            if (!active || menuBlocked || !Application.isFocused || key == null) return;
            if (buttonStyle == null)
            {
                buttonStyle = new GUIStyle(GUI.skin.button);
                buttonStyle.fontSize = 16; buttonStyle.alignment = TextAnchor.MiddleCenter;
                buttonStyle.normal.textColor = new Color(1.00f, 0.86f, 0.55f);
            }
            // The previous GUI.matrix is restored in finally so later GUI drawing is not scaled.
            Matrix4x4 matrix = GUI.matrix;
            try
            {
                // Scales from a 1080-line reference, never below 0.65, and centres the 440-wide
                // button in scaled units: at 2560x1440 the scale is 1.33 and x = (1920 - 440) / 2
                // = 740.
                float scale = Mathf.Max(0.65f, Screen.height / 1080f);
                GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
                string chordText = ZInput.IsGamepadActive() && controller.Value ? "LS click + Y" : key.Value.ToString();
                string label = "Clear building view: " + (enabled ? "ON" : "OFF") + "   [" + chordText + "]";
                if (GUI.Button(new Rect((Screen.width / scale - 440f) * 0.5f, 76f, 440f, 34f), label, buttonStyle)) Toggle();
            }
            finally { GUI.matrix = matrix; }
        }

        static void Observe(Component component)
        {
            // Each component is scanned once, only while Active, until Stop empties observed, so
            // the per-frame Update postfixes cost one set lookup after the first scan.
            if (!Active || !component || !observed.Add(component)) return;

            // Takes every particle renderer under the component, inactive ones included, plus
            // those reached through the emitters' private particle fields.
            foreach (ParticleSystemRenderer particleRenderer in component.GetComponentsInChildren<ParticleSystemRenderer>(true))
                mist.Add(particleRenderer);
            if (component is MistEmitter && LocalMistParticles != null)
                AddParticles(LocalMistParticles.GetValue(component) as ParticleSystem);
            if (component is DistantFogEmitter && DistantMistParticles != null)
            {
                ParticleSystem[] systems = DistantMistParticles.GetValue(component) as ParticleSystem[];
                if (systems != null)
                    foreach (ParticleSystem system in systems) AddParticles(system);
            }
        }

        static void AddParticles(ParticleSystem particles)
        {
            if (!particles) return;
            ParticleSystemRenderer particleRenderer = particles.GetComponent<ParticleSystemRenderer>();
            if (particleRenderer) mist.Add(particleRenderer);
        }

        static void BeforeCamera(Camera camera)
        {
            if (!Active || camera != Utils.GetMainCamera()) return;
            // Only the main camera's render hides mist; RestoreMist runs first so a renderer still
            // forced off is not recorded as originally off.
            RestoreMist();
            renderingCamera = camera;
            foreach (Renderer mistRenderer in mist)
            {
                if (!mistRenderer) continue;
                hidden[mistRenderer] = mistRenderer.forceRenderingOff;
                mistRenderer.forceRenderingOff = true;
            }
        }

        static void AfterCamera(Camera camera)
        {
            // Mist comes back once the camera that hid it finishes, so other cameras still draw
            // it.
            if (camera == renderingCamera) RestoreMist();
        }

        static void RestoreMist()
        {
            foreach (KeyValuePair<Renderer, bool> entry in hidden)
                if (entry.Key) entry.Key.forceRenderingOff = entry.Value;
            hidden.Clear();
            renderingCamera = null;
        }

        static void Notify(string message)
        {
            if (MessageHud.instance)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, message, 0, null, false, true);
        }

        static void Warn(Exception error)
        { if (!warned && owner) { warned = true; Debug.LogWarning("Free Build Cam clear view: " + error); } }

        public static float VisualFraction(float naturalFraction)
        {
            // While clear view is on, SetEnv reads 0.5 in place of the smooth day fraction;
            // otherwise the value passes through.
            if (!Active || clear == null) return naturalFraction;
            return 0.5f;
        }

        [HarmonyPatch(typeof(EnvMan), "SetEnv")]
        static class VisualEnvironment
        {
            static void Prefix(EnvMan __instance, ref EnvSetup env, ref float dayInt, ref float nightInt,
                ref float morningInt, ref float eveningInt)
            {
                // The natural arguments are recorded whenever the camera is active, even with
                // clear view off, so RefreshNatural can put them back later.
                if (!owner || !cameraActive) return;
                if (manager != __instance) { manager = __instance; clear = null; }

                natural = env;
                naturalDay = dayInt;
                naturalNight = nightInt;
                naturalMorning = morningInt;
                naturalEvening = eveningInt;
                // Then, only when Active and a Clear preset exists, the call is redirected to the
                // clear preset with day intensity 1 and the other intensities 0.
                if (!Active || !PrepareClear(__instance)) return;

                env = clear;
                dayInt = 1f;
                nightInt = morningInt = eveningInt = 0f;
            }

            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                FieldInfo fraction = AccessTools.Field(typeof(EnvMan), "m_smoothDayFraction");
                int count = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    yield return instruction;
                    // The inserted call takes the loaded float off the stack and leaves
                    // VisualFraction's result in its place.
                    if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, fraction))
                    {
                        count++;
                        yield return new CodeInstruction(OpCodes.Call,
                            AccessTools.Method(typeof(ClearBuildingView), "VisualFraction"));
                    }
                }
                // Any count other than one throws, so the patch fails rather than change the wrong
                // value.
                if (count != 1)
                    throw new InvalidOperationException(
                        "Expected one visual sun-angle day fraction in EnvMan.SetEnv; found " + count);
            }
        }

        /// <summary>
        /// These postfixes pass each updated mist component to Observe.
        /// </summary>
        [HarmonyPatch(typeof(ParticleMist), "Update")]
        static class TrackMist
        {
            static void Postfix(ParticleMist __instance) { Observe(__instance); }
        }

        [HarmonyPatch(typeof(MistEmitter), "Update")]
        static class TrackLocalFog
        {
            static void Postfix(MistEmitter __instance) { Observe(__instance); }
        }

        [HarmonyPatch(typeof(DistantFogEmitter), "Update")]
        static class TrackDistantFog
        {
            static void Postfix(DistantFogEmitter __instance) { Observe(__instance); }
        }

        [HarmonyPatch]
        static class CaptureChord
        {
            static IEnumerable<MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(ZInput), "GetButton", new[] { typeof(string) });
                yield return AccessTools.Method(typeof(ZInput), "GetButtonDown", new[] { typeof(string) });
                yield return AccessTools.Method(typeof(ZInput), "GetButtonUp", new[] { typeof(string) });
            }

            /// <summary>
            /// For the five listed names, answers false and skips the original while the chord is
            /// held or before captureUntil, but only when the camera is active, unblocked and
            /// focused and the controller option is on.
            /// </summary>
            static bool Prefix(string name, ref bool __result)
            {
                if (!cameraActive || blocked || !Application.isFocused || !owner || !owner.isActiveAndEnabled ||
                    controller == null || !controller.Value) return true;
                if (name != "JoyLStick" && name != "JoyButtonY" && name != "JoyInventory" &&
                    name != "JoyCrouch" && name != "JoyRun") return true;
                if (!ChordHeld() && Time.unscaledTime >= captureUntil) return true;

                __result = false;
                return false;
            }
        }
    }

    /// <summary>
    /// Fires only when the chord is down after a step that saw it up while allowed, so a chord
    /// already held when input becomes allowed must be released first; disallowed steps disarm it.
    /// </summary>
    public sealed class ClearViewInput
    {
        bool armed;

        public bool Step(bool allowed, bool keyDown, bool chord)
        {
            if (!allowed) { armed = false; return false; }
            bool chordPressed = chord && armed;
            armed = !chord;
            return keyDown || chordPressed;
        }

        public void Reset() { armed = false; }
    }
}
