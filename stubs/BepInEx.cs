// Stand-in for BepInEx and its IL2CPP loader: the plug-in attribute, BasePlugin with its log and
// AddComponent, a log source that writes "[Level:Source] text" lines, and the loader's own step.
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }

        public string Name { get; }
    }

    public static class Paths
    {
        public static string PluginPath { get; set; } = "";
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line any source writes, for a host that keeps the log.</summary>
        public static event Action<string> LineWritten;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogInfo(object data) => Escrever("Info", data);
        public void LogWarning(object data) => Escrever("Warning", data);
        public void LogError(object data) => Escrever("Error", data);

        private void Escrever(string nivel, object data)
        {
            var linha = $"[{nivel,-7}:{SourceName}] {data}";
            Console.WriteLine(linha);
            LineWritten?.Invoke(linha);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    using Logging;

    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        public ManualLogSource Log { get; }

        public abstract void Load();

        /// <summary>Creates the component through its IntPtr constructor; it joins the frame loop.</summary>
        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour => (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
    }

    public static class Chainloader
    {
        /// <summary>The loader's step: finds the [BepInPlugin] class in the assembly, creates it and calls Load.</summary>
        public static BasePlugin LoadPlugin(string assemblyPath)
        {
            var assembly = Assembly.LoadFrom(assemblyPath);
            Paths.PluginPath = Path.GetDirectoryName(assemblyPath);
            var tipo = assembly.GetTypes().First(t => t.IsSubclassOf(typeof(BasePlugin)) && t.GetCustomAttribute<BepInPlugin>() != null);
            var plugin = (BasePlugin)Activator.CreateInstance(tipo);
            plugin.Load();
            return plugin;
        }
    }
}
