/*
 * Prints the values ConfigOps resolves for one app setting key, one domain key and one connection
 * string name, each taken from the command line by position. A missing argument falls back to
 * LogLevel, Url or Main. It also prints a few fixed settings and the team project values, which it
 * reads and then writes back. Last come a process variable reached through an app setting, and the
 * process name.
 */
using System;
using AlviNor.Util.Config;

namespace AlviNor.Util.Config.Example
{
    /// <summary>
    /// Prints what ConfigOps reads from App.config, Shared.config, Demo.env.config and Sales.config.
    /// Usage: [appSettingKey] [domainKey] [connectionStringKey]
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Arguments are optional by position, so running with just "Debug" uses Debug as the
            // app key and the defaults for the other two.
            var appKey = args.Length > 0 ? args[0] : @"LogLevel";
            var domainKey = args.Length > 1 ? args[1] : @"Url";
            var connectionKey = args.Length > 2 ? args[2] : @"Main";

            Console.WriteLine(@"CurrentEnvironment: {0}", ConfigOps.GetCurrentEnvironment());
            Console.WriteLine(@"AppSetting {0}: {1}", appKey, ConfigOps.GetAppSetting(appKey));
            Console.WriteLine(@"AppSetting Greeting: {0}", ConfigOps.GetAppSetting(@"Greeting"));
            Console.WriteLine(@"AppSetting Timeout: {0}", ConfigOps.GetAppSetting(@"Timeout"));
            // Both lines name one setting in two ways: as a key plus a domain, and as the already
            // prefixed key. With the default key, both come down to Sales-Url.
            Console.WriteLine(@"DomainSetting Sales {0}: {1}", domainKey, ConfigOps.GetDomainSetting(domainKey, @"Sales"));
            Console.WriteLine(@"DomainSetting Sales-{0}: {1}", domainKey, ConfigOps.GetDomainSetting(@"Sales-" + domainKey));
            Console.WriteLine(@"ConnectionString {0}: {1}", connectionKey, ConfigOps.GetConnectionString(connectionKey));
            // The second argument names the environment to search in place of the current one.
            Console.WriteLine(@"ConnectionString {0} (Prod): {1}", connectionKey, ConfigOps.GetConnectionString(connectionKey, @"Prod"));

            var project = ConfigOps.GetTeamProjectConfig();
            // Writes the config that was just read back unchanged, so the three getters below
            // report the stored values.
            ConfigOps.SetTeamProjectConfig(project);
            Console.WriteLine(@"TeamProject: Name={0} Volume={1} Path={2}", project.Name, project.Volume, project.Path);
            Console.WriteLine(@"TeamProjectName: {0}", ConfigOps.GetTeamProjectName());
            Console.WriteLine(@"TeamProjectFullPath: {0}", ConfigOps.GetTeamProjectFullPath());
            Console.WriteLine(@"TeamProjectUNCPath: {0}", ConfigOps.GetTeamProjectUNCPath());

            // DataDirVariable is an app setting key whose value names the process variable that
            // gets written. It is not the variable itself.
            ConfigOps.SetAppConfigEnvVar(@"DataDirVariable", @"/tmp/demo-data");
            Console.WriteLine(@"DEMO_DATA_DIR via DataDirVariable: {0}", ConfigOps.GetAppConfigEnvVar(@"DataDirVariable"));

            Console.WriteLine(@"Process: {0} ({1})", ConfigOps.GetCurrentProcessName(), ConfigOps.GetCurrentProcessNameTrunc());
        }
    }
}
