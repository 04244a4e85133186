// Stand-in for the mod loader (BepInEx with its IL2CPP plug-in base): plug-in attributes, an
// in-memory config file, log sources that dispatch to the registered listeners, and the plug-in
// base class whose Log and Config the loader (here the example) hands in.
using System;
using System.Collections.Generic;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
	{
		public string GUID { get; } = GUID;
		public string Name { get; } = Name;
		public string Version { get; } = Version;
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class BepInDependency(string DependencyGUID) : Attribute
	{
		public string DependencyGUID { get; } = DependencyGUID;
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class BepInProcess(string ProcessName) : Attribute
	{
		public string ProcessName { get; } = ProcessName;
	}
}

namespace BepInEx.Unity.IL2CPP
{
	public abstract class BasePlugin
	{
		/// <summary>
		/// Both stay null until the loader sets them; in BepInEx the base constructor creates the
		/// log source and the config file itself.
		/// </summary>
		public BepInEx.Logging.ManualLogSource Log { get; set; }
		public BepInEx.Configuration.ConfigFile Config { get; set; }
		public abstract void Load();

		public T AddComponent<T>() where T : UnityEngine.Component
		{
			var host = new UnityEngine.GameObject(GetType().Name + "_" + typeof(T).Name);
			UnityEngine.Object.DontDestroyOnLoad(host);
			return host.AddComponent<T>();
		}
	}
}

namespace BepInEx.Unity.IL2CPP.Utils
{
	// The plug-in imports this namespace and calls nothing in it.
	internal static class Placeholder { }
}

namespace BepInEx.Configuration
{
	public sealed class ConfigEntry<T>(T value)
	{
		public T Value { get; set; } = value;
	}

	/// <summary>Settings by section and key; binding a key again returns the same entry.</summary>
	public sealed class ConfigFile
	{
		private readonly Dictionary<(string, string), object> _entries = new();

		/// <summary>
		/// The description is ignored and no file is read or written, so each entry starts at its
		/// default; BepInEx loads saved values from the plug-in's .cfg file and saves changes back
		/// to it.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			if (!_entries.TryGetValue((section, key), out object entry))
				_entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue);
			return (ConfigEntry<T>)entry;
		}
	}
}

namespace BepInEx.Logging
{
	[Flags]
	public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

	public interface ILogSource { string SourceName { get; } }

	public interface ILogListener : IDisposable
	{
		LogLevel LogLevelFilter { get; }
		void LogEvent(object sender, LogEventArgs eventArgs);
	}

	public sealed class LogEventArgs(object data, LogLevel level, ILogSource source) : EventArgs
	{
		public object Data { get; } = data;
		public LogLevel Level { get; } = level;
		public ILogSource Source { get; } = source;
		public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
	}

	public sealed class ManualLogSource(string sourceName) : ILogSource
	{
		public string SourceName { get; } = sourceName;

		public void Log(LogLevel level, object data)
		{
			var args = new LogEventArgs(data, level, this);
			ILogListener[] listeners;
			lock (Logger.Listeners) listeners = [.. Logger.Listeners];
			foreach (ILogListener listener in listeners)
				if ((listener.LogLevelFilter & level) != 0) listener.LogEvent(this, args);
		}

		public void LogInfo(object data) => Log(LogLevel.Info, data);
		public void LogWarning(object data) => Log(LogLevel.Warning, data);
		public void LogError(object data) => Log(LogLevel.Error, data);
	}

	public static class Logger
	{
		public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
		public static ManualLogSource CreateLogSource(string sourceName) => new(sourceName);
	}
}
