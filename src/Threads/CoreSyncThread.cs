using System;
using System.Threading;
using PelviVan.Base;
using PelviVan.Lib;

namespace PelviVan.Threads
{
    public class CoreSyncThread : BaseServiceThread
    {
        public override void Run() {
            do {
                foreach (var adAgent in Common.AdAgents.Values) {
                    // SyncNow or Force skip the period check. Otherwise both times must exceed
                    // SyncPeriod seconds: with 300, an attempt 100 s ago skips this agent.
                    if (!adAgent.SyncNow && !adAgent.Force) {
                        if ((DateTime.Now - adAgent.LastSynced).TotalSeconds <= Common.SyncPeriod) continue;
                        if ((DateTime.Now - adAgent.LastAttempted).TotalSeconds <= Common.SyncPeriod) continue;
                    }
                    new Thread(adAgent.Sync).Start();
                }
            } while (!Stop.WaitOne(new TimeSpan(0, 0, 0, 0, Common.SyncLoopPeriod * 1000)));
        }
    }
}
