using System.Threading;

namespace PelviVan.Lib
{
    public abstract class BaseServiceThread
    {
        /// <summary>
        /// Set to ask Run to return; loops wait on it between passes.
        /// </summary>
        public readonly ManualResetEvent Stop = new ManualResetEvent(false);
        private Thread _thread;

        public void Start()
        {
            // A background thread does not keep the process alive on its own.
            _thread = new Thread(Run) { IsBackground = true };
            _thread.Start();
        }

        public abstract void Run();

        public bool IsAlive()
        {
            return _thread != null && _thread.IsAlive;
        }

        public void StopExecution()
        {
            Stop.Set();
        }
    }
}
