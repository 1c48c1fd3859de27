/*
 * Keeps a per-agent SQLite table of users with name, md5 and a cached logon, named by the agent's
 * GetTableName. Create builds the table and a unique index on name, which the upsert in
 * CreateUpdateUser needs. UpdateSchema adds the logon column to a table that lacks it, so it
 * belongs after Create. Every method holds the store's lock while it uses the manager's
 * connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using PelviVan.Base;
using PelviVan.Lib;
using PelviVan.Store.Interface;

namespace PelviVan.Store
{
    public class AdAgentStore : BaseStore
    {
        private readonly AdAgent _adAgent;

        public AdAgentStore(IStoreManager storeManager, AdAgent adAgent) : base(storeManager)
        {
            _adAgent = adAgent;
        }

        public void Create()
        {
            lock (Lock)
            {
                SQLiteConnection con = StoreManager.GetDbConnection();

                // The table name comes from the agent token and is inserted into the SQL text;
                // only values go through parameters.
                using (var cmd = new SQLiteCommand($"CREATE TABLE IF NOT EXISTS {_adAgent.GetTableName()} (name text, logon text, md5 text)", con))
                {
                    cmd.ExecuteNonQuery();
                }

                // The unique index on name is the conflict target of the upsert in
                // CreateUpdateUser.
                using (var cmd = new SQLiteCommand($"CREATE UNIQUE INDEX IF NOT EXISTS {_adAgent.GetTableName()}_pk ON {_adAgent.GetTableName()}(name)", con))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void UpdateSchema()
        {
            var columns = new List<string>();
            lock (Lock)
            {
                SQLiteConnection con = StoreManager.GetDbConnection();

                using (var cmd = new SQLiteCommand($"PRAGMA table_info({_adAgent.GetTableName()})", con))
                {
                    using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        columns.Add((string)reader["name"]);
                    }
                }

                // Existing rows get NULL in the new logon column, which GetUsers and GetUserLogon
                // turn into "".
                if (columns.Contains("logon") == false)
                {
                    using (var cmd = new SQLiteCommand($"ALTER TABLE {_adAgent.GetTableName()} ADD COLUMN logon text", con))
                    {
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        public void Drop()
        {
            lock (Lock)
            {
                SQLiteConnection con = StoreManager.GetDbConnection();

                // Without IF EXISTS, this throws if the table is already gone.
                using (var cmd = new SQLiteCommand($"DROP TABLE {_adAgent.GetTableName()}", con))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public List<Dictionary<string, string>> GetUsers()
        {
            var users = new List<Dictionary<string, string>>();
            lock (Lock)
            {
                SQLiteConnection con = StoreManager.GetDbConnection();
                using (var cmd = new SQLiteCommand($"SELECT * FROM {_adAgent.GetTableName()}", con))
                {
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        // Name and md5 are cast directly, so a NULL in either throws; logon goes
                        // through ToString, which turns NULL into "".
                        users.Add(new Dictionary<string, string>
                        {
                            {"name", (string)reader["name"]},
                            {"md5", (string)reader["md5"]},
                            {"logon", reader["logon"].ToString()}
                        });
                    }
                }
            }

            return users;
        }

        public void RemoveUsers(IEnumerable<string> names)
        {
            lock (Lock)
            {
                SQLiteConnection con = StoreManager.GetDbConnection();

                // The doubled braces leave a literal {names} token in the SQL, matching the tag
                // passed to AddArrayParameters.
                using (SQLiteCommand cmd = new SQLiteCommand($"DELETE FROM {_adAgent.GetTableName()} WHERE name IN ({{names}})", con))
                {
                    cmd.AddArrayParameters(names, "names");
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void CreateUpdateUser(string name, User user)
        {
            lock (Lock)
            {
                SQLiteConnection con = StoreManager.GetDbConnection();

                // Only md5 is updated on a known name, so the logon cached by Authenticate stays.
                using (SQLiteCommand cmd = new SQLiteCommand($"INSERT INTO {_adAgent.GetTableName()}(name, md5) VALUES (@name, @md5) ON CONFLICT(name) DO UPDATE SET md5=excluded.md5", con))
                {
                    cmd.Parameters.AddWithValue("@name", name);
                    cmd.Parameters.AddWithValue("@md5", user.md5);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public string GetUserLogon(string name)
        {
            lock (Lock)
            {
                SQLiteConnection con = StoreManager.GetDbConnection();

                using (SQLiteCommand cmd = new SQLiteCommand($"SELECT logon FROM {_adAgent.GetTableName()} WHERE name=@name", con))
                {
                    cmd.Parameters.AddWithValue("@name", name);
                    // With no matching name ExecuteScalar gives null and ToString throws; a NULL
                    // logon gives "".
                    return cmd.ExecuteScalar().ToString();
                }
            }
        }

        public void UpdateUserLogon(string name, string logon)
        {
            lock (Lock)
            {
                SQLiteConnection con = StoreManager.GetDbConnection();

                // An unknown name matches no row and nothing changes, without an error.
                using (SQLiteCommand cmd = new SQLiteCommand($"UPDATE {_adAgent.GetTableName()} SET logon=@logon WHERE name=@name", con))
                {
                    cmd.Parameters.AddWithValue("@name", name);
                    cmd.Parameters.AddWithValue("@logon", logon);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
