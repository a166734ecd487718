// Stand-in for UnityEngine.Transform: hierarchy and local/world pose.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return parentTransform; }
            set { SetParent(value, true); }
        }

        public Transform root => parentTransform == null ? this : parentTransform.root;
        public int childCount => children.Count;

        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition); }
            set { localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        /// <summary>
        /// Multiplies scales component-wise and ignores rotation, whereas Unity's lossyScale also
        /// folds in rotated parents, so results differ under a rotated, non-uniformly scaled
        /// parent.
        /// </summary>
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform == null ? p : parentTransform.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            return Vector3.Scale(Quaternion.Inverse(localRotation) * (p - localPosition), Inverse(localScale));
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            var v = localRotation * Vector3.Scale(localScale, vector);
            return parentTransform == null ? v : parentTransform.TransformVector(v);
        }

        static Vector3 Inverse(Vector3 s)
        {
            return new Vector3(s.x == 0 ? 0 : 1 / s.x, s.y == 0 ? 0 : 1 / s.y, s.z == 0 ? 0 : 1 / s.z);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (!p)
                p = null;
            if (p == parentTransform && p != null)
                return;
            for (var t = p; t != null; t = t.parentTransform)
                if (t == this)
                    return;
            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            int handle = root.gameObject.sceneHandle;
            bool asset = gameObject.IsAsset;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            if (p != null)
                p.children.Add(this);
            else
            {
                gameObject.sceneHandle = handle;
                gameObject.isAssetRoot = asset;
            }
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                localScale = p == null ? scale : Vector3.Scale(scale, Inverse(p.lossyScale));
            }
            EngineLoop.SyncTree(this);
        }

        public Transform GetChild(int index)
        {
            // An index out of range throws ArgumentOutOfRangeException from List, where Unity
            // throws a UnityException.
            return children[index];
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentTransform)
                if (t == p)
                    return true;
            return false;
        }

        /// <summary>
        /// Every root reports 0 and SetSiblingIndex leaves roots alone, while Unity orders root
        /// objects within their scene.
        /// </summary>
        public int GetSiblingIndex()
        {
            return parentTransform == null ? 0 : parentTransform.children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null)
                return;
            var list = parentTransform.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(int.MaxValue);
        }

        public IEnumerator GetEnumerator()
        {
            return children.ToArray().GetEnumerator();
        }

        // Swaps this transform for one of a derived type (e.g. RectTransform), keeping hierarchy and pose.
        internal Transform ReplaceWith(Type type)
        {
            if (type.IsInstanceOfType(this))
                return this;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.go = go;
            t.localPosition = localPosition;
            t.localRotation = localRotation;
            t.localScale = localScale;
            t.parentTransform = parentTransform;
            if (parentTransform != null)
                parentTransform.children[parentTransform.children.IndexOf(this)] = t;
            t.children.AddRange(children);
            foreach (var c in children)
                c.parentTransform = t;
            children.Clear();
            parentTransform = null;
            go.components[0] = t;
            EngineLoop.Kill(this);
            return t;
        }

        internal void DetachForDestroy()
        {
            parentTransform?.children.Remove(this);
            parentTransform = null;
        }

        internal void AttachForClone(Transform p)
        {
            parentTransform = p;
            p.children.Add(this);
        }
    }
}
