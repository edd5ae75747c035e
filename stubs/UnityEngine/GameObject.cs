// Stand-in for Unity's UnityEngine.GameObject: plain, for running the parts outside the game.
// There is no Transform hierarchy here, so activeInHierarchy is the object's own active state.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        private readonly List<Component> m_Components = new List<Component>();
        private bool m_Active = true;
        private Transform m_Transform;

        private readonly SceneManagement.Scene m_Scene;

        /// <summary>Created in the scene active at the time.</summary>
        public GameObject(string name) { this.name = name; m_Scene = SceneManagement.SceneManager.GetActiveScene(); }

        public SceneManagement.Scene scene { get { return m_Scene; } }

        /// <summary>The GameObject's Transform, made on first use (it is not among the added components).</summary>
        public Transform transform { get { if (m_Transform == null) { m_Transform = new Transform(); m_Transform.Attach(this); } return m_Transform; } }

        public bool activeSelf { get { return m_Active; } }

        public bool activeInHierarchy { get { return m_Active && IsAlive; } }

        /// <summary>Activating sends Awake (first time) and OnEnable to enabled MonoBehaviours; deactivating sends OnDisable.</summary>
        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            m_Active = value;
            foreach (Component c in Components())
                if (c is MonoBehaviour mono) StandInPlayerLoop.ActiveChanged(mono);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>
        /// Creates the component, attaches it, then sends Awake and OnEnable (while the GameObject is
        /// active), as Unity does. An exception from the constructor is logged and gives null; one from
        /// Awake or OnEnable is logged and the component stays.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == null) throw new ArgumentNullException(nameof(componentType));
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent needs a non-abstract Component type: " + componentType.FullName);
            if (!IsAlive) throw new InvalidOperationException("GameObject '" + name + "' has been destroyed.");
            Component component;
            try { component = (Component)Activator.CreateInstance(componentType, nonPublic: true); }
            catch (System.Reflection.TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); return null; }
            catch (Exception e) { Debug.LogException(e); return null; }
            component.Attach(this);
            lock (m_Components) m_Components.Add(component);
            if (component is MonoBehaviour mono) StandInPlayerLoop.Added(mono);
            return component;
        }

        /// <summary>The first attached component of the type (or derived from it), or null.</summary>
        public Component GetComponent(Type type)
        {
            foreach (Component c in Components()) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        internal List<Component> Components() { lock (m_Components) return new List<Component>(m_Components); }

        internal void Detach(Component component) { lock (m_Components) m_Components.RemoveAll(x => ReferenceEquals(x, component)); }
    }
}
