/*
 * Opens a single SQLite connection to a database file beside the running assembly and hands the
 * same connection to every caller. If the file does not exist, it is created and Init is raised
 * once the connection is open, so subscribers can build their tables.
 */
using System;
using System.Data.SQLite;
using System.IO;
using PelviVan.Base;
using PelviVan.Store.Interface;

namespace PelviVan.Store
{
    public class SQLiteStoreManager : IStoreManager
    {
        private SQLiteConnection _connection;

        private static string GetDbPath()
        {
            // "…\tool.exe" becomes "…\tool.db"; every ".exe" in the path is replaced.
            return Common.GetAssemblyPath().Replace(".exe", ".db");
        }

        public event EventHandler Init;

        public SQLiteConnection GetDbConnection()
        {
            if (_connection != null)
            {
                return _connection;
            }

            var emit = false;
            if (File.Exists(GetDbPath()) == false)
            {
                SQLiteConnection.CreateFile(GetDbPath());
                emit = true;
            }

            _connection = new SQLiteConnection($"Data Source={GetDbPath()};Version=3;");
            _connection.Open();

            if (emit)
            {
                // Raised directly, so at least one handler must be subscribed or this throws.
                Init(this, new EventArgs());
            }

            return _connection;
        }
    }
}
