// Starts the plug-in as the mod loader does, after the co-op mod's stand-in it depends on, prints
// the log to the console and runs a few seconds of frames.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;

BepInEx.Logging.Logger.Listeners.Add(new ConsoleListener());
Loader.LoadPlugins(
	typeof(Megabonk.BonkWithFriends.BonkWithFriendsPlugin).Assembly,
	Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "BonkWithFriends.Fixes.dll")));
for (int frame = 0; frame < 180; frame++) Loader.Frame();
Console.WriteLine("Ran 180 frames.");

sealed class ConsoleListener : ILogListener
{
	public LogLevel LogLevelFilter => LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;
	public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs);
	public void Dispose() { }
}
