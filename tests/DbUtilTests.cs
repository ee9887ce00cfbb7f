using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using ServiceUtilities;
using Xunit;

namespace ServiceUtilities.Tests
{
    /// <summary>
    /// Runs against the SQL Server stand-in that stubs/with-hosts.sh starts.
    /// </summary>
    public class DbUtilTests
    {
        /// <summary>
        /// This is static because xunit creates a new instance for each test, while the schema must
        /// be created only once per run.
        /// </summary>
        private static readonly bool schemaCreated;

        /// <summary>
        /// Creates the metrics table once, before the first test of this class.
        /// </summary>
        static DbUtilTests()
        {
            schemaCreated = DbUtil.ExecuteScript(
                File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ApiResponseTime.sql")));
        }

        [Fact]
        public void ExecuteScriptIsTrueForTheSchemaAndFalseForABadStatement()
        {
            Assert.True(schemaCreated);
            Assert.False(DbUtil.ExecuteScript("INSERT INTO NoSuchTable VALUES (1)"));
        }

        [Fact]
        public void RecordApiMetricWritesRowsWithTheServerName()
        {
            Globals.ServerName = "metrics-host";
            DbUtil.RecordApiMetric("login", 120);
            DbUtil.RecordApiMetric("search", 95);
            var sql = "SELECT COUNT(*) FROM ApiResponseTime WHERE Hostname = 'metrics-host' AND Api IN ('login', 'search')";
            // Polls up to 100 times at 100 ms until both rows are counted, because the writes may
            // land later.
            for (int i = 0; i < 100 && DbUtil.GetFromDb<long>(sql) < 2; i++)
            {
                Thread.Sleep(100);
            }
            Assert.Equal(2L, DbUtil.GetFromDb<long>(sql));
            // 215 is the sum 120 + 95 of the two metrics recorded above.
            Assert.Equal(215L, DbUtil.GetFromDb<long>("SELECT SUM(ResponseTime) FROM ApiResponseTime WHERE Hostname = 'metrics-host'"));
        }

        [Fact]
        public void GetFromDbReadsAScalarOrTheDefault()
        {
            Assert.Equal(42L, DbUtil.GetFromDb<long>("SELECT 40 + 2"));
            Assert.Equal("text", DbUtil.GetFromDb<string>("SELECT 'text'"));
            // A query returning no row gives default(long), which is 0, rather than an exception.
            Assert.Equal(0L, DbUtil.GetFromDb<long>("SELECT ResponseTime FROM ApiResponseTime WHERE Api = 'absent'"));
            Assert.Null(DbUtil.GetFromDb<string>("SELECT NULL"));
            // Database errors reach the caller as SqlException instead of being turned into the
            // default value.
            Assert.Throws<SqlException>(() => DbUtil.GetFromDb<long>("SELECT Api FROM NoSuchTable"));
        }

        [Fact]
        public void GetFromDbReadsRowsThroughTheCallbackWithParameters()
        {
            Assert.True(DbUtil.ExecuteScript(
                "INSERT INTO ApiResponseTime VALUES ('list', 1, 'list-host'); INSERT INTO ApiResponseTime VALUES ('list', 2, 'list-host');"));
            var sql = "SELECT Api, ResponseTime FROM ApiResponseTime WHERE Hostname = @Hostname ORDER BY ResponseTime";

            var rows = DbUtil.GetFromDb(sql, r => new KeyValuePair<string, long>(r.GetString(0), r.GetInt64(1)),
                new[] { new SqlParameter("@Hostname", "list-host") });
            Assert.Equal(new[] { "list:1", "list:2" }, rows.Select(r => r.Key + ":" + r.Value));

            // With a null callback each row yields the default value, so the two matching rows
            // give two zeros.
            var defaults = DbUtil.GetFromDb<long>(sql, null, new[] { new SqlParameter("@Hostname", "list-host") });
            Assert.Equal(new[] { 0L, 0L }, defaults);
        }
    }
}
