using System;
using System.Collections.Generic;
using System.Threading;
using PelviVan.Base;
using PelviVan.Lib;
using Logger = PelviVan.Lib.Logger;
using PelviVan.Threads.Websockets;

namespace PelviVan.Threads
{
    public class CoreCasWebsocketMonitorThread : BaseServiceThread
    {
        public Dictionary<String, BaseServiceThread> Threads;

        public CoreCasWebsocketMonitorThread() {
            Threads = new Dictionary<String, BaseServiceThread>();
        }

        public override void Run() {
            do {
                // StopExecution takes the same lock, so it sees every thread this pass starts.
                lock (Threads)
                foreach (var casAgent in Common.CasAgents.Values) {
                    try {
                        // A live connection thread is kept, and each 10 second pass starts another
                        // ProcessMessages run for that agent.
                        if (Threads.ContainsKey(casAgent.Name) && Threads[casAgent.Name].IsAlive())
                        {
                            new Thread(casAgent.ProcessMessages).Start();
                            continue;
                        }

                        // A missing or dead thread is replaced under the same agent name.
                        Threads[casAgent.Name] = new CoreCasWebsocketThread(casAgent);
                        Threads[casAgent.Name].Start();
                    }
                    catch (Exception exception) {
                        Common.Logger.FromException(exception, Logger.LogLevel.Error);
                    }
                }
            } while (!Stop.WaitOne(10000));
        }

        /// <summary>
        /// Signals the loop to end after its current pass, then stops every agent thread.
        /// </summary>
        public void StopExecution() {
            Stop.Set();

            // Loops through all running CAS threads
            lock (Threads)
            foreach (var thread in Threads) {
                thread.Value.StopExecution();
            }
        }
    }
}
