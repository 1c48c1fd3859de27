using System;
using PelviVan.Base;
using PelviVan.Lib;

namespace PelviVan.Threads
{
    public class UpdateThread : BaseServiceThread
    {
        public override void Run() {
            // Runs once at once, then every UpdatePeriod seconds until stopped.
            do {
                Common.Update();
            } while (!Stop.WaitOne(new TimeSpan(0, 0, 0, 0, Common.UpdatePeriod * 1000)));
        }
    }
}
