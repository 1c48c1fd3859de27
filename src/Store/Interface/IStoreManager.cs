using System;
using System.Data.SQLite;

namespace PelviVan.Store.Interface
{
    public interface IStoreManager
    {
        /// <summary>
        /// Raised once, when the database file is first created.
        /// </summary>
        event EventHandler Init;

        SQLiteConnection GetDbConnection();
    }
}
