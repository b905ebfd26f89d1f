/*
 * Finds the install folder from the Root option, or else the exe's own folder, and treats it as a
 * product install when product.json sits there or the ProductCheck option is set. Resolve checks,
 * in this order, that product.json exists and parses, that node.exe exists, and that the runner
 * script exists; each of the last two can be replaced through an environment variable. It then
 * picks the data folder and fills a ProductSetup from these paths. Every failure becomes a
 * LauncherException whose message names the path and points the user to ORB Trader Setup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ORBTrader.Launcher
{
    // Where the installed product is: its install folder (product.json beside the exe), the
    // node and script it runs, and the data folder the runner keeps its operations in.
    internal sealed class ProductSetup
    {
        public string Install;
        public string Data;
        public string Node;
        public string Script;
        public string Version;
        public bool Prototype;
        public string EventsFolder;
        public string StateFile;

        public static bool Applies(Options options)
        {
            // ProductCheck makes this true even without product.json; otherwise the presence of
            // the file alone decides.
            return options.ProductCheck || File.Exists(Path.Combine(InstallFolder(options), "product.json"));
        }

        public static ProductSetup Resolve(Options options)
        {
            string install = InstallFolder(options);
            string productFile = Path.Combine(install, "product.json");
            // Checked before reading, so a folder with no product.json gets its own message rather
            // than an IOException's text.
            if (!File.Exists(productFile)) throw new LauncherException(
                "This folder is not an ORB Trader install (it has no product.json):\n" + install +
                "\n\nRun ORB Trader Setup to install it.");
            Dictionary<string, object> product;
            try { product = Json.Object(File.ReadAllText(productFile, Encoding.UTF8)); }
            catch (IOException ex) { throw new LauncherException("Could not read " + productFile + ":\n" + ex.Message); }
            catch (UnauthorizedAccessException ex) { throw new LauncherException("Could not read " + productFile + ":\n" + ex.Message); }
            // A null from Json.Object is reported as a damaged file, apart from the read failures
            // caught just above.
            if (product == null) throw new LauncherException(
                "The install's product.json is damaged:\n" + productFile + "\n\nRun ORB Trader Setup again to repair it.");

            // DT_LAUNCHER_NODE, when set and not empty, replaces the bundled
            // install\node\node.exe; whichever path is chosen must exist.
            string node = Environment.GetEnvironmentVariable("DT_LAUNCHER_NODE");
            if (string.IsNullOrEmpty(node)) node = Path.Combine(Path.Combine(install, "node"), "node.exe");
            if (!File.Exists(node)) throw new LauncherException(
                "ORB Trader's own Node.js is missing:\n" + node + "\n\nRun ORB Trader Setup again to repair the install.");
            // DT_LAUNCHER_SCRIPT likewise replaces install\app\tools\release.mjs.
            string script = Environment.GetEnvironmentVariable("DT_LAUNCHER_SCRIPT");
            if (string.IsNullOrEmpty(script)) script = Path.Combine(Path.Combine(Path.Combine(install, "app"), "tools"), "release.mjs");
            if (!File.Exists(script)) throw new LauncherException(
                "ORB Trader's runner is missing:\n" + script + "\n\nRun ORB Trader Setup again to repair the install.");

            // With no Data option the data folder is the user's LocalApplicationData\ORB Trader;
            // GetFullPath makes a relative Data option absolute against the current directory.
            string data = options.Data;
            if (string.IsNullOrEmpty(data))
                data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ORB Trader");
            data = Path.GetFullPath(data);
            ProductSetup setup = new ProductSetup();
            setup.Install = install;
            setup.Data = data;
            setup.Node = node;
            setup.Script = script;
            setup.Version = Json.Text(product, "version");
            // Only a JSON boolean counts here; a missing key or a value of any other type leaves
            // Prototype false.
            setup.Prototype = Json.Value(product, "prototype") as bool? ?? false;
            setup.EventsFolder = Setup.EventsFolder(data);
            // The runner's state file under <data>\runtime, the file that ProductState.Read
            // parses.
            setup.StateFile = Path.Combine(Path.Combine(data, "runtime"), "product-state.json");
            return setup;
        }

        static string InstallFolder(Options options)
        {
            // TrimEnd drops a trailing backslash, so BaseDirectory's C:\Program Files\ORB Trader\
            // becomes C:\Program Files\ORB Trader before it is combined and shown in messages.
            return Path.GetFullPath(options.Root ?? AppDomain.CurrentDomain.BaseDirectory).TrimEnd('\\');
        }
    }
}
