/*
 * Checks the database connection factory bundle together with the configuration bundle. Settings
 * builds a Bundle.config text from key/value pairs, and Start lays both bundles, placing the
 * configuration bundle before or after the factory in load order. The tests cover creating
 * connections of the configured type, a factory that starts before its configuration service,
 * failure messages for a missing or unloadable factory, and per-bundle lookups with defaults.
 */
using System;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.IO;
using RenviNor.ConfigurationService;
using RenviNor.DbConnectionFactoryService;
using RenviNor.OSGi;
using Xunit;

namespace RenviNor.Tests
{
    public class DbConnectionFactoryServiceTests
    {
        /// <summary>
        /// Pairs become add elements in order. For example ("A", "1") yields
        /// &lt;configuration&gt;&lt;appSettings&gt;&lt;add key="A" value="1"
        /// /&gt;&lt;/appSettings&gt;&lt;/configuration&gt;. An odd count throws on keysAndValues[i
        /// + 1].
        /// </summary>
        private static string Settings(params string[] keysAndValues)
        {
            string adds = "";
            for (int i = 0; i < keysAndValues.Length; i += 2)
            {
                adds += string.Format("<add key=\"{0}\" value=\"{1}\" />", keysAndValues[i], keysAndValues[i + 1]);
            }
            return "<configuration><appSettings>" + adds + "</appSettings></configuration>";
        }

        /// <summary>
        /// Lays the configuration bundle (before or after the factory bundle in load order) and the
        /// factory bundle with the given Bundle.config.
        /// </summary>
        private static BundleRuntime Start(string bundleConfig, bool configurationFirst = true)
        {
            string baseDir = TestBundles.NewBase();
            // The folders "a" and "c" are named to sort before and after the factory's folder "b".
            TestBundles.Lay(baseDir, "RenviNor.ConfigurationService", activator: typeof(RenviNor.ConfigurationService.Activator),
                folder: configurationFirst ? "a" : "c", assemblies: typeof(IConfigurationService).Assembly.Location);
            string factory = TestBundles.Lay(baseDir, "RenviNor.DbConnectionFactoryService", activator: typeof(RenviNor.DbConnectionFactoryService.Activator),
                folder: "b", assemblies: typeof(IDbConnectionFactoryService).Assembly.Location);
            // With a null bundleConfig no Bundle.config is written at all.
            if (bundleConfig != null)
            {
                File.WriteAllText(Path.Combine(factory, "Bundle.config"), bundleConfig);
            }
            return TestBundles.Start(baseDir);
        }

        [Fact]
        public void TheConfiguredFactoryIsRegisteredAndCreatesAnUnopenedConnection()
        {
            var runtime = Start(Settings("DbConnectionFactory", typeof(SqlServerConnectionFactoryService).FullName,
                "DbConnectionString", "Data Source=localhost;Initial Catalog=Test"));

            // Create without arguments uses DbConnectionString from Bundle.config, and the
            // connection it returns is expected to be closed.
            var connection = runtime.GetFirstOrDefaultService<IDbConnectionFactoryService>().Create();

            Assert.IsType<SqlConnection>(connection);
            Assert.Equal("Data Source=localhost;Initial Catalog=Test", connection.ConnectionString);
            Assert.Equal(System.Data.ConnectionState.Closed, connection.State);
            runtime.Stop();
        }

        [Fact]
        public void TheFactoryWaitsForAConfigurationServiceThatStartsAfterIt()
        {
            // Passing false lays the configuration bundle in "c", after the factory; the factory
            // must still pick up its settings.
            var runtime = Start(Settings("DbConnectionFactory", typeof(SqlCeConnectionFactoryService).FullName), false);

            var factory = runtime.GetFirstOrDefaultService<IDbConnectionFactoryService>();

            Assert.IsType<SqlCeConnection>(factory.Create("Data Source=test.sdf"));
            // This Bundle.config has no DbConnectionString, so Create without an argument must
            // throw ArgumentException, while Create with an explicit string succeeds.
            Assert.Throws<ArgumentException>(() => factory.Create());
            runtime.Stop();
        }

        [Fact]
        public void AMissingOrUnloadableFactoryFailsTheBundleStart()
        {
            var runtime = Start(Settings("DbConnectionString", "x"));
            var bundle = runtime.Framework.Bundles.GetBundleBySymbolicName("RenviNor.DbConnectionFactoryService");
            // The bundle is started again explicitly so that the start failure surfaces as a
            // BundleException whose message can be checked.
            var error = Assert.Throws<BundleException>(() => bundle.Start(BundleStartOptions.Transient));
            Assert.Contains("Do not define connection factory in the Bundle.config of bundle 'RenviNor.DbConnectionFactoryService'.", error.Message);
            runtime.Stop();

            runtime = Start(Settings("DbConnectionFactory", "No.Such.Factory"));
            bundle = runtime.Framework.Bundles.GetBundleBySymbolicName("RenviNor.DbConnectionFactoryService");
            error = Assert.Throws<BundleException>(() => bundle.Start(BundleStartOptions.Transient));
            Assert.Contains("Failed to load connection factory 'No.Such.Factory' from bundle 'RenviNor.DbConnectionFactoryService'.", error.Message);
            // A factory that fails to load must leave no IDbConnectionFactoryService registered.
            Assert.Null(runtime.GetFirstOrDefaultService<IDbConnectionFactoryService>());
            runtime.Stop();
        }

        [Fact]
        public void TheConfigurationServiceAnswersFromEachBundlesOwnFileOrGivesTheDefault()
        {
            var runtime = Start(Settings("DbConnectionFactory", typeof(SqlServerConnectionFactoryService).FullName));
            var configuration = runtime.GetFirstOrDefaultService<IConfigurationService>();
            var factoryBundle = runtime.Framework.Bundles.GetBundleBySymbolicName("RenviNor.DbConnectionFactoryService");
            var configurationBundle = runtime.Framework.Bundles.GetBundleBySymbolicName("RenviNor.ConfigurationService");

            // Each lookup reads only the given bundle's own Bundle.config. A missing key, or a
            // bundle without such a file (the configuration bundle here), falls back to the
            // default passed in.
            Assert.Equal(typeof(SqlServerConnectionFactoryService).FullName, configuration.Get(factoryBundle, "DbConnectionFactory", "none"));
            Assert.Equal("none", configuration.Get(factoryBundle, "Missing", "none"));
            Assert.Equal("none", configuration.Get(configurationBundle, "DbConnectionFactory", "none"));
            runtime.Stop();
        }
    }
}
