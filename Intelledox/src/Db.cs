/*
 * Each call opens its own connection, from DefaultConnection or a given string, runs one command
 * and disposes of the connection before returning, so no connection or transaction spans two
 * calls. Arguments are bound by position as p0, p1 and so on, which matches the @pN placeholders
 * that Params writes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CommonServiceLocator;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace Intelledox
{
    /// <summary>
    /// Runs SQL on the application's database; the arguments are bound as @p0, @p1, ...
    /// </summary>
    internal static class Db
    {
        internal static NpgsqlConnection Open(string connectionString = null)
        {
            var connection = new NpgsqlConnection(connectionString
                ?? ServiceLocator.Current.GetInstance<IConfigurationRoot>().GetConnectionString("DefaultConnection"));
            connection.Open();
            return connection;
        }

        internal static NpgsqlCommand Command(NpgsqlConnection connection, string sql, object[] args)
        {
            var command = new NpgsqlCommand(sql, connection);
            for (int i = 0; i < args.Length; i++)
            {
                // Null arguments become DBNull.Value so they bind as SQL NULL. For example, args
                // {"x", null} bind @p0 = 'x' and @p1 = NULL.
                command.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
            }
            return command;
        }

        /// <summary>
        /// The parameter list "@p0, @p1, ..." of that many arguments.
        /// </summary>
        internal static string Params(int count)
        {
            // Params(3) gives "@p0, @p1, @p2", and Params(0) gives an empty string.
            return string.Join(", ", Enumerable.Range(0, count).Select(i => "@p" + i));
        }

        internal static int Execute(string sql, params object[] args)
        {
            using (var connection = Open())
            {
                return Command(connection, sql, args).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The first column of the first row, or null.
        /// </summary>
        internal static object Scalar(string sql, params object[] args)
        {
            using (var connection = Open())
            {
                var value = Command(connection, sql, args).ExecuteScalar();
                // An SQL NULL value and an empty result both come back as null.
                return value is DBNull ? null : value;
            }
        }

        internal static List<T> Query<T>(string sql, Func<IDataRecord, T> read, params object[] args)
        {
            var rows = new List<T>();
            using (var connection = Open())
            using (var reader = Command(connection, sql, args).ExecuteReader())
            {
                while (reader.Read())
                {
                    // The callback receives the live reader positioned on the current row, so it
                    // must copy out what it needs rather than keep the record.
                    rows.Add(read(reader));
                }
            }
            return rows;
        }
    }
}
