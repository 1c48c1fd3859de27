using System;
using System.Collections.Generic;
using PelviVan.Base;
using PelviVan.Lib;
using Logger = PelviVan.Lib.Logger;
using PelviVan.Threads.Websockets;

namespace PelviVan.Threads
{
    public class CasWebsocketMonitorThread : BaseServiceThread
    {
        public Dictionary<String, BaseServiceThread> Threads;

        public CasWebsocketMonitorThread() {
            Threads = new Dictionary<String, BaseServiceThread>();
        }

        public override void Run() {
            do {
                // StopExecution takes the same lock, so it sees every thread this pass starts.
                lock (Threads)
                foreach (var casAgent in Common.CasAgents.Values) {
                    // Only a missing or dead thread is recreated, so each agent has at most one
                    // live connection thread.
                    if (Threads.ContainsKey(casAgent.Name) && Threads[casAgent.Name].IsAlive()) continue;

                    // The constructor can throw; the error is logged and the agent is retried on
                    // the next 10 second pass.
                    try {
                        Threads[casAgent.Name] = new CasWebsocketThread(casAgent);
                        Threads[casAgent.Name].Start();
                    }
                    catch (Exception exception) {
                        Common.Logger.FromException(exception, Logger.LogLevel.Error);
                    }
                }
            } while (!Stop.WaitOne(10000));
        }

        /// <summary>
        /// Signals the loop to end after its current pass, then stops each connection thread.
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
