/*
 * Stand-in for the game engine's UnityEngine API: components on game objects, vectors, rays, a
 * flat ground plane at y = 0 for raycasts, and the log.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object { }

    public class GameObject : Object
    {
        public string name;
        private readonly List<Component> components = new List<Component>();
        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            components.Add(c);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 down => new Vector3(0f, -1f, 0f);
    }

    public class Transform : Component
    {
        public virtual Vector3 position { get; set; }
        public Vector3 forward;
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
    }

    public struct RaycastHit
    {
        public float distance;
    }

    public static class Physics
    {
        /// <summary>Hits the ground plane y = 0 when the ray points down and reaches it within the distance.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default(RaycastHit);
            if (ray.direction.y >= 0f) return false;
            float distance = ray.origin.y / -ray.direction.y;
            if (distance < 0f || distance > maxDistance) return false;
            hit.distance = distance;
            return true;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }
}
