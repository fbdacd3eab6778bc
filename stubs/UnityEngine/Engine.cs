// A stand-in for Unity's engine objects, written for this project: components on game objects, the messages the
// engine sends a MonoBehaviour, and the application, screen and cursor settings Bridge sets. Nothing is shown.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }
    public enum CursorLockMode { None, Locked, Confined }

    public static class Application
    {
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>The stand-in is always a built player, never the editor.</summary>
        public static bool isEditor => false;
        /// <summary>Set by a host when its window gains or loses focus.</summary>
        public static bool isFocused { get; set; } = true;
        /// <summary>The player's data folder; a host sets it.</summary>
        public static string dataPath { get; set; }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }

    public static class Screen
    {
        /// <summary>There is no window here, so there is nothing to resize.</summary>
        public static void SetResolution(int width, int height, FullScreenMode mode) { }
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        /// <summary>Destroys a component, or a game object with all its components, at once.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
                foreach (Component component in gameObject.components.ToArray()) Destroy(component);
            else if (obj is Component component && component.gameObject.components.Remove(component) && component is MonoBehaviour behaviour)
            {
                EngineLoop.live.Remove(behaviour);
                behaviour.SendMessage("OnDisable");
                behaviour.SendMessage("OnDestroy");
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        internal void SendMessage(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public string name { get; set; }

        public GameObject(string name) { this.name = name; }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        /// <summary>Adds the components it requires first; a MonoBehaviour then gets Awake and OnEnable.</summary>
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes<RequireComponent>(true))
                if (!components.Any(required.m_Type0.IsInstanceOfType)) AddComponent(required.m_Type0);
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                behaviour.SendMessage("Awake");
                behaviour.SendMessage("OnEnable");
                EngineLoop.live.Add(behaviour);
            }
            return component;
        }
    }

    /// <summary>Stand-in only: the engine's frame, shared by a host and the tests.</summary>
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        /// <summary>Calls Update on each live MonoBehaviour, then ends the input's frame.</summary>
        public static void Frame()
        {
            foreach (MonoBehaviour behaviour in live.ToArray()) behaviour.SendMessage("Update");
            Mouse.current?.EndFrame();
            Keyboard.current?.EndFrame();
        }
    }
}
