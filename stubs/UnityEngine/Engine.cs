// Stand-in for the game engine (UnityEngine): the host's frame loop, resources, asset bundles,
// physics bodies, particles, screen and cursor. Not the engine: what the plug-ins and the
// example call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
	// The host: ticks one frame, sending the frame messages to every active behaviour.
	public static class Engine
	{
		public static void Tick()
		{
			Time.time += Time.deltaTime;
			BepInEx.ThreadingHelper.RunQueued();
			foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
				foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
					if (behaviour) Messages.Send(behaviour, message);
			GUI.RunFrame(() =>
			{
				foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
					if (behaviour) Messages.Send(behaviour, "OnGUI");
			});
		}
	}

	public static class Resources
	{
		public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();
	}

	public class Font : Object { }

	public class Texture : Object { }

	public class Texture2D : Texture
	{
		public static Texture2D blackTexture { get; } = new();
	}

	// Reads a bundle's bytes; its assets are blank placeholders, inactive templates.
	public class AssetBundle : Object
	{
		private readonly Dictionary<string, GameObject> assets = new();
		private GameObject holder;

		public static AssetBundle LoadFromStream(Stream stream)
		{
			if (stream == null) return null;
			stream.CopyTo(Stream.Null);
			return new AssetBundle();
		}

		/// <summary>
		/// Any name yields an object, made blank on first request and reused after that, unlike
		/// Unity, which gives null for a name not in the bundle.
		/// </summary>
		public T LoadAsset<T>(string name) where T : Object
		{
			if (holder == null)
			{
				holder = new GameObject("AssetBundle");
				holder.SetActive(false);
			}
			if (!assets.TryGetValue(name, out GameObject asset))
			{
				asset = assets[name] = new GameObject(name);
				asset.transform.SetParent(holder.transform, false);
				asset.AddComponent<ParticleSystem>();
			}
			return asset as T;
		}
	}

	public enum ForceMode { Force, Impulse, VelocityChange, Acceleration }

	public class Rigidbody : Component
	{
		public Vector3 velocity;
		/// <summary>
		/// Ignores the mode and the mass and adds the force straight to velocity, unlike Unity,
		/// which scales it as the ForceMode says.
		/// </summary>
		public void AddForce(Vector3 force, ForceMode mode) => velocity += force;
	}

	public class ParticleSystem : Component
	{
		private Color color = Color.white;
		public MainModule main => new(this);

		public struct MainModule
		{
			private readonly ParticleSystem system;
			internal MainModule(ParticleSystem system) => this.system = system;
			public Color startColor { get => system.color; set => system.color = value; }
		}
	}

	public static class Screen
	{
		public static int width = 1920;
		public static int height = 1080;
	}

	public enum CursorLockMode { None, Locked, Confined }

	public static class Cursor
	{
		public static CursorLockMode lockState = CursorLockMode.Locked;
		public static bool visible;
	}

	public static class LayerMask
	{
		public static int NameToLayer(string layerName) => layerName == "UI" ? 5 : 0;
	}
}
