// Stand-in for the Unity engine: only the types and members that the plug-in, the other stand-ins and
// the example host call. It renders nothing; the host sets the input and the frame time each frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return MathF.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }

        // Rounding first, then adding +0, keeps a tiny negative value from printing as "-0.00".
        private static string Format(float value) => (Math.Round(value, 2) + 0.0).ToString("F2", CultureInfo.InvariantCulture);

        public override string ToString() => "(" + Format(x) + ", " + Format(y) + ", " + Format(z) + ")";
    }

    /// <summary>
    /// Rotations as the engine has them: Euler angles in degrees, applied roll about Z first, then pitch
    /// about X (a positive pitch looks down), then yaw about Y.
    /// </summary>
    public struct Quaternion
    {
        private const float Rad = MathF.PI / 180f;
        private System.Numerics.Quaternion q;

        public static Quaternion identity => new Quaternion { q = System.Numerics.Quaternion.Identity };

        public static Quaternion Euler(Vector3 euler) =>
            new Quaternion { q = System.Numerics.Quaternion.CreateFromYawPitchRoll(euler.y * Rad, euler.x * Rad, euler.z * Rad) };

        /// <summary>The angles that Euler turns back into this rotation, each in [0, 360).</summary>
        public Vector3 eulerAngles
        {
            get
            {
                float x = q.X, y = q.Y, z = q.Z, w = q.W;
                float pitch = MathF.Asin(Math.Clamp(-2f * (y * z - w * x), -1f, 1f));
                float yaw = MathF.Atan2(2f * (x * z + w * y), 1f - 2f * (x * x + y * y));
                float roll = MathF.Atan2(2f * (x * y + w * z), 1f - 2f * (x * x + z * z));
                return new Vector3(Degrees(pitch), Degrees(yaw), Degrees(roll));
            }
        }

        private static float Degrees(float radians) => (radians / Rad + 360f) % 360f;

        public static Vector3 operator *(Quaternion rotation, Vector3 v)
        {
            System.Numerics.Vector3 r = System.Numerics.Vector3.Transform(new System.Numerics.Vector3(v.x, v.y, v.z), rotation.q);
            return new Vector3(r.X, r.Y, r.Z);
        }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public static class Time
    {
        /// <summary>Seconds since the last frame, set by the host each frame.</summary>
        public static float deltaTime;
    }

    public enum KeyCode
    {
        None, Space, LeftShift, RightShift, LeftControl,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9
    }

    public static class Input
    {
        private static HashSet<KeyCode> held = new HashSet<KeyCode>(), heldBefore = new HashSet<KeyCode>();
        private static float mouseX, mouseY;

        /// <summary>Called by the host at the start of each frame with the keys held and the raw mouse motion.</summary>
        public static void SetFrame(IEnumerable<KeyCode> keys, float mouseDeltaX, float mouseDeltaY)
        {
            heldBefore = held;
            held = new HashSet<KeyCode>(keys);
            mouseX = mouseDeltaX;
            mouseY = mouseDeltaY;
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);

        public static bool GetKeyDown(KeyCode key) => held.Contains(key) && !heldBefore.Contains(key);

        public static float GetAxisRaw(string axisName) => axisName == "Mouse X" ? mouseX : axisName == "Mouse Y" ? mouseY : 0f;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState;
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        public string name;

        /// <summary>Takes a game object, with its components, or a single component out of the scene.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                GameObject.live.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
            }
        }

        /// <summary>The live game objects and their components that are of type T.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.live.SelectMany(g => g.components.Prepend<Object>(g)).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public Transform transform { get; } = new Transform();

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component and calls its Awake, as the engine does.</summary>
        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public static GameObject Find(string name) => live.FirstOrDefault(g => g.name == name);

        /// <summary>Calls the method of that name, public or not, on each MonoBehaviour of this object that has one.</summary>
        public void SendMessage(string methodName)
        {
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToArray())
            {
                Call(behaviour, methodName);
            }
        }

        private static void Call(Component component, string methodName)
        {
            for (Type type = component.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method != null)
                {
                    method.Invoke(component, null);
                    return;
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>A child's position is its parent's position plus its localPosition.</summary>
    public class Transform
    {
        public Transform parent;
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }
    }

    public enum LightType { Spot, Directional, Point }

    public class Light : Behaviour
    {
        public LightType type;
        public float spotAngle;
        public float intensity;
        public float range;
    }

    public class Sprite : Object
    {
    }
}
