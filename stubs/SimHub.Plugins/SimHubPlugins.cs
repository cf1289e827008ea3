// Stand-in for SimHub, the host program that loads the plug-in. SimHub is not rebuilt here:
// this holds only what the plug-in calls, so that it builds and its start can run outside
// SimHub. Properties and actions are kept by name, settings are kept as JSON files.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }

        void Init(PluginManager pluginManager);

        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    public interface IWPFSettingsV2
    {
        ImageSource PictureIcon { get; }

        string LeftMenuTitle { get; }

        Control GetWPFSettingsControl(PluginManager pluginManager);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name)
        {
        }
    }

    /// <summary>
    /// Keeps the properties and actions that plug-ins publish, each under its name.
    /// </summary>
    public class PluginManager
    {
        internal readonly Dictionary<string, Func<object>> Properties = new Dictionary<string, Func<object>>();

        internal readonly Dictionary<string, Action<PluginManager, string>> Actions = new Dictionary<string, Action<PluginManager, string>>();

        public void AddAction(string actionName, Action<PluginManager, string> action)
        {
            Actions[actionName] = action;
        }
    }

    public static class PluginExtensions
    {
        /// <summary>
        /// Publishes a property: the delegate is kept under its name, and attaching the same name
        /// again replaces it.
        /// </summary>
        public static void AttachDelegate<T>(this IPlugin plugin, string propertyName, Func<T> valueProvider)
        {
            plugin.PluginManager.Properties[propertyName] = () => valueProvider();
        }

        /// <summary>
        /// Reads the settings saved under the key, or the default when none were saved.
        /// </summary>
        public static T ReadCommonSettings<T>(this IPlugin plugin, string settingsKey, Func<T> defaultValue)
        {
            string path = SettingsPath(plugin, settingsKey);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : defaultValue();
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string settingsKey, T settings)
        {
            string path = SettingsPath(plugin, settingsKey);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(settings, Formatting.Indented));
        }

        /// <summary>
        /// One JSON file a plug-in and key, in PluginsData beside the running program.
        /// </summary>
        private static string SettingsPath(IPlugin plugin, string settingsKey)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PluginsData", $"{plugin.GetType().Name}.{settingsKey}.json");
        }
    }
}

namespace SimHub.Plugins.Styles
{
    public class SHButtonPrimary : Button
    {
    }

    public class SHToggleCheckbox : CheckBox
    {
    }
}

namespace SimHub
{
    public static class Logging
    {
        public static Logger Current { get; } = new Logger();
    }

    /// <summary>
    /// Writes the plug-in's messages to the trace listeners.
    /// </summary>
    public class Logger
    {
        public void Info(string message)
        {
            Trace.TraceInformation(message);
        }

        public void Error(string message)
        {
            Trace.TraceError(message);
        }
    }
}

namespace GameReaderCommon
{
    /// <summary>
    /// The game data that SimHub hands to DataUpdate; the plug-in reads none of it.
    /// </summary>
    public class GameData
    {
    }
}
