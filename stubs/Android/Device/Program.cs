// Stands in for the phone a tester holds: a console that shows the app's screen and takes typed commands (see Screen).
using System;
using System.IO;

namespace Device
{
	public static class Program
	{
		const string Usage = "usage: dotnet run --project stubs/Android/Device -- [--data <folder>] [--server <url, default http://127.0.0.1>]";

		public static int Main(string[] args)
		{
			string data = null, server = "http://127.0.0.1";
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--data" && i + 1 < args.Length)
					data = args[++i];
				else if (args[i] == "--server" && i + 1 < args.Length)
					server = args[++i];
				else
				{
					Console.Error.WriteLine(Usage);
					return 2;
				}
			}

			Console.WriteLine(Screen.Help);
			Screen.Configure(data, server);
			Console.WriteLine($"data folder {PCLStorage.FileSystem.AppDataFolder}, server {server}");
			var screen = new Screen();
			screen.Changed += text => Console.Write("----\n" + text);
			screen.Event += line => Console.WriteLine("* " + line);
			screen.Start();

			string command;
			while ((command = Console.ReadLine()) != null)
			{
				string answer = screen.Run(command);
				if (!string.IsNullOrEmpty(answer))
					Console.WriteLine(answer);
				if (command.Trim() == "quit" || command.Trim() == "die" && string.IsNullOrEmpty(answer))
					return 0;
			}
			screen.Quit();
			return 0;
		}
	}
}
