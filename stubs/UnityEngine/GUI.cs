// Stand-in for the game engine's immediate-mode GUI (UnityEngine): a caller presses buttons by
// their label, focuses and types into text areas, presses keys, and reads the labels drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public enum EventType { MouseUp, KeyDown, KeyUp, Repaint, Layout, Used }

	public enum KeyCode { None, Tab, Return, KeypadEnter }

	public enum TextAnchor { UpperLeft, UpperCenter, LowerRight }

	public class Event
	{
		public static Event current { get; internal set; } = new() { type = EventType.Repaint };
		public EventType type;
		public KeyCode keyCode;
		public char character;
		public bool isKey => type is EventType.KeyDown or EventType.KeyUp;
		public void Use() => type = EventType.Used;
	}

	public class GUIStyleState
	{
		public Color textColor;
	}

	public class GUIStyle
	{
		public TextAnchor alignment;
		public bool wordWrap;
		public bool stretchWidth;
		public int fontSize;
		public GUIStyleState normal = new();
		public GUIStyle() { }
		/// <summary>
		/// stretchWidth is not copied, unlike Unity, whose copy takes every property of the style.
		/// </summary>
		public GUIStyle(GUIStyle other) { alignment = other.alignment; wordWrap = other.wordWrap; fontSize = other.fontSize; normal.textColor = other.normal.textColor; }
	}

	public class GUISkin
	{
		public GUIStyle box = new();
		public GUIStyle label = new();
	}

	public class GUILayoutOption { }

	public class TextEditor
	{
		public string text = "";
		public int cursorIndex;

		public void Insert(char c)
		{
			cursorIndex = Math.Min(cursorIndex, text.Length);
			text = text.Insert(cursorIndex++, c.ToString());
		}
	}

	public static class GUIUtility
	{
		internal static readonly Dictionary<int, TextEditor> editors = new();
		public static int keyboardControl;

		/// <summary>
		/// Ignores the type and always gives a TextEditor, unlike Unity, which makes an object of
		/// the requested type.
		/// </summary>
		public static object GetStateObject(Type type, int controlID) =>
			editors.TryGetValue(controlID, out TextEditor editor) ? editor : editors[controlID] = new TextEditor();
	}

	public static class GUI
	{
		public delegate void WindowFunction(int id);

		public static bool enabled = true;
		public static Color contentColor = Color.white;
		public static GUISkin skin { get; } = new();

		// What the last frame drew: each label, and each button with whether it was enabled.
		public static readonly List<string> labels = new();
		public static readonly List<(string text, bool enabled)> buttons = new();
		public static readonly List<string> textAreas = new();

		private static readonly Queue<Event> pendingEvents = new();
		private static string pendingClick;
		private static string pendingText;
		private static string nextControlName;
		private static string focusedControl;

		public static void Click(string buttonText) => pendingClick = buttonText;

		public static void PressKey(KeyCode key)
		{
			pendingEvents.Enqueue(new Event { type = EventType.KeyDown, keyCode = key });
			pendingEvents.Enqueue(new Event { type = EventType.KeyUp, keyCode = key });
		}

		public static void Type(string text) => pendingText = text;

		public static void FocusControl(string name)
		{
			focusedControl = name;
			GUIUtility.keyboardControl = name?.GetHashCode() ?? 0;
			GUIUtility.editors.Remove(GUIUtility.keyboardControl);
		}

		public static string GetNameOfFocusedControl() => focusedControl ?? "";
		public static void SetNextControlName(string name) => nextControlName = name;
		/// <summary>
		/// Draws nothing, unlike Unity.
		/// </summary>
		public static void Box(Rect position, Texture image) { }

		// One pass per queued key event, one for a click, then the repaint whose drawing is kept.
		internal static void RunFrame(Action draw)
		{
			// No Layout event is sent, unlike Unity, which runs a Layout pass before each event.
			List<Event> events = pendingEvents.ToList();
			pendingEvents.Clear();
			if (pendingClick != null) events.Add(new Event { type = EventType.MouseUp });
			events.Add(new Event { type = EventType.Repaint });
			foreach (Event e in events)
			{
				Event.current = e;
				labels.Clear();
				buttons.Clear();
				textAreas.Clear();
				enabled = true;
				draw();
			}
			pendingClick = null;
		}

		internal static bool DrawButton(string text)
		{
			buttons.Add((text, enabled));
			return enabled && Event.current.type == EventType.MouseUp && pendingClick == text;
		}

		internal static string DrawTextArea(string text)
		{
			string name = nextControlName;
			nextControlName = null;
			textAreas.Add(text);
			if (name == null || name != focusedControl) return text;
			if (!GUIUtility.editors.TryGetValue(GUIUtility.keyboardControl, out TextEditor editor))
				editor = GUIUtility.editors[GUIUtility.keyboardControl] = new TextEditor { cursorIndex = text.Length };
			editor.text = text;
			if (pendingText != null)
			{
				foreach (char c in pendingText) editor.Insert(c);
				pendingText = null;
			}
			return editor.text;
		}
	}

	public static class GUILayout
	{
		public static GUILayoutOption ExpandWidth(bool expand) => new();
		public static GUILayoutOption ExpandHeight(bool expand) => new();
		public static GUILayoutOption Height(float height) => new();
		/// <summary>
		/// These Begin and End calls do nothing, whereas Unity lays out the controls between each
		/// pair.
		/// </summary>
		public static void BeginVertical(params GUILayoutOption[] options) { }
		public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
		public static void EndVertical() { }
		public static void BeginHorizontal(params GUILayoutOption[] options) { }
		public static void EndHorizontal() { }
		/// <summary>
		/// Hands back the given position, so nothing scrolls, unlike Unity, which returns it moved
		/// by user input.
		/// </summary>
		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
		public static void EndScrollView() { }
		public static bool Button(string text, params GUILayoutOption[] options) => GUI.DrawButton(text);
		public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.DrawButton(text);
		public static void Label(string text, params GUILayoutOption[] options) => GUI.labels.Add(text);
		public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.labels.Add(text);
		public static string TextArea(string text, params GUILayoutOption[] options) => GUI.DrawTextArea(text);

		public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
		{
			GUI.labels.Add(text);
			func(id);
			return screenRect;
		}
	}
}
