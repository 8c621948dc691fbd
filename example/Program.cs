// The start: the loader's part and no more. Loads the plug-ins found beside this program in
// dependency order, each on the manager object so its Awake runs, then prints the log and where
// each plug-in's config file is.
using BepInEx.Bootstrap;
using BepInEx.Logging;

Logger.Listeners.Add(new ConsoleLogListener());
Chainloader.Start();
foreach (var info in Chainloader.PluginInfos.Values)
    System.Console.WriteLine($"Loaded {info.Metadata.Name} {info.Metadata.Version}" +
        (System.IO.File.Exists(info.Instance.Config.ConfigFilePath) ? ", config written to " + info.Instance.Config.ConfigFilePath : ""));

sealed class ConsoleLogListener : ILogListener
{
    public void LogEvent(object sender, LogEventArgs eventArgs) => System.Console.WriteLine(eventArgs);
}
