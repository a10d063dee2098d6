/*
 * Pure math and small per-frame state machines for a free build camera: range and ray limits,
 * view-relative movement, stick shaping, vector clamps and debounced toggles. The toggle and
 * motion types keep their own timers and expect one Step per frame with that frame's delta time,
 * while Clamp swaps NaN or infinity for a fallback before limiting a value.
 */
using System;

namespace ValheimBuildCamera
{
    internal static class CameraMath
    {
        /// <summary>
        /// The base is held to minimumBase..25 and the multiplier to 1..2, so base 40, minimum 10
        /// and multiplier 1.5 give 25 * 1.5 = 37.5.
        /// </summary>
        internal static float FreeCameraRange(float baseMetres, float minimumBase, float multiplier)
        {
            return Clamp(baseMetres, 25f, minimumBase, 25f) *
                Clamp(multiplier, 2f, 1f, 2f);
        }

        internal static float BuildRayDistance(float cameraEyeDistance, float appliedReach, float pieceExtraDistance)
        {
            // Negative extra distance counts as 0 and the result is never below 50, so 6 + 8 + 2 +
            // 1 = 17 still yields 50.
            return Math.Max(50f, cameraEyeDistance + appliedReach + Math.Max(0f, pieceExtraDistance) + 1f);
        }

        internal static MovementVector ViewRelativeMovement(
            float yawDegrees, float pitchDegrees, float strafe, float vertical, float forward)
        {
            double yawRadians = yawDegrees * Math.PI / 180.0;
            double pitchRadians = pitchDegrees * Math.PI / 180.0;
            float sinYaw = (float)Math.Sin(yawRadians);
            float cosYaw = (float)Math.Cos(yawRadians);
            float cosPitch = (float)Math.Cos(pitchRadians);
            float sinPitch = (float)Math.Sin(pitchRadians);

            // Right stays level while forward follows pitch, with positive pitch pointing down,
            // and vertical is added straight to Y; at yaw 90 right is (0,0,-1) and forward at zero
            // pitch is (1,0,0).
            float rightX = cosYaw, rightZ = -sinYaw;
            float forwardX = sinYaw * cosPitch, forwardY = -sinPitch, forwardZ = cosYaw * cosPitch;
            return new MovementVector(
                rightX * strafe + forwardX * forward,
                vertical + forwardY * forward,
                rightZ * strafe + forwardZ * forward);
        }

        internal static void PrecisionStick(ref float x, ref float y)
        {
            x = Clamp(x, 0f, -1f, 1f);
            y = Clamp(y, 0f, -1f, 1f);
            float magnitude = (float)Math.Sqrt(x * x + y * y);
            if (magnitude <= 0.08f) { x = y = 0f; return; }

            // Remaps magnitude 0.08..1 onto 0..1, capped because diagonals reach about 1.41, then
            // curves it while keeping the direction: magnitude 0.54 gives ring 0.5 and output
            // 0.3375, and full deflection stays 1.
            float ring = Math.Min(1f, (magnitude - 0.08f) / 0.92f);
            float output = ring * (0.35f + 0.65f * ring);
            x = x / magnitude * output;
            y = y / magnitude * output;
        }

        internal static float Clamp(float value, float fallback, float min, float max)
        {
            // The fallback is returned without range checking, and min wins when min is greater
            // than max.
            if (float.IsNaN(value) || float.IsInfinity(value)) return fallback;
            return Math.Max(min, Math.Min(max, value));
        }

        internal static void NormalizeInput(ref float x, ref float y, ref float z)
        {
            float magnitude = x * x + y * y + z * z;
            // Vectors no longer than 1 pass unchanged, so only over-length input is cut to unit
            // length.
            if (magnitude <= 1f) return;

            float scale = (float)Math.Sqrt(magnitude);
            x /= scale;
            y /= scale;
            z /= scale;
        }

        internal static void ClampToSphere(ref float x, ref float y, ref float z, float radius)
        {
            float magnitude = x * x + y * y + z * z;
            // Points outside are pulled onto the sphere, so (6,8,0) with radius 5 becomes (3,4,0);
            // near-zero vectors are skipped before dividing by their length.
            if (magnitude <= radius * radius || magnitude < 1e-10f) return;

            float scale = (float)Math.Sqrt(magnitude);
            float restore = radius / scale;
            x *= restore;
            y *= restore;
            z *= restore;
        }

        internal static bool ControllerToggleEligible(
            bool enabled, bool localPlayerPresent, bool modal, bool active, bool hasBuildingTool)
        {
            return enabled && localPlayerPresent && !modal && (active || hasBuildingTool);
        }
    }

