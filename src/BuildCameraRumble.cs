using HarmonyLib;
using UnityEngine;

namespace ValheimBuildCamera
{
    /// <summary>
    /// Mutes gamepad rumble and camera shake for the build camera.
    /// </summary>
    internal static class BuildCameraRumble
    {
        /// <summary>
        /// The shake intensity field is private, so a field ref reaches it.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameCamera, float> Shake = AccessTools.FieldRefAccess<GameCamera, float>("m_shakeIntensity");

        [HarmonyPatch(typeof(ZInput), "InternalSetGamepadRumble")]
        private static class SuppressFreeCameraRumble
        {
            // Suppress rumble while the build camera session is active.
            private static bool Prefix() => !BuildCamera.Instance || !BuildCamera.Instance.Active;
        }

        internal static void Stop()
        {
            // Stop the camera shake source, then the active motor state.
            if (GameCamera.instance) Shake(GameCamera.instance) = 0;
            ZInput.StopGamepadRumble();
        }
    }
}
