// Stand-in for the game engine (UnityEngine): objects, components, messages and the host's frame
// loop. Not the engine: only what the plug-ins, the game stand-in and the example call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	[Flags]
	public enum HideFlags { None = 0, HideInHierarchy = 1 }

	public class Object
	{
		internal static readonly List<Object> live = new();
		internal bool destroyed;
		private string objectName = "";

		public virtual string name { get => objectName; set => objectName = value; }
		public HideFlags hideFlags { get; set; }

		// The engine's null: a destroyed object compares equal to null and is false.
		public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;
		public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
		public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
		public override string ToString() => name;

		/// <summary>
		/// Empty in this stub. Unity keeps the target alive across scene loads, but there are no
		/// scenes to load here.
		/// </summary>
		public static void DontDestroyOnLoad(Object target) { }

		/// <summary>
		/// Unlike Unity, which destroys the object at the end of the current frame, this stub
		/// destroys it at once, so it already compares equal to null when the call returns.
		/// </summary>
		public static void Destroy(Object obj)
		{
			if (!obj) return;
			if (obj is GameObject go)
			{
				foreach (Transform child in go.transform.children.ToList()) Destroy(child.gameObject);
				foreach (Component component in go.components.ToList()) Destroy(component);
				go.transform.SetParent(null);
				go.destroyed = true;
				live.Remove(go);
			}
			else if (obj is Component component)
			{
				if (component.gameObject.activeInHierarchy) Messages.Send(component, "OnDestroy");
				component.gameObject.components.Remove(component);
				component.destroyed = true;
				live.Remove(component);
			}
		}

		public static T[] FindObjectsOfType<T>() where T : Object =>
			live.OfType<T>().Where(o => o switch { GameObject g => g.activeInHierarchy, Component c => c.gameObject.activeInHierarchy, _ => true }).ToArray();

		public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

		public static T Instantiate<T>(T original, Transform parent) where T : Object
		{
			GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
			GameObject copy = Clone(source, parent);
			return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
		}

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
		{
			GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
			GameObject copy = Clone(source, null, position, rotation);
			return original is GameObject ? (T)(Object)copy : (T)(Object)copy.GetComponent(original.GetType());
		}

		// Each copy gets its own list, set or dictionary, holding the same items.
		private static readonly Type[] copiedCollections = { typeof(List<>), typeof(HashSet<>), typeof(Dictionary<,>) };

		// Copies the object, its children and its components' fields, remapping references within
		// the copied hierarchy, then sends Awake to what is active.
		private static GameObject Clone(GameObject source, Transform parent, Vector3? position = null, Quaternion? rotation = null)
		{
			Dictionary<Object, Object> map = new();
			GameObject copy = CopyHierarchy(source, parent, map, source.name + "(Clone)");
			if (position is { } p) copy.transform.position = p;
			if (rotation is { } r) copy.transform.rotation = r;
			foreach (KeyValuePair<Object, Object> kv in map)
			{
				if (kv.Value is not Component c || c is Transform) continue;
				for (Type t = c.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
				{
					// Every instance field is copied, private and unserialized ones too, unlike
					// Unity, which copies only the fields it serializes.
					foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					{
						object value = field.GetValue(kv.Key);
						if (value is Object o && map.TryGetValue(o, out Object mapped)) value = mapped;
						else if (value?.GetType() is { IsGenericType: true } type && copiedCollections.Contains(type.GetGenericTypeDefinition())) value = Activator.CreateInstance(type, value);
						field.SetValue(c, value);
					}
				}
			}
			copy.SendAwake();
			return copy;
		}

		private static GameObject CopyHierarchy(GameObject source, Transform parent, Dictionary<Object, Object> map, string name)
		{
			GameObject copy = new(name) { hideFlags = source.hideFlags, layer = source.layer };
			copy.activeSelf = source.activeSelf;
			copy.transform.SetParent(parent, false);
			copy.transform.localPosition = source.transform.localPosition;
			copy.transform.localRotation = source.transform.localRotation;
			copy.transform.localScale = source.transform.localScale;
			map[source] = copy;
			map[source.transform] = copy.transform;
			foreach (Component component in source.components)
			{
				if (component is Transform) continue;
				Component c = (Component)Activator.CreateInstance(component.GetType(), true)!;
				copy.Attach(c);
				map[component] = c;
			}
			foreach (Transform child in source.transform.children.ToList()) CopyHierarchy(child.gameObject, copy.transform, map, child.name);
			return copy;
		}
	}

	internal static class Messages
	{
		private static readonly Dictionary<(Type, string), MethodInfo> cache = new();

		public static void Send(Component target, string message)
		{
			Type type = target.GetType();
			if (!cache.TryGetValue((type, message), out MethodInfo method))
			{
				for (Type t = type; t != null && method == null; t = t.BaseType)
					method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				cache[(type, message)] = method;
			}
			if (method == null || (target is Behaviour { enabled: false } && message is not ("Awake" or "OnDestroy"))) return;
			try
			{
				method.Invoke(target, null);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e);
			}
		}
	}
}
