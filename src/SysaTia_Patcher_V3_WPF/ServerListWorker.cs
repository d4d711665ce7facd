/*
 * Rebuilds the shared server collection list as background work. The handler clears
 * ServerCollection.LoadedServerCollectionList, reports Fetching at 0 percent, adds each collection
 * returned by Configuration.LoadServerList, then reports Finished at 100 percent, so listeners can
 * tell the two phases apart by the State in the user-state object.
 */
namespace SysaTia_Patcher_V3_WPF
{
    public class ServerListWorker : BaseBackgroundWorker
    {
        public ServerListWorker()
        {
            DoWork += ServerListWorker_DoWork;
        }

        public struct ServerListWorkerProgressState
        {
            public ServerListWorkerState State { get; set; }
        }

        public enum ServerListWorkerState
        {
            Fetching,

            Finished
        }

        private void ServerListWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Clearing first means collections from an earlier run are not kept alongside the
            // newly loaded ones.
            ServerCollection.LoadedServerCollectionList = null;

            ReportProgress(0,
                                  new ServerListWorkerProgressState
                                  {
                                      State = ServerListWorkerState.Fetching
                                  });

            foreach (var serverCollection in Configuration.LoadServerList())
            {
                ServerCollection.AddLoadedServerCollection(serverCollection);
            }

            ReportProgress(100,
                                  new ServerListWorkerProgressState
                                  {
                                      State = ServerListWorkerState.Finished
                                  });
        }
    }
}
