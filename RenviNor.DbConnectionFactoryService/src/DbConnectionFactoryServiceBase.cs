/*
 * Defines the connection factory contract and two implementations, one for SQL Server and one for
 * SQL Server Compact. The parameterless Create reads the bundle's "DbConnectionString" setting
 * through the configuration service that Activator tracks. It then passes the value to
 * Create(string), which checks the text and returns a new connection object that is not yet
 * opened.
 */
using System;
using System.Data.Common;
using RenviNor.ConfigurationService;
using RenviNor.OSGi.Utility;

namespace RenviNor.DbConnectionFactoryService
{
    public interface IDbConnectionFactoryService
    {
        DbConnection Create();

        DbConnection Create(string connectionString);
    }
    
    public abstract class DbConnectionFactoryServiceBase : IDbConnectionFactoryService
    {
        public const string DbConnectionString = "DbConnectionString";

        public IConfigurationService ConfigurationService
        {
            get
            {
                // The service is resolved on each access, so the factory uses whichever service
                // the tracker currently returns as default or first.
                return Activator.ConfigurationServiceTracker.DefaultOrFirstService;
            }
        }

        public abstract DbConnection Create();

        public abstract DbConnection Create(string connectionString);
    }

    public class SqlServerConnectionFactoryService : DbConnectionFactoryServiceBase
    {
        public override DbConnection Create()
        {
            // A missing setting yields an empty string, which is then passed to the text check in
            // Create(string).
            string connectionString = ConfigurationService.Get(Activator.Bundle, SqlServerConnectionFactoryService.DbConnectionString, string.Empty);
            return this.Create(connectionString);
        }

        public override DbConnection Create(string connectionString)
        {
            AssertUtility.ArgumentHasText(connectionString, "connection string");

            return new System.Data.SqlClient.SqlConnection(connectionString);
        }
    }

    public class SqlCeConnectionFactoryService : DbConnectionFactoryServiceBase
    {
        public override DbConnection Create()
        {
            string connectionString = ConfigurationService.Get(Activator.Bundle, SqlCeConnectionFactoryService.DbConnectionString, string.Empty);            
            return this.Create(connectionString);
        }

        public override DbConnection Create(string connectionString)
        {
            AssertUtility.ArgumentHasText(connectionString, "connection string");

            return new System.Data.SqlServerCe.SqlCeConnection(connectionString);
        }
    }
}
