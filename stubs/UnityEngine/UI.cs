// Stand-in for the game engine's UI components (UnityEngine.UI): text labels and outlines.
namespace UnityEngine.UI
{
	public class Text : Behaviour
	{
		public Font font;
		public int fontSize;
		public string text = "";
		public TextAnchor alignment;
		public Color color = Color.white;
	}

	public class Outline : Behaviour
	{
		public Color effectColor;
		public Vector2 effectDistance;
	}
}
