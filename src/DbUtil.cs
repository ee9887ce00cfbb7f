/*
 * Runs SQL against the connection string named "main", which is read once from the application
 * config when the class is first used. Ad hoc statements run synchronously and each call opens and
 * disposes its own connection. ExecuteScript reports failure by returning false, while both
 * GetFromDb overloads log the error and rethrow. API response times take another path:
 * RecordApiMetric only enqueues a name and a duration. A background SimpleProducerConsumer then
 * writes each one as a row tagged with Globals.ServerName and logs failures instead of throwing,
 * so callers never wait on the database.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using log4net;

namespace ServiceUtilities
{
    public static class DbUtil
    {
        private const string insertResponseTimeMetric = "INSERT into ApiResponseTime (Api, ResponseTime, Hostname) VALUES (@ApiName, @ResponseTime, @Hostname)";
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Null when the config has no "main" entry; each query method checks for that and throws
        /// ArgumentNullException before touching the database.
        /// </summary>
        private static readonly string connectionString;

        static DbUtil()
        {
            var setting = ConfigurationManager.ConnectionStrings["main"];
            connectionString = setting?.ConnectionString;
        }

        /// <summary>
        /// Creating this static field starts one background consumer thread that lasts as long as
        /// the process; it runs recordApiMetric for each queued tuple in arrival order.
        /// </summary>
        private static readonly SimpleProducerConsumer<Tuple<string, long>> writeApiMetrics = new SimpleProducerConsumer<Tuple<string, long>>(recordApiMetric);

        /// <summary>
        /// Runs only on the consumer thread. The hostname is read from Globals.ServerName when the
        /// row is written, not when it was enqueued. Open and insert failures are logged and
        /// swallowed; the consumer loop catches only ThreadAbortException, so an error escaping
        /// here would end the thread and stop all later metric writes.
        /// </summary>
        private static void recordApiMetric(Tuple<string, long> metric)
        {
            using (var connection = new SqlConnection(connectionString))
            {
                using (var command = new SqlCommand(insertResponseTimeMetric))
                {
                    command.Connection = connection;
                    command.Parameters.Add(
                        "@ApiName",
                        SqlDbType.VarChar,
                        64).Value = metric.Item1;
                    command.Parameters.Add(
                        "@ResponseTime",
                        SqlDbType.BigInt).Value = metric.Item2;
                    command.Parameters.Add(
                        "@Hostname",
                        SqlDbType.VarChar,
                        64).Value = Globals.ServerName;

                    try
                    {
                        connection.Open();
                        command.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        log.Error("Exception writing response time metric", e);
                    }
                }
            }
        }

        /// <summary>
        /// Returns at once; the row is inserted later on the consumer thread, in the order calls
        /// were made.
        /// </summary>
        public static void RecordApiMetric(string apiName, long responseTime)
        {
            writeApiMetrics.Enqueue(new Tuple<string, long>(apiName, responseTime));
        }

        /// <summary>
        /// Returns true once ExecuteNonQuery completes, or false after logging the SQL and the
        /// exception on any failure. Only a missing connection string throws, because that check
        /// sits outside the try. timeOut is in seconds, since it feeds CommandTimeout.
        /// </summary>
        public static bool ExecuteScript(string sql, CommandType type = CommandType.Text, int timeOut = 30)
        {
            if (string.IsNullOrEmpty(connectionString))
                throw new ArgumentNullException("connectionString");
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.CommandType = type;
                        command.CommandTimeout = timeOut;
                        connection.Open();
                        command.ExecuteNonQuery();
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(sql, ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the first column of the first row cast to T, or default(T) when there are no
        /// rows or the value is NULL. The cast is an unbox, so T must match the column's CLR type
        /// exactly: an int column read as long throws InvalidCastException, which is logged and
        /// rethrown.
        /// </summary>
        public static T GetFromDb<T>(string sql, CommandType type = CommandType.Text, int timeOut = 30)
        {
            if (string.IsNullOrEmpty(connectionString))
                throw new ArgumentNullException("connectionString");
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.CommandType = type;
                        command.CommandTimeout = timeOut;
                        connection.Open();
                        object scalar = command.ExecuteScalar();
                        T returnValue = default(T);
                        if (scalar != null && scalar != DBNull.Value)
                        {
                            returnValue = (T)scalar;
                        }
                        connection.Close();
                        log.DebugFormat(
                            "{0}\nReturn Value={1}",
                            sql,
                            returnValue);
                        return returnValue;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(sql, ex);
                throw;
            }
        }

        /// <summary>
        /// Runs a reader query and returns one list entry per row, mapping each row through action.
        /// The SqlParameter array is attached only when it is non-null and non-empty. Any failure
        /// is logged with the SQL text and rethrown, so callers never receive a partial list.
        /// </summary>
        public static List<T> GetFromDb<T>(string sql,
            Func<SqlDataReader, T> action,
            SqlParameter[] parameters = null,
            CommandType type = CommandType.Text,
            int timeOut = 30) where T : new()
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new ArgumentNullException("connectionString");
            }

            var items = new List<T>();
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.CommandType = type;
                        command.CommandTimeout = timeOut;

                        if (parameters != null && parameters.Length > 0)
                        {
                            command.Parameters.AddRange(parameters);
                        }

                        connection.Open();
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                // With a null action, each row adds default(T) for value types and
                                // a new T() for reference types, so the count still equals the
                                // number of rows.
                                items.Add(
                                    action != null 
                                    ? action(reader) 
                                    : (default(T) != null 
                                        ? default(T) : new T()));
                            }
                        }
                        connection.Close();

                        log.InfoFormat(
                            "{0}: Items returned={1}",
                            sql,
                            items.Count);
                    }
                }

                return items;
            }
            catch (Exception ex)
            {
                log.Error(sql, ex);
                throw;
            }
        }
    }
}
