/*
 * xUnit tests of ConfigOps against the test app's settings and a Tests.env.config file beside the
 * test binaries. They cover start-up and how setting files are layered, and the lookup order for
 * app, domain and connection settings. They also cover team project values held in process
 * variables, and the process name. Tests that change shared settings, files or variables put back
 * the start-up values in finally blocks, because other tests expect them.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

// ConfigOps starts once a process and its settings and process variables are shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlviNor.Util.Config.Tests
{
    public class ConfigOpsTests
    {
        /// <summary>
        /// The expected process variable names are the team project name, Tests, then a dot and the
        /// key, for example Tests.TeamProjectVolume.
        /// </summary>
        private const string VolumeVariable = @"Tests." + ConfigKeys.TeamProjectVolume;
        private const string PathVariable = @"Tests." + ConfigKeys.TeamProjectPath;

        [Fact]
        public void StartUp_RecordsEnvFileAndFillsVolumeAndPathFromBaseDirectory()
        {
            Assert.Equal(@"Tests", ConfigOps.GetTeamProjectName());
            Assert.Equal(@"Tests.env.config", ConfigurationManager.AppSettings.Get(ConfigKeys.TeamProjectConfigFile));
            // Volume and path are joined with nothing in between. So the split of the base
            // directory must not drop or repeat any character.
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory,
                         Environment.GetEnvironmentVariable(VolumeVariable) + Environment.GetEnvironmentVariable(PathVariable));
        }

        [Fact]
        public void StartUp_WithoutEnvFile_FailsAsProjectConfigExceptionInTypeInitializationException()
        {
            var envFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Tests.env.config");
            // Starting ConfigOps here, before the file is moved, keeps the default copy of the
            // type already initialized and unaffected.
            ConfigOps.GetTeamProjectName();
            File.Move(envFile, envFile + @".moved");
            // A fresh load context runs the static constructor again over the same app settings.
            var context = new AssemblyLoadContext(@"fresh", true);
            // Loading the assembly by path into the collectible context gives a separate type
            // whose static constructor has not run yet.
            var type = context.LoadFromAssemblyPath(typeof(ConfigOps).Assembly.Location).GetType(typeof(ConfigOps).FullName);
            try
            {
                // The expected chain is TargetInvocationException from the reflection call, then
                // TypeInitializationException, then ProjectConfigException, then
                // FileNotFoundException. The type is compared by full name because the fresh
                // context has its own copy of the exception type.
                var e = Assert.Throws<TargetInvocationException>(() => type.GetMethod(@"GetCurrentEnvironment").Invoke(null, null));
                var init = Assert.IsType<TypeInitializationException>(e.InnerException);
                Assert.Equal(typeof(ProjectConfigException).FullName, init.InnerException.GetType().FullName);
                Assert.IsType<FileNotFoundException>(init.InnerException.InnerException);
            }
            finally
            {
                File.Move(envFile + @".moved", envFile);
                // The failed start merged the AppConfig- file again before it reached the env file.
                ConfigurationManager.AppSettings.Set(@"Shared", @"env");
                context.Unload();
            }
        }

        [Fact]
        public void Layers_EnvFileOverAppConfigFile_DomainKeysUnderPrefix()
        {
            // Shared is present in both layers and the env file wins. LayerOnly exists only in the
            // lower layer.
            Assert.Equal(@"env", ConfigOps.GetAppSetting(@"Shared"));
            Assert.Equal(@"layer", ConfigOps.GetAppSetting(@"LayerOnly"));
            // Keys from the domain file are stored under a Sales- prefix. A key that already
            // carries the prefix is not prefixed again.
            Assert.Equal(@"sales-url", ConfigurationManager.AppSettings.Get(@"Sales-Url"));
            Assert.Null(ConfigurationManager.AppSettings.Get(@"Url"));
            Assert.Equal(@"north", ConfigurationManager.AppSettings.Get(@"Sales-Region"));
            Assert.Null(ConfigurationManager.AppSettings.Get(@"Sales-Sales-Region"));
        }

        [Fact]
        public void GetAppSetting_EnvironmentKeyFirst_ThenPlainKey_ElseEmpty()
        {
            // With no environment given, the current one, Test, is used and selects the test
            // variant. Prod has no variant, so the plain value is returned.
            Assert.Equal(@"plain-test", ConfigOps.GetAppSetting(@"Plain"));
            Assert.Equal(@"plain", ConfigOps.GetAppSetting(@"Plain", @"Prod"));
            // The expected fallback shows that an empty environment-specific value is passed over
            // for the plain key.
            Assert.Equal(@"fallback", ConfigOps.GetAppSetting(@"EmptyEnv"));
            Assert.Equal(string.Empty, ConfigOps.GetAppSetting(@"Missing"));
        }

        [Fact]
        public void GetDomainSetting_SearchesDomainKeyEnvDomainKeyKeyEnvThenKey()
        {
            // Each case stops at a different step: Url at the prefixed key with environment,
            // Region at the prefixed key, Plain at the key with environment, and LayerOnly at the
            // bare key.
            Assert.Equal(@"sales-url-test", ConfigOps.GetDomainSetting(@"Url", @"Sales"));
            Assert.Equal(@"north", ConfigOps.GetDomainSetting(@"Region", @"Sales"));
            Assert.Equal(@"plain-test", ConfigOps.GetDomainSetting(@"Plain", @"Sales"));
            Assert.Equal(@"layer", ConfigOps.GetDomainSetting(@"LayerOnly", @"Sales"));
            Assert.Equal(@"sales-url-test", ConfigOps.GetDomainSetting(@"Sales-Url"));
            Assert.Equal(string.Empty, ConfigOps.GetDomainSetting(@"Missing", @"Sales"));
        }

        [Fact]
        public void GetConnectionString_EnvironmentNameFirst_ThenPlainName_ElseEmpty()
        {
            Assert.Equal(@"db-test", ConfigOps.GetConnectionString(@"Db"));
            Assert.Equal(@"db", ConfigOps.GetConnectionString(@"Db", @"Prod"));
            Assert.Equal(string.Empty, ConfigOps.GetConnectionString(@"Missing"));
        }

        [Fact]
        public void GetCurrentEnvironment_ReadsSetting()
        {
            Assert.Equal(@"Test", ConfigOps.GetCurrentEnvironment());
        }

        [Fact]
        public void TeamProjectConfig_RoundTripsThroughProcessVariables()
        {
            // Saved so the finally block can restore the start-up values for other tests.
            var saved = ConfigOps.GetTeamProjectConfig();
            try
            {
                ConfigOps.SetTeamProjectConfig(new TeamProjectConfig { Name = @"Other", Volume = @"V:", Path = @"/p/" });
                var read = ConfigOps.GetTeamProjectConfig();
                Assert.Equal(@"Other", read.Name);
                // The full path is volume plus path: "V:" + "/p/" gives "V:/p/".
                Assert.Equal(@"V:/p/", ConfigOps.GetTeamProjectFullPath());
                Assert.EndsWith(@"Other" + Path.DirectorySeparatorChar, ConfigOps.GetTeamProjectUNCPath());
            }
            finally
            {
                ConfigOps.SetTeamProjectConfig(saved);
            }
        }

        [Fact]
        public void TeamProjectVolumeAndPath_ThrowWhenUnset_SettersRebuildBaseDirectory()
        {
            // Starts ConfigOps first, so its start-up does not fill the variables cleared below.
            ConfigOps.GetTeamProjectName();
            try
            {
                Environment.SetEnvironmentVariable(VolumeVariable, null);
                Assert.Throws<ProjectConfigException>(() => ConfigOps.GetTeamProjectVolume());
                Assert.Throws<ProjectConfigException>(() => ConfigOps.GetTeamProjectFullPath());
                Environment.SetEnvironmentVariable(PathVariable, @" ");
                Assert.Throws<ProjectConfigException>(() => ConfigOps.GetTeamProjectPath());
            }
            finally
            {
                // The setters without arguments rebuild volume and path from the base directory,
                // as the final assertion checks.
                ConfigOps.SetTeamProjectVolume();
                ConfigOps.SetTeamProjectPath();
            }
            Assert.Equal(AppDomain.CurrentDomain.BaseDirectory, ConfigOps.GetTeamProjectFullPath());
        }

        [Fact]
        public void AppConfigEnvVar_SettingNamesTheProcessVariable()
        {
            // VariableName is an app setting whose value, ALVINOR_TEST_VARIABLE, names the process
            // variable that is written and read back.
            ConfigOps.SetAppConfigEnvVar(@"VariableName", @"value");
            Assert.Equal(@"value", Environment.GetEnvironmentVariable(@"ALVINOR_TEST_VARIABLE"));
            Assert.Equal(@"value", ConfigOps.GetAppConfigEnvVar(@"VariableName"));
        }

        [Fact]
        public void CurrentProcessName_AndNameUpToFirstDot()
        {
            var name = Process.GetCurrentProcess().ProcessName;
            Assert.Equal(name, ConfigOps.GetCurrentProcessName());
            // The short name is the text before the first dot. A name without a dot comes back
            // whole.
            Assert.Equal(name.Split('.')[0], ConfigOps.GetCurrentProcessNameTrunc());
        }
    }
}