    /// <summary>
    /// Fires once after 0.5 s of holding; each step adds at most 0.1 s, so it takes at least five
    /// steps, and only a release rearms it.
    /// </summary>
    internal sealed class HoldToggle
    {
        float _held;
        bool _fired;

        internal bool Step(bool pressed, float dt)
        {
            if (!pressed) { _held = 0; _fired = false; return false; }
            _held += CameraMath.Clamp(dt, 0f, 0f, 0.1f);
            if (_fired || _held < 0.5f) return false;
            _fired = true;
            return true;
        }

        internal void Reset() { _held = 0; _fired = false; }
    }

    /// <summary>
    /// Fires once per press sequence when both buttons are down and they either joined within 0.35
    /// s of the first press or have been down together for 0.25 s; the latch clears only when both
    /// are released, and letting go of one restarts _bothHeld.
    /// </summary>
    internal sealed class ButtonChordToggle
    {
        float _window, _bothHeld;
        bool _fired;

        internal bool Step(bool left, bool right, float dt)
        {
            dt = CameraMath.Clamp(dt, 0f, 0f, 0.1f);
            if (!left && !right) { Reset(); return false; }

            _window = Math.Min(2f, _window + dt);
            if (left && right)
            {
                _bothHeld = Math.Min(1f, _bothHeld + dt);
                if (!_fired && (_window <= 0.35f || _bothHeld >= 0.25f)) { _fired = true; return true; }
            }
            else _bothHeld = 0;
            return false;
        }

        internal void Reset() { _window = _bothHeld = 0; _fired = false; }
    }

    internal struct GridFocusMotion
    {
        internal float Angle, Velocity;

        internal void Reset() { Angle = Velocity = 0; }

        internal void Step(float target, float dt)
        {
            if (float.IsNaN(target) || float.IsInfinity(target) ||
                float.IsNaN(dt) || float.IsInfinity(dt) || dt <= 0) return;
            dt = Math.Min(dt, 0.1f);

            // Wraps the error to -180..180 so motion takes the short way, but Angle itself is
            // never wrapped, so Angle 350 with target 10 aims at 370.
            float delta = (target - Angle) % 360f;
            if (delta > 180f) delta -= 360f;
            if (delta < -180f) delta += 360f;
            target = Angle + delta;

            // Exact critically damped spring step at rate 16 per second, so the offset from the
            // target and the velocity decay together.
            double decay = Math.Exp(-16 * dt);
            double difference = Angle - target;
            double carriedVelocity = Velocity + 16 * difference;
            float angle = target + (float)((difference + carriedVelocity * dt) * decay);
            float velocity = (float)((Velocity - 16 * carriedVelocity * dt) * decay);

            // Snaps onto the target when the step crosses it or once motion has settled.
            if (delta != 0 && (target - Angle) * (angle - target) > 0) { angle = target; velocity = 0; }
            if (Math.Abs(angle - target) < 0.0001f && Math.Abs(velocity) < 0.002f) { angle = target; velocity = 0; }
            Angle = angle;
            Velocity = velocity;
        }
    }

    /// <summary>
    /// A key press is stored with its frame and reported on a later frame. Due is checked before
    /// this frame's press is recorded. The chord reports at once but is stepped even when
    /// disallowed, so a disallowed fire is consumed.
    /// </summary>
    internal sealed class CameraToggleInput
    {
        readonly ButtonChordToggle _chord = new ButtonChordToggle();
        int _keyboardFrame = -1;
        bool _waitForRelease;

        internal bool HasPendingKeyboard { get { return _keyboardFrame >= 0; } }

        internal bool Step(
            int frame, bool keyDown, bool keyboardAllowed,
            bool left, bool right, bool controllerAllowed, float dt)
        {
            // After Reset(true), all input is ignored until the key and both buttons are up.
            if (_waitForRelease)
            {
                if (keyDown || left || right) return false;
                _waitForRelease = false;
            }

            bool chord = _chord.Step(left, right, dt);
            if (!keyboardAllowed) CancelPending();
            bool keyboardDue = HasPendingKeyboard && frame > _keyboardFrame;
            if ((chord && controllerAllowed) || keyboardDue)
            {
                CancelPending();
                return true;
            }
            if (keyDown && keyboardAllowed) _keyboardFrame = frame;
            return false;
        }

        internal void CancelPending() { _keyboardFrame = -1; }

        internal void Reset(bool waitForRelease)
        {
            CancelPending();
            _chord.Reset();
            _waitForRelease = waitForRelease;
        }
    }
}
