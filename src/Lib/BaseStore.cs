/*
 * Gives each store a store manager, defaulting to Common.StoreManager, and its own lock for
 * database work.
 */
using PelviVan.Base;
using PelviVan.Store.Interface;

namespace PelviVan.Lib
{
    public abstract class BaseStore
    {
        public IStoreManager StoreManager;
        protected readonly object Lock = new object();

        protected BaseStore(IStoreManager storeManager = null)
        {
            StoreManager = storeManager ?? Common.StoreManager;
        }
    }
}
