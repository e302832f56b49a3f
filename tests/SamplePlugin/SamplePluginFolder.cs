using System;
using System.IO;

namespace NorveDex.Samples
{
    /// <summary>
    /// Test helper (link this file into a test project that references SamplePlugin.csproj): lays out the
    /// sample plugin in a Plugins folder as LoadManager expects — plugin.manifest.json, bin\SamplePlugin.dll,
    /// config\commands.json, assets\migrations\001_init.sql. Not compiled into the plugin itself.
    /// </summary>
    public static class SamplePluginFolder
    {
        public const string PluginId = "sample";
        public const string DllName = "SamplePlugin.dll";

        /// <summary>Creates &lt;pluginsDir&gt;\&lt;folderName&gt; from the built DLL and the data beside it; returns that folder.</summary>
        public static string CreateIn(string pluginsDir, string folderName = PluginId)
        {
            string outDir = FindOutputDir();
            string root = Path.Combine(pluginsDir, folderName);
            CopyTree(Path.Combine(outDir, "SamplePlugin"), root);
            string bin = Path.Combine(root, "bin");
            Directory.CreateDirectory(bin);
            File.Copy(Path.Combine(outDir, DllName), Path.Combine(bin, DllName), true);
            return root;
        }

        private static string FindOutputDir()
        {
            foreach (string dir in new[] { AppDomain.CurrentDomain.BaseDirectory, Path.GetDirectoryName(typeof(SamplePluginFolder).Assembly.Location) })
            {
                if (!string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, DllName))) return dir;
            }
            throw new FileNotFoundException("SamplePlugin.dll is not beside the tests; reference tests/SamplePlugin/SamplePlugin.csproj.");
        }

        private static void CopyTree(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            foreach (string dir in Directory.GetDirectories(from))
                CopyTree(dir, Path.Combine(to, Path.GetFileName(dir)));
        }
    }
}
