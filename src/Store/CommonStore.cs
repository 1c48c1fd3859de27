/*
 * Stores named string settings in a settings table of the shared SQLite database. The constructor
 * subscribes Init to the manager's Init event, which fires only when the database file is first
 * created. A CommonStore must therefore exist before the first GetDbConnection call, or this path
 * never creates the table. Reads and writes run under the store's lock.
 */
using System;
using System.Data.SQLite;
using PelviVan.Lib;
using PelviVan.Store.Interface;

namespace PelviVan.Store
{
    public class CommonStore : BaseStore
    {
        public CommonStore(IStoreManager storeManager) : base(storeManager)
        {
            StoreManager.Init += Init;
        }

        public void Init(object sender, EventArgs e)
        {
            lock (Lock)
            {
                SQLiteConnection con = StoreManager.GetDbConnection();
                // The unique constraint on name allows at most one row per setting.
                using (var cmd = new SQLiteCommand("CREATE TABLE IF NOT EXISTS settings (name text unique, value text)", con))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns def when no row matches; with a row, its value replaces def.
        /// </summary>
        public string GetSetting(string name, string def)
        {
            lock (Lock)
            {
                string val = def;
                SQLiteConnection con = StoreManager.GetDbConnection();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT value FROM settings WHERE name=@name", con))
                {
                    cmd.Parameters.AddWithValue("@name", name);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            val = (string)reader["value"];
                        }
                    }
                }

                return val;
            }
        }

        public void SaveSetting(string name, string value)
        {
            lock (Lock)
            {
                var con = StoreManager.GetDbConnection();
                // Removing the row first and then inserting leaves exactly one row per name,
                // holding the new value.
                using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM settings WHERE name=@name", con))
                {
                    cmd.Parameters.AddWithValue("@name", name);
                    cmd.ExecuteNonQuery();
                }

                using (SQLiteCommand cmd = new SQLiteCommand("INSERT OR REPLACE INTO settings (name, value) VALUES (@name, @value)", con))
                {
                    cmd.Parameters.AddWithValue("@name", name);
                    cmd.Parameters.AddWithValue("@value", value);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
