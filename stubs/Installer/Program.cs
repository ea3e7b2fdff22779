// Stand-in for the product's Windows Installer package run as `<exe> /quiet /norestart /L*V "<log>"`: records the installed version in the registry and writes the verbose log lines the upgrade service reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

[assembly: AssemblyVersion("1.0.0.0")]

namespace Installer
{
    static class Program
    {
        const string ProductName = "Box for Office";
        const string ProductCode = "{5E1F3C8A-2B4D-4F6E-9A7C-0D1B2C3E4F50}";
        const string ProductKey = @"Software\Box\Box for Office";
        const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + ProductCode;

        static int Main(string[] args)
        {
            string logPath = null;
            // Only the path after a switch starting with /L is read; every other switch, such as
            // /quiet or /norestart, has no effect in this stub, whereas Windows Installer honors
            // them.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i].StartsWith("/L", StringComparison.OrdinalIgnoreCase))
                {
                    logPath = args[i + 1];
                }
            }

            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var log = new List<string> { $"=== Verbose logging started: {DateTime.Now}  Calling process: {Environment.GetCommandLineArgs()[0]} ===" };
            log.Add($"MSI (s) [{Now}]: Command line: {string.Join(" ", args)}");

            int exitCode = 0;
            bool reconfigured = false;
            log.Add($"Action start {Now}: WriteRegistryValues.");
            try
            {
                using (RegistryKey uninstall = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(UninstallKey))
                {
                    reconfigured = version.Equals(uninstall.GetValue("DisplayVersion"));
                    uninstall.SetValue("DisplayName", ProductName);
                    uninstall.SetValue("DisplayVersion", version);
                }
                using (RegistryKey product = Registry.LocalMachine.CreateSubKey(ProductKey))
                {
                    product.SetValue("Version", version);
                }
                log.Add($"Action ended {Now}: WriteRegistryValues. Return value 1.");
                log.Add($"MSI (s) [{Now}]: Windows Installer {(reconfigured ? "reconfigured" : "installed")} the product. Product Name: {ProductName}. Product Version: {version}. Installation success or error status: 0.");
            }
            catch (Exception e)
            {
                exitCode = 1603;
                log.Add($"MSI (s) [{Now}]: {e.Message}");
                log.Add($"Action ended {Now}: WriteRegistryValues. Return value 3.");
            }
            log.Add($"MSI (s) [{Now}]: MainEngineThread is returning {exitCode}");
            log.Add($"=== Verbose logging stopped: {DateTime.Now} ===");

            if (logPath != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logPath)));
                File.WriteAllLines(logPath, log);
            }
            return exitCode;
        }

        static string Now => DateTime.Now.ToString("HH:mm:ss");
    }
}
