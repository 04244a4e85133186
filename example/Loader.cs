// Does the mod loader's part: starts each [BepInPlugin] class of the given assemblies after the
// plug-ins it depends on, with its own Log and Config, and calls Load(). Frame then plays the
// engine's frame: the clocks move and every live component's Update and OnGUI run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using UnityEngine;

public static class Loader
{
	public static readonly List<BasePlugin> Plugins = new();

	public static void LoadPlugins(params Assembly[] assemblies)
	{
		var byGuid = assemblies.SelectMany(a => a.GetTypes())
			.Where(t => typeof(BasePlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
			.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
		var started = new HashSet<string>();
		void Start(Type type)
		{
			var meta = type.GetCustomAttribute<BepInPlugin>();
			if (!started.Add(meta.GUID)) return;
			foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
				if (byGuid.TryGetValue(dependency.DependencyGUID, out Type first)) Start(first);
			var plugin = (BasePlugin)Activator.CreateInstance(type);
			plugin.Log = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
			plugin.Config = new ConfigFile();
			plugin.Load();
			Plugins.Add(plugin);
		}
		foreach (Type type in byGuid.Values) Start(type);
	}

	public static void Frame(float deltaTime = 1f / 60f)
	{
		Time.time += deltaTime;
		Time.unscaledTime += deltaTime;
		MonoBehaviour[] live = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled).ToArray();
		foreach (MonoBehaviour b in live) b.GetType().GetMethod("Update")?.Invoke(b, null);
		GUI.Labels.Clear();
		Event.current.type = EventType.Repaint;
		foreach (MonoBehaviour b in live) b.GetType().GetMethod("OnGUI")?.Invoke(b, null);
		Input.KeysDown.Clear();
	}
}
