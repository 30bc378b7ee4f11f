// Stand-in for the plug-in loader (BepInEx): plug-in attributes and base class, its manager
// object, and the synchronizing object that runs queued work on the game's frame loop.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
		public string GUID { get; }
		public string Name { get; }
		public string Version { get; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class BepInDependency : Attribute
	{
		[Flags]
		public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

		public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
		public string DependencyGUID { get; }
		public DependencyFlags Flags { get; }
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public class BepInIncompatibility : Attribute
	{
		public BepInIncompatibility(string IncompatibilityGUID) => this.IncompatibilityGUID = IncompatibilityGUID;
		public string IncompatibilityGUID { get; }
	}

	public static class Paths
	{
		// The loader's config folder; the host sets it from the game folder.
		public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
	}

	public abstract class BaseUnityPlugin : MonoBehaviour
	{
		protected BaseUnityPlugin()
		{
			BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
			Directory.CreateDirectory(Paths.ConfigPath);
			Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
		}

		public Configuration.ConfigFile Config { get; }
	}

	public static class ThreadingHelper
	{
		private static readonly ConcurrentQueue<Action> queue = new();
		public static ISynchronizeInvoke SynchronizingObject { get; } = new FrameLoopInvoker();

		internal static void RunQueued()
		{
			while (queue.TryDequeue(out Action action)) action();
		}

		// Work handed in from other threads (a file watcher's events) runs at the next frame.
		private class FrameLoopInvoker : ISynchronizeInvoke
		{
			public bool InvokeRequired => true;

			public IAsyncResult BeginInvoke(Delegate method, object[] args)
			{
				queue.Enqueue(() => method.DynamicInvoke(args));
				return null;
			}

			public object EndInvoke(IAsyncResult result) => null;
			public object Invoke(Delegate method, object[] args) => method.DynamicInvoke(args);
		}
	}
}

namespace BepInEx.Bootstrap
{
	public static class Chainloader
	{
		private static GameObject managerObject;
		public static GameObject ManagerObject => managerObject ? managerObject : managerObject = new GameObject("BepInEx_Manager");
	}
}

namespace BepInEx.Logging
{
	// The namespace that CreatureLevelControl.Awake.cs imports; nothing of it is called.
	public class ManualLogSource
	{
	}
}
