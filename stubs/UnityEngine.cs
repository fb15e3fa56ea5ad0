// Stand-in for the Unity engine (with KinematicCharacterController), which is not rebuilt here: only the members
// that the plug-in, the other stand-ins and the example call, enough to let the plug-in's code run. Engine.Step
// is the stand-in's own and steps the engine once.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool destroyed;

        /// False once the object is null or destroyed, as in Unity.
        public static implicit operator bool(Object obj)
        {
            return obj != null && !obj.destroyed;
        }

        /// Takes the object away at once, calling OnDestroy of the behaviours it takes away.
        public static void Destroy(Object obj)
        {
            if (!obj)
                return;
            // Unity delays destruction to the end of the frame, so there the object still tests
            // true until then; here it tests false at once, and OnDestroy has already run when
            // Destroy returns.
            obj.destroyed = true;

            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                foreach (Component component in gameObject.components.ToArray())
                    Destroy(component);
                return;
            }

            Component destroyed = (Component)obj;
            destroyed.gameObject.components.Remove(destroyed);
            Engine.components.Remove(destroyed);
            Engine.Call(destroyed, "OnDestroy");
        }

        /// The stand-in loads no scenes, so nothing is destroyed on a load anyway.
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// The live components of type T, in creation order.
        public static T[] FindObjectsOfType<T>() where T : Component
        {
            List<T> found = new List<T>();
            foreach (Component component in Engine.components)
            {
                if (component is T match)
                    found.Add(match);
            }
            return found.ToArray();
        }
    }

    /// Steps the engine (the stand-in's own, not Unity's API).
    public static class Engine
    {
        internal static readonly List<Component> components = new List<Component>();

        /// FixedUpdate of every live, enabled behaviour in creation order, then LateUpdate of each.
        public static void Step()
        {
            Component[] live = components.ToArray();
            foreach (string method in new[] { "FixedUpdate", "LateUpdate" })
            {
                foreach (Component component in live)
                {
                    Behaviour behaviour = component as Behaviour;
                    if (behaviour && behaviour.enabled)
                        Call(behaviour, method);
                }
            }
        }

        internal static void Call(Component component, string method)
        {
            MethodInfo info = component.GetType().GetMethod(method,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (info != null)
                info.Invoke(component, null);
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        /// <summary>
        /// Transform is a plain class here, not a component, so GetComponent never finds it; in
        /// Unity every GameObject carries a Transform component.
        /// </summary>
        public readonly Transform transform = new Transform();
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
        }

        /// Adds the component and calls its Awake, as Unity does.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            Engine.components.Add(component);
            // Only Awake is called here, while Unity also calls OnEnable right after it and Start
            // before the first update; this stub calls neither.
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
            {
                if (component is T match)
                    return match;
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field, so changing it calls no OnEnable or OnDisable, unlike Unity's
        /// enabled property.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform
    {
        public Vector3 position;
    }

    public static class Time
    {
        /// <summary>
        /// This is fixed at 0.02, Unity's default, while Unity lets it be set.
        /// </summary>
        public static float fixedDeltaTime => 0.02f;
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float magnitude => (float)Math.Sqrt(Dot(this, this));

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public override string ToString() => string.Format("({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            a = 1f;
        }

        public static Color white => new Color(1f, 1f, 1f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            // Alpha always comes out as 1 through the three-argument constructor, while Unity's
            // Color.Lerp interpolates alpha too.
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t);
        }

        public override string ToString() => string.Format("RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));

        /// Where value lies between a and b, from 0 to 1.
        public static float InverseLerp(float a, float b, float value) => Clamp01((value - a) / (b - a));
    }

    public enum LineTextureMode
    {
        Tile
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool receiveShadows;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public Material sharedMaterial;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] positions = new Vector3[0];
        public bool useWorldSpace;
        public LineTextureMode textureMode;
        public Color startColor;
        public Color endColor;
        public float startWidth;
        public float endWidth;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPositions(Vector3[] points)
        {
            Array.Copy(points, positions, Math.Min(points.Length, positions.Length));
        }

        public Vector3 GetPosition(int index) => positions[index];
    }

    public class Shader : Object
    {
        /// Only the engine's built-in "Sprites/Default" is found.
        public static Shader Find(string name)
        {
            return name == "Sprites/Default" ? new Shader { name = name } : null;
        }
    }

    public class Material : Object
    {
        public Shader shader;

        public Material(Shader shader)
        {
            this.shader = shader;
        }
    }

    /// <summary>
    /// This has no enabled flag, so every collider can be hit, while Unity's queries skip disabled
    /// colliders.
    /// </summary>
    public class Collider : Component
    {
    }

    public static class Physics
    {
        /// The live colliders on a layer in layerMask whose position lies within radius of the segment
        /// point0-point1, at most results.Length of them.
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask)
        {
            Vector3 axis = point1 - point0;
            float lengthSquared = Vector3.Dot(axis, axis);
            int count = 0;
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (count == results.Length)
                    break;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0)
                    continue;

                Vector3 position = collider.transform.position;
                float t = lengthSquared > 0f ? Mathf.Clamp01(Vector3.Dot(position - point0, axis) / lengthSquared) : 0f;
                if (Vector3.Distance(point0 + axis * t, position) <= radius)
                    results[count++] = collider;
            }
            return count;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// The game's assets by key: blank placeholder materials for the two the plug-in asks for. A test may
        /// empty it.
        public static readonly Dictionary<object, Object> catalog = new Dictionary<object, Object>
        {
            { "RoR2/Base/Gravekeeper/matGravekeeperHookChain.mat", new Material(null) { name = "RoR2/Base/Gravekeeper/matGravekeeperHookChain.mat" } },
            { "RoR2/Base/Loader/matLoaderHookRope.mat", new Material(null) { name = "RoR2/Base/Loader/matLoaderHookRope.mat" } },
        };

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            Object asset;
            catalog.TryGetValue(key, out asset);
            return new AsyncOperationHandle<T>(asset as T);
        }
    }

    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        /// The asset, or null for an unknown key.
        public T WaitForCompletion() => result;
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active;
    }

    public struct NetworkInstanceId
    {
        public uint Value;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        private static uint lastId;
        /// Given in creation order; it can be set.
        public NetworkInstanceId netId = new NetworkInstanceId { Value = ++lastId };
    }
}

namespace KinematicCharacterController
{
    /// <summary>
    /// This is a plain class created along with CharacterMotor here, while in the library it is a
    /// MonoBehaviour on the character's object.
    /// </summary>
    public class KinematicCharacterMotor
    {
        /// The stand-in has no ground detection: the game's part sets it.
        public bool isStableOnGround;

        /// <summary>
        /// The time is ignored, and nothing here keeps the body off the ground afterwards, while
        /// the library blocks regrounding for that many seconds.
        /// </summary>
        public void ForceUnground(float time)
        {
            isStableOnGround = false;
        }
    }
}
