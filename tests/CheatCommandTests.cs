using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests;

public class CheatCommandTests
{
	private static string RunExample(string gameFolder, string input)
	{
		ProcessStartInfo start = new("dotnet", $"\"{Path.Combine(System.AppContext.BaseDirectory, "Example.dll")}\" \"{gameFolder}\"")
		{
			RedirectStandardInput = true,
			RedirectStandardOutput = true,
		};
		using Process process = Process.Start(start)!;
		process.StandardInput.Write(input);
		process.StandardInput.Close();
		string output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		return output;
	}

	[Fact]
	public void ConfiguredWordTogglesCheatsAndIsReadAgainOnTheNextStart()
	{
		string game = Directory.CreateTempSubdirectory().FullName;
		string output = RunExample(game, "imacheater\nimacheater\ndevcommands\n");
		Assert.Contains("Dev commands: True\nDev commands: False\nUnknown command devcommands\n", output.Replace("\r", ""));

		string cfg = Path.Combine(game, "BepInEx", "config", "Welrelin.bepinex.plugins.ImStillACheater.cfg");
		File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Cheater Command = imacheater", "Cheater Command = letmecheat"));
		output = RunExample(game, "letmecheat\nimacheater\n");
		Assert.Contains("Dev commands: True\nUnknown command imacheater\n", output.Replace("\r", ""));
	}
}
