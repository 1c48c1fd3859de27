using System.ServiceProcess;
using PelviVan.Threads;

namespace PelviVan
{
    public class DaldatorService : ServiceBase
    {
        // Held by their own types: the monitors' StopExecution also stops their connections.
        private readonly UiThread _uiThread = new UiThread();
        private readonly CoreSyncThread _coreSyncThread = new CoreSyncThread();
        private readonly UpdateThread _updateThread = new UpdateThread();
        private readonly CoreAdWebsocketMonitorThread _coreAdWebsocketMonitorThread = new CoreAdWebsocketMonitorThread();
        private readonly CasWebsocketMonitorThread _casWebsocketMonitorThread = new CasWebsocketMonitorThread();
        private readonly CoreCasWebsocketMonitorThread _coreCasWebsocketMonitorThread = new CoreCasWebsocketMonitorThread();

        public DaldatorService(string[] args)
        {
            // Must match the ServiceName the installer registers.
            ServiceName = "DaldaTorService";
        }

        protected override void OnStart(string[] args)
        {
            // The threads start in field order, and OnStop stops them in that same order, not in
            // reverse.
            _uiThread.Start();
            _coreSyncThread.Start();
            _updateThread.Start();
            _coreAdWebsocketMonitorThread.Start();
            _casWebsocketMonitorThread.Start();
            _coreCasWebsocketMonitorThread.Start();
        }

        protected override void OnStop()
        {
            _uiThread.StopExecution();
            _coreSyncThread.StopExecution();
            _updateThread.StopExecution();
            _coreAdWebsocketMonitorThread.StopExecution();
            _casWebsocketMonitorThread.StopExecution();
            _coreCasWebsocketMonitorThread.StopExecution();
        }
    }
}
