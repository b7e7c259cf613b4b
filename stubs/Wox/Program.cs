// Stand-in for the Wox launcher (a WPF program for Windows, not rebuilt here): it does the
// host's part for one query and prints the rows instead of showing them.
// Usage: Wox.exe PLUGIN_FOLDER [TEXT...]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;
using Wox.Plugin;

namespace Wox
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: Wox.exe PLUGIN_FOLDER [TEXT...]");
                return 2;
            }
            Console.OutputEncoding = new UTF8Encoding(false);

            string folder = Path.GetFullPath(args[0]);
            JObject metadata = JObject.Parse(File.ReadAllText(Path.Combine(folder, "plugin.json")));
            Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, (string)metadata["ExecuteFileName"]));
            Type pluginType = assembly.GetTypes().First(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            IPlugin plugin = (IPlugin)Activator.CreateInstance(pluginType);

            plugin.Init(new PluginInitContext());
            foreach (Result result in plugin.Query(new Query { Search = string.Join(" ", args.Skip(1)) }))
            {
                Console.WriteLine(string.Format("{0} | {1} | {2}", result.Title, result.SubTitle, result.IcoPath));
            }
            return 0;
        }
    }
}
