// Stand-in for the game engine (UnityEngine): game objects, components and transforms.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new();
		internal bool activeSelf = true;
		public Transform transform { get; }
		public int layer { get; set; }
		public GameObject gameObject => this;

		public GameObject() : this("New Game Object") { }

		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			live.Add(this);
			transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
			Attach(transform);
			foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
		}

		public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public void SetActive(bool value)
		{
			bool wasActive = activeInHierarchy;
			activeSelf = value;
			if (!wasActive && activeInHierarchy) SendAwake();
		}

		internal void Attach(Component component)
		{
			component.gameObject = this;
			components.Add(component);
			live.Add(component);
		}

		// Awake runs once per component, when its object is first active.
		internal void SendAwake()
		{
			if (!activeInHierarchy) return;
			foreach (Component component in components.ToList())
			{
				if (component.awoken) continue;
				component.awoken = true;
				Messages.Send(component, "Awake");
			}
			foreach (Transform child in transform.children.ToList()) child.gameObject.SendAwake();
		}

		public Component AddComponent(Type type)
		{
			Component component = (Component)Activator.CreateInstance(type, true)!;
			Attach(component);
			if (activeInHierarchy)
			{
				component.awoken = true;
				Messages.Send(component, "Awake");
			}
			return component;
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
		/// <summary>
		/// Includes components on inactive children, unlike Unity, whose default leaves them out.
		/// </summary>
		public T[] GetComponentsInChildren<T>() => components.OfType<T>().Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>())).ToArray();

		/// <summary>
		/// Matches the exact name only, unlike Unity, which also takes a path with slashes.
		/// </summary>
		public static GameObject Find(string name) => live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
	}

	public class Component : Object
	{
		internal bool awoken;
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }
		public Component GetComponent(Type type) => gameObject.GetComponent(type);
		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
	}

	public class Behaviour : Component
	{
		public bool enabled { get; set; } = true;
	}

	public class MonoBehaviour : Behaviour
	{
	}

	public class Transform : Component
	{
		internal readonly List<Transform> children = new();
		private Transform parentTransform;
		public Vector3 localPosition { get; set; }
		public Quaternion localRotation { get; set; } = Quaternion.identity;
		public Vector3 localScale { get; set; } = Vector3.one;

		public Transform parent
		{
			get => parentTransform;
			set => SetParent(value);
		}

		public Vector3 position
		{
			// Adds only the parent's position and ignores its rotation and scale, which Unity
			// applies.
			get => parentTransform == null ? localPosition : parentTransform.position + localPosition;
			set => localPosition = parentTransform == null ? value : value - parentTransform.position;
		}

		public Quaternion rotation
		{
			// Local and world rotation are the same here, unlike Unity, which combines the
			// parents' rotations.
			get => localRotation;
			set => localRotation = value;
		}

		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];

		public void SetParent(Transform newParent) => SetParent(newParent, true);

		public void SetParent(Transform newParent, bool worldPositionStays)
		{
			Vector3 world = position;
			bool wasActive = gameObject.activeInHierarchy;
			parentTransform?.children.Remove(this);
			parentTransform = newParent;
			newParent?.children.Add(this);
			if (worldPositionStays) position = world;
			if (!wasActive && gameObject.activeInHierarchy) gameObject.SendAwake();
		}

		/// <summary>
		/// Searches direct children by exact name only, whereas Unity also accepts a path.
		/// </summary>
		public Transform Find(string name) => children.FirstOrDefault(c => c.gameObject.name == name);
	}

	public class RectTransform : Transform
	{
		public Vector2 sizeDelta { get; set; }
		public Vector2 anchoredPosition { get; set; }
	}
}
