// Stand-in for the Unity engine's physics queries, input and time. Raycasts test box colliders
// only; input holds what the host set for the current frame; time advances a fixed step a frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore }

    public enum KeyCode { None, Q, E, Escape, LeftControl }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>Every enabled, solid box collider that the ray enters within maxDistance.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            // The layerMask argument is ignored here, so boxes on every layer are tested, whereas
            // Unity only returns hits on colliders whose layer is in the mask.
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || box.isTrigger) continue;
                Transform transform = box.transform;
                Vector3 origin = transform.InverseTransformPoint(ray.origin);
                Vector3 direction = transform.InverseTransformPoint(ray.origin + ray.direction) - origin;
                if (!new Bounds(box.center, box.size).Slab(origin, direction, out float enter, out _) || enter < 0f) continue;
                Vector3 point = transform.TransformPoint(origin + direction * enter);
                float distance = Vector3.Distance(ray.origin, point);
                if (distance <= maxDistance) hits.Add(new RaycastHit { collider = box, distance = distance, point = point });
            }
            return hits.ToArray();
        }
    }

    public static class Input
    {
        /// <summary>Keys held down, set by the host.</summary>
        public static readonly HashSet<KeyCode> KeysHeld = new HashSet<KeyCode>();
        /// <summary>Keys pressed in the current frame, set by the host.</summary>
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();
        public static bool Click;
        public static float Scroll;

        /// <summary>
        /// Any other axis name gives 0 in this stub, whereas Unity reads that axis from the input
        /// settings.
        /// </summary>
        public static float GetAxis(string axisName) { return axisName == "Mouse ScrollWheel" ? Scroll : 0f; }
        public static bool GetKey(KeyCode key) { return KeysHeld.Contains(key); }
        public static bool GetKeyDown(KeyCode key) { return KeysDown.Contains(key); }
        /// <summary>
        /// Only button 0 can report a press in this stub, whereas Unity reports presses of any
        /// mouse button.
        /// </summary>
        public static bool GetMouseButtonDown(int button) { return button == 0 && Click; }

        internal static void EndFrame()
        {
            KeysDown.Clear();
            Click = false;
            Scroll = 0f;
        }
    }

    public static class Time
    {
        public const float Step = 0.02f;

        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance()
        {
            unscaledTime += Step;
            time += Step * timeScale;
        }
    }
}
