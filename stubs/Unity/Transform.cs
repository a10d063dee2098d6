// Stand-in for the engine's Transform and RectTransform: a local pose under a parent, with the
// world pose derived from the hierarchy.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return _parent; } set { SetParent(value, true); } }
        public int childCount { get { return Children.Count; } }
        public IEnumerator GetEnumerator() { return new List<Transform>(Children).GetEnumerator(); }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            Vector3 scale = lossyScale;
            var before = Engine.ActiveBehaviours(gameObject);
            if (_parent != null) _parent.Children.Remove(this);
            _parent = newParent;
            if (_parent != null) _parent.Children.Add(this);
            if (worldPositionStays)
            {
                this.position = position;
                this.rotation = rotation;
                Vector3 parentScale = _parent != null ? _parent.lossyScale : Vector3.one;
                localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
            }
            Engine.SendActivation(before, Engine.ActiveBehaviours(gameObject));
        }

        public Vector3 position
        {
            get { return _parent == null ? localPosition : _parent.TransformPoint(localPosition); }
            set { localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return _parent == null ? localRotation : _parent.rotation * localRotation; }
            set { localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value; }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } }

        public Vector3 lossyScale
        {
            get { return _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale); }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }
        public Vector3 TransformPoint(Vector3 point) { return localToWorldMatrix.MultiplyPoint3x4(point); }
        public Vector3 InverseTransformPoint(Vector3 point) { return worldToLocalMatrix.MultiplyPoint3x4(point); }

        public bool IsChildOf(Transform other)
        {
            for (Transform node = this; node != null; node = node._parent)
                if (node == other) return true;
            return false;
        }

        /// <summary>
        /// Only a direct child whose name matches exactly is found; Unity's Transform.Find also
        /// follows paths such as "a/b" down the hierarchy.
        /// </summary>
        public Transform Find(string childName)
        {
            foreach (Transform child in Children) if (child.name == childName) return child;
            return null;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// These are stored on their own and never feed rect or the corners, unlike Unity, where
        /// setting them moves the edges through sizeDelta and anchoredPosition.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        public Rect rect
        {
            get
            {
                Vector2 parentSize = parent is RectTransform owner ? owner.rect.size : new Vector2(Screen.width, Screen.height);
                Vector2 size = new Vector2(sizeDelta.x + (anchorMax.x - anchorMin.x) * parentSize.x, sizeDelta.y + (anchorMax.y - anchorMin.y) * parentSize.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // Overlay canvases put their root at the screen's centre, so a slot's corners come out in
        // screen pixels, as the engine reports them for overlay canvases.
        public void GetWorldCorners(Vector3[] corners)
        {
            // Rotation and scale play no part in these corners, while Unity's GetWorldCorners
            // applies the full transform.
            Rect area = rect;
            Vector2 origin = ScreenOrigin();
            corners[0] = new Vector3(origin.x + area.xMin, origin.y + area.yMin, 0f);
            corners[1] = new Vector3(origin.x + area.xMin, origin.y + area.yMax, 0f);
            corners[2] = new Vector3(origin.x + area.xMax, origin.y + area.yMax, 0f);
            corners[3] = new Vector3(origin.x + area.xMax, origin.y + area.yMin, 0f);
        }

        private Vector2 ScreenOrigin()
        {
            if (!(parent is RectTransform owner)) return new Vector2(Screen.width * .5f, Screen.height * .5f);
            Rect outer = owner.rect;
            Vector2 start = owner.ScreenOrigin();
            Vector2 anchor = new Vector2(outer.xMin + anchorMin.x * outer.width, outer.yMin + anchorMin.y * outer.height);
            return start + anchor + anchoredPosition;
        }
    }
}
