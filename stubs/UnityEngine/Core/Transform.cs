// Stand-in for UnityEngine.Transform and RectTransform: real hierarchy with local/world position, rotation, scale; RectTransform rect from anchors, pivot, sizeDelta, anchoredPosition and the parent rect
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a parent/child tree in which each node stores only its local position, rotation and
    /// scale. Every world value is derived on demand by walking up the parents and multiplying
    /// their TRS matrices, and setting a world value converts it back through the parent. SetParent
    /// reads the world pose before relinking and writes it back afterwards, then tells Driver if
    /// the object's active-in-hierarchy state changed. RectTransform derives its local position and
    /// rect from anchors, pivot, sizeDelta and anchoredPosition against the parent's rect, and
    /// treats a parent that is not a RectTransform as a zero rect.
    /// </summary>
    public class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 lp;
        Quaternion lr = Quaternion.identity;
        Vector3 ls = Vector3.one;

        public virtual Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = Quaternion.Normalize(value); }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }

        public Transform parent { get => parentField; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentField != null) t = t.parentField; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public Matrix4x4 localToWorldMatrix => parentField == null ? Matrix4x4.TRS(localPosition, lr, ls) : parentField.localToWorldMatrix * Matrix4x4.TRS(localPosition, lr, ls);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentField == null ? localPosition : parentField.TransformPoint(localPosition);
            set => localPosition = parentField == null ? value : parentField.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentField == null ? lr : parentField.rotation * lr;
            set => localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentField == null ? ls : Vector3.Scale(parentField.lossyScale, ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 p, Quaternion q) { rotation = q; position = p; }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => localToWorldMatrix.MultiplyVector(v);
        public Vector3 InverseTransformVector(Vector3 v) => worldToLocalMatrix.MultiplyVector(v);

        public void Translate(Vector3 t) => Translate(t, Space.Self);
        public void Translate(Vector3 t, Space relativeTo) => position += relativeTo == Space.World ? t : TransformDirection(t);
        public void Rotate(Vector3 euler, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(euler);
            if (relativeTo == Space.Self) localRotation = lr * q; else rotation = q * rotation;
        }
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            if (relativeTo == Space.Self) localRotation = lr * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == parentField || (p != null && p.IsChildOf(this))) return;
            bool before = gameObject.activeInHierarchy;
            Vector3 wp = position, wsc = lossyScale; Quaternion wr = rotation;
            parentField?.children.Remove(this);
            parentField = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                rotation = wr; position = wp;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(ps.x == 0 ? ls.x : wsc.x / ps.x, ps.y == 0 ? ls.y : wsc.y / ps.y, ps.z == 0 ? ls.z : wsc.z / ps.z);
            }
            if (before != gameObject.activeInHierarchy) Driver.ActiveChanged(gameObject, before);
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t.parentField) if (t == p) return true; return false; }
        public Transform Find(string n)
        {
            var parts = n.Split('/');
            var t = this;
            foreach (var part in parts)
            {
                if (part.Length == 0) continue;
                Transform hit = null;
                foreach (var c in t.children) if (!c.destroyed && c.gameObject.name == part) { hit = c; break; }
                if (hit == null) return null;
                t = hit;
            }
            return t;
        }
        public int GetSiblingIndex() => parentField == null ? GameObject.all.FindAll(g => g.transform.parentField == null).IndexOf(gameObject) : parentField.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // On a root transform this stub does nothing, unlike Unity, which reorders the scene's
            // root objects.
            if (parentField == null) return;
            var l = parentField.children; l.Remove(this);
            l.Insert(Mathf.Clamp(index, 0, l.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        internal void CopyLocal(Transform o)
        {
            lp = o.lp; lr = o.lr; ls = o.ls;
            if (this is RectTransform a && o is RectTransform b) a.CopyRect(b);
        }
        internal void CopyFrom(Transform old)
        {
            lr = old.lr; ls = old.ls;
            parentField = old.parentField;
            if (parentField != null) parentField.children[parentField.children.IndexOf(old)] = this;
            foreach (var c in old.children) { c.parentField = this; children.Add(c); }
            old.children.Clear(); old.parentField = null;
            localPosition = old.localPosition;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }
        public enum Edge { Left = 0, Right = 1, Top = 2, Bottom = 3 }

        Vector2 aMin = new Vector2(0.5f, 0.5f), aMax = new Vector2(0.5f, 0.5f), pv = new Vector2(0.5f, 0.5f), sd = new Vector2(100, 100), ap;
        float z;

        public Vector2 anchorMin { get => aMin; set => aMin = value; }
        public Vector2 anchorMax { get => aMax; set => aMax = value; }
        public Vector2 pivot { get => pv; set => pv = value; }
        public Vector2 sizeDelta { get => sd; set => sd = value; }
        public Vector2 anchoredPosition { get => ap; set => ap = value; }
        public Vector3 anchoredPosition3D { get => new Vector3(ap.x, ap.y, z); set { ap = new Vector2(value.x, value.y); z = value.z; } }

        Rect ParentRect => parentField is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        Vector2 AnchorSpan(out Vector2 minPos)
        {
            var pr = ParentRect;
            minPos = pr.position + Vector2.Scale(pr.size, aMin);
            return Vector2.Scale(pr.size, aMax - aMin);
        }
        Vector2 ReferencePoint { get { var span = AnchorSpan(out var mn); return mn + Vector2.Scale(span, pv); } }

        public override Vector3 localPosition
        {
            get { var r = ReferencePoint + ap; return new Vector3(r.x, r.y, z); }
            set { ap = new Vector2(value.x, value.y) - ReferencePoint; z = value.z; }
        }
        public Rect rect
        {
            get
            {
                var size = AnchorSpan(out _) + sd;
                return new Rect(-pv.x * size.x, -pv.y * size.y, size.x, size.y);
            }
        }
        public Vector2 offsetMin
        {
            get => ap - Vector2.Scale(sd, pv);
            set { var d = value - offsetMin; sd -= d; ap += Vector2.Scale(d, Vector2.one - pv); }
        }
        public Vector2 offsetMax
        {
            get => ap + Vector2.Scale(sd, Vector2.one - pv);
            set { var d = value - offsetMax; sd += d; ap += Vector2.Scale(d, pv); }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis; var span = AnchorSpan(out _);
            var s = sd; s[i] = size - span[i]; sd = s;
        }
        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            bool end = edge == Edge.Top || edge == Edge.Right;
            float a = end ? 1 : 0;
            var mn = aMin; mn[axis] = a; aMin = mn;
            var mx = aMax; mx[axis] = a; aMax = mx;
            var s = sd; s[axis] = size; sd = s;
            var p = ap; p[axis] = end ? -inset - size * (1 - pv[axis]) : inset + size * pv[axis]; ap = p;
        }
        public void GetLocalCorners(Vector3[] c)
        {
            var r = rect;
            // A null array or one with fewer than four elements throws here, whereas Unity logs an
            // error and returns without filling it.
            c[0] = new Vector3(r.xMin, r.yMin); c[1] = new Vector3(r.xMin, r.yMax); c[2] = new Vector3(r.xMax, r.yMax); c[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] c)
        {
            GetLocalCorners(c);
            var m = localToWorldMatrix;
            for (int i = 0; i < 4; i++) c[i] = m.MultiplyPoint3x4(c[i]);
        }
        internal void CopyRect(RectTransform o) { aMin = o.aMin; aMax = o.aMax; pv = o.pv; sd = o.sd; ap = o.ap; z = o.z; }
    }
}
