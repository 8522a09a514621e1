namespace Zalbevan.Tests
{
    using System;
    using System.Data.Common;
    using System.IO;
    using System.Reflection;

    /// <summary>
    /// Test helper: writes real SQLite files through Mono's own SQLite provider, so that the reader is
    /// checked against files made by the SQLite engine itself.
    /// </summary>
    internal sealed class SqliteTestDatabase : IDisposable
    {
        public SqliteTestDatabase(String filePath, Int32 pageSize = 1024)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            var assembly = Assembly.Load("Mono.Data.Sqlite, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
            this._connection = (DbConnection)Activator.CreateInstance(assembly.GetType("Mono.Data.Sqlite.SqliteConnection"), "Data Source=" + filePath);
            this._connection.Open();
            this.Execute("PRAGMA page_size = " + pageSize);
        }

        /// <summary>
        /// Runs one statement; the values are bound to its '?' parameters in order.
        /// </summary>
        public void Execute(String sql, params Object[] values)
        {
            using (var command = this._connection.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var value in values)
                {
                    var parameter = command.CreateParameter();
                    parameter.Value = value ?? DBNull.Value;
                    command.Parameters.Add(parameter);
                }

                command.ExecuteNonQuery();
            }
        }

        public void Dispose() => this._connection.Dispose();

        private readonly DbConnection _connection;
    }
}
