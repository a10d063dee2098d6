using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimBuildCamera
{
    // Valheim's Button inherits Selectable's submit/navigation entry points.
    // A pointer-only subclass retains native correctly-sized fonts, colors,
    // and the Click event while preventing hover or UI submit from selecting
    // one of the three mutually exclusive dimensions.
    public sealed class GridPointerButton : Button
    {
        /// <summary>
        /// Empty overrides drop submit and navigation, while pointer clicks still raise onClick.
        /// </summary>
        public override void OnSubmit(BaseEventData data) { }
        public override void OnMove(AxisEventData data) { }
    }
}
