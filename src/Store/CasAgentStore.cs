/*
 * Keeps a per-agent SQLite queue of request strings, each stored under a fresh GUID in a table
 * named by the agent's GetTableName. AddMessage enqueues, and GetMessages reads every row into a
 * uuid-to-request map. DeleteMessages removes only the ids it is given, so rows added after a read
 * stay queued. GetStatus reports the row count as text.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using PelviVan.Base;
using PelviVan.Lib;
using PelviVan.Store.Interface;

namespace PelviVan.Store
{
    public class CasAgentStore : BaseStore
    {
        private CasAgent _casAgent;

        public CasAgentStore(IStoreManager storeManager, CasAgent casAgent) : base(storeManager)
        {
            _casAgent = casAgent;
        }

        public void Create()
        {
            lock (Lock)
            {
                SQLiteConnection con = StoreManager.GetDbConnection();

                using (var cmd = new SQLiteCommand($"CREATE TABLE IF NOT EXISTS {_casAgent.GetTableName()} (uuid text, request text)", con))
                {
                    cmd.ExecuteNonQuery();
                }

                // The unique index on uuid means no two rows share an id, which lets GetMessages
                // key a Dictionary by uuid.
                using (var cmd = new SQLiteCommand($"CREATE UNIQUE INDEX IF NOT EXISTS {_casAgent.GetTableName()}_pk ON {_casAgent.GetTableName()}(uuid)", con))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }
        public void Drop()
        {
            lock (Lock)
            {
                SQLiteConnection con = StoreManager.GetDbConnection();

                using (var cmd = new SQLiteCommand($"DROP TABLE {_casAgent.GetTableName()}", con))
                {
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public string GetStatus()
        {
            // count(*) always yields one row, so the "0" default is replaced even for an empty
            // table.
            var count = "0";
            lock (Lock)
            {
                SQLiteConnection con = StoreManager.GetDbConnection();
                using (var cmd = new SQLiteCommand($"SELECT count(*) as cnt FROM {_casAgent.GetTableName()}", con))
                {
                    using (var statusReader = cmd.ExecuteReader())
                    if (statusReader.HasRows)
                    {
                        statusReader.Read();
                        count = statusReader["cnt"].ToString();
                    }
                }
            }

            return count;
        }

        public void AddMessage(string data)
        {
            lock (Lock)
            {
                SQLiteConnection con = StoreManager.GetDbConnection();

                using (SQLiteCommand cmd = new SQLiteCommand($"INSERT INTO {_casAgent.GetTableName()}(uuid, request) VALUES (@uuid, @request)", con))
                {
                    // A new GUID per call means even identical request strings are stored as
                    // separate messages.
                    cmd.Parameters.AddWithValue("@uuid", Guid.NewGuid().ToString());
                    cmd.Parameters.AddWithValue("@request", data);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public Dictionary<string, string> GetMessages()
        {
            Dictionary<string, string> messages = new Dictionary<string, string>();
            lock (Lock)
            {
                SQLiteConnection con = StoreManager.GetDbConnection();
                using (var cmd = new SQLiteCommand($"SELECT * FROM {_casAgent.GetTableName()}", con))
                {
                    // There is no ORDER BY, so no read order is promised, and a Dictionary keeps
                    // none either.
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        messages.Add((string)reader["uuid"], (string)reader["request"]);
                    }
                }
            }

            return messages;
        }

        public void DeleteMessages(IEnumerable<string> chunk)
        {
            lock (Lock)
            {
                SQLiteConnection con = StoreManager.GetDbConnection();

                // The doubled braces produce a literal {uuids} token, the tag passed to
                // AddArrayParameters.
                using (SQLiteCommand cmd = new SQLiteCommand($"DELETE FROM {_casAgent.GetTableName()} WHERE uuid IN ({{uuids}})", con))
                {
                    cmd.AddArrayParameters(chunk, "uuids");
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
