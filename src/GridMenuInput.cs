/*
 * Converts per-frame button states into menu actions. Sample ORs named joystick inputs with flags
 * supplied by the caller. Poll compares each state with the previous one to produce rising-edge
 * toggles and timed repeats, and Resize applies those actions to grid width, height and layout.
 * Poll keeps the prior state and repeat timers, so it needs one call per frame with increasing
 * time.
 */
using System;

namespace ValheimBuildCamera
{
    // Turns sampled gamepad buttons into consumable rising edges and repeats
    // before the grid window, toolbar, or placement can react.
    internal sealed class GridMenuInput
    {
        internal struct State
        {
            internal bool Modifier, Chord, Accept, Back, Single, Left, Right, Up, Down;
        }

        internal struct Actions
        {
            internal bool Toggle, Modifier;
            internal int Horizontal, Vertical, LayoutStep;
        }

        internal static State Sample(
            Func<string, bool> read,
            bool lb,
            bool y,
            bool a,
            bool b,
            bool left,
            bool right,
            bool up,
            bool down,
            float stickX,
            float stickY,
            bool x = false)
        {
            return new State
            {
                Modifier = read("JoyLBumper") || lb,
                Chord = (read("JoyLBumper") || lb) && (read("JoyButtonY") || y),
                Accept = read("JoyButtonA") || a,
                Back = read("JoyButtonB") || b,
                Single = read("JoyButtonX") || x,
                Left = read("JoyDPadLeft") || left,
                Right = read("JoyDPadRight") || right,
                Up = read("JoyDPadUp") || up,
                Down = read("JoyDPadDown") || down
            };
        }

        private State previous;
        private float horizontalAt, verticalAt;
        private int lastHorizontal, lastVertical;

        internal Actions Poll(State state, float time)
        {
            // Vertical is +1 for Down and -1 for Up; LayoutStep counts Down or Up only on a new
            // press, or when the modifier was just pressed while the direction was already held,
            // so holding both does not repeat.
            var actions = new Actions
            {
                Toggle = state.Chord && !previous.Chord,
                Modifier = state.Modifier,
                Horizontal = Repeat((state.Right ? 1 : 0) - (state.Left ? 1 : 0), time, ref lastHorizontal, ref horizontalAt),
                Vertical = Repeat((state.Down ? 1 : 0) - (state.Up ? 1 : 0), time, ref lastVertical, ref verticalAt),
                LayoutStep = state.Modifier
                    ? ((state.Down && (!previous.Down || !previous.Modifier) ? 1 : 0)
                       - (state.Up && (!previous.Up || !previous.Modifier) ? 1 : 0))
                    : 0
            };
            previous = state;
            return actions;
        }

        private static int Repeat(int value, float time, ref int previousValue, ref float next)
        {
            // Releasing resets; a new direction fires at once and arms a 0.4-second delay, then
            // holding fires every 0.14 seconds. Example: Right held from t=0 gives 1 at 0, 0 at
            // 0.2, 1 at 0.4 and 1 again at 0.54.
            if (value == 0) { previousValue = 0; return 0; }
            if (value != previousValue) { previousValue = value; next = time + .4f; return value; }
            if (time < next) return 0;
            next = time + .14f;
            return value;
        }

        // Dependency-free reducer: dimensions are clamped so invalid counts
        // cannot enter saved settings or the anchored window geometry.
        internal static void Resize(Actions input, bool busy, ref int width, ref int height, ref int layout)
        {
            if (busy) return;
            width = GridLayout.ClampCount(width + input.Horizontal);
            // Adding 3 keeps the remainder nonnegative: layout 0 with step -1 gives (0 - 1 + 3) %
            // 3 = 2. While the modifier is held, vertical input changes layout instead of height,
            // but width still follows horizontal input.
            if (input.Modifier) { layout = (layout + input.LayoutStep + 3) % 3; return; }
            height = GridLayout.ClampCount(height - input.Vertical);
        }

        internal void Reset()
        {
            // Repeat timers need no reset, because zeroing the last values makes the next press
            // fire at once and rearm them.
            previous = default(State);
            lastHorizontal = lastVertical = 0;
        }
    }
}
