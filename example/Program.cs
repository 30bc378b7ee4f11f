// The start: plays the plug-in loader's and the game's part. Usage: Example <game folder>, then
// type console commands on the standard input; the program quits at the end of the input.
using System;
using System.IO;

namespace Example;

public static class Program
{
	public static int Main(string[] args)
	{
		if (args.Length != 1)
		{
			System.Console.Error.WriteLine("Usage: Example <game folder>");
			return 2;
		}

		GameHost.LoadPlugins(args[0]);
		GameHost.StartMainMenu();
		GameHost.StartWorld();
		while (System.Console.ReadLine() is { } line)
		{
			GameHost.Type(line);
		}
		return 0;
	}
}
