using System;
using System.Windows;
using SimHub.Plugins;
using SimHubXtra;

namespace XtraHost
{
    /// <summary>
    /// Does SimHub's part and no more: starts the plug-in, shows its settings panel under its
    /// left-menu title and icon, and ends the plug-in when the window closes.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            // The plug-in raises SettingsChanged through Application.Current.Dispatcher, so the
            // application must exist before Init.
            var application = new Application();
            var pluginManager = new PluginManager();
            var plugin = new XtraPlugin();
            plugin.Init(pluginManager);

            var window = new Window
            {
                Title = plugin.LeftMenuTitle,
                Icon = plugin.PictureIcon,
                Content = plugin.GetWPFSettingsControl(pluginManager)
            };
            window.Closed += (sender, e) => plugin.End(pluginManager);
            application.Run(window);
        }
    }
}
