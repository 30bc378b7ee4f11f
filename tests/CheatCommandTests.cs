/*
 * Runs the example program twice against one temporary game folder: the first run leaves the
 * plug-in's config there, the test swaps the cheat word in it, and the second run must obey only
 * the new word.
 */
using System.IO;
using Xunit;

namespace Tests;

public class CheatCommandTests
{
	[Fact]
	public void ConfiguredWordTogglesCheatsAndIsReadAgainOnTheNextStart()
	{
		string game = Directory.CreateTempSubdirectory().FullName;
		string output = TestGame.RunExample(game, "imacheater\nimacheater\ndevcommands\n");
		Assert.Contains("Dev commands: True\nDev commands: False\nUnknown command devcommands\n", output);

		string cfg = Path.Combine(game, "BepInEx", "config", "Welrelin.bepinex.plugins.ImStillACheater.cfg");
		File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Cheater Command = imacheater", "Cheater Command = letmecheat"));
		output = TestGame.RunExample(game, "letmecheat\nimacheater\n");
		Assert.Contains("Dev commands: True\nUnknown command imacheater\n", output);
	}
}
