// Stand-in for the Unity engine (UnityEngine): the object model with its destroyed-is-null semantics,
// components on game objects with their Awake/OnDestroy messages, textures decoded through
// StbImageSharp, sprites and the few math helpers the mod calls. No rendering.
using System;
using System.Collections.Generic;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>True once Destroy has run; Unity then compares the object equal to null.</summary>
        internal bool destroyed;

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed)
            {
                return;
            }

            // Unity waits until the end of the frame to destroy an object. This stub marks it
            // destroyed and runs its teardown at once.
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
        }

        private static bool IsAlive(Object obj) => obj is not null && !obj.destroyed;

        public static implicit operator bool(Object obj) => IsAlive(obj);

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = IsAlive(a), aliveB = IsAlive(b);
            if (!aliveA || !aliveB)
            {
                return aliveA == aliveB;
            }

            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object obj ? this == obj : other is null && !IsAlive(this);

        public override int GetHashCode() => base.GetHashCode();
    }

    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        /// <summary>
        /// Unity gives every new game object a Transform component. This stub adds none.
        /// </summary>
        public GameObject(string name = "GameObject")
        {
            this.name = name;
        }

        /// <summary>Attaches a new component and, as Unity does, sends it the Awake message.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            // Only Awake is sent. For an enabled behaviour on an active object, Unity also sends
            // OnEnable straight after it.
            component.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in components)
            {
                if (component is T match && component)
                {
                    return match;
                }
            }

            return null;
        }

        internal override void OnDestroyed()
        {
            foreach (Component component in components)
            {
                Destroy(component);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : class => gameObject?.GetComponent<T>();

        internal void SendMessage(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
    }

    /// <summary>Receives OnDestroy when it, or its game object, is destroyed.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal override void OnDestroyed() => SendMessage("OnDestroy");
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPG into the texture, resizing it; false when the data is no image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }

            // markNonReadable is ignored. In Unity, true drops the readable copy of the pixels.
            tex.width = image.Width;
            tex.height = image.Height;
            return true;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // rect and pivot are ignored. Unity cuts the sprite from that area of the texture and
            // places it around that pivot.
            return new Sprite { texture = texture, name = texture.name };
        }
    }

    public static class Time
    {
        /// <summary>Seconds between two FixedUpdate messages.</summary>
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static float Clamp01(float value) => Clamp(value, 0f, 1f);

        public static float Max(float a, float b) => a > b ? a : b;
    }
}
