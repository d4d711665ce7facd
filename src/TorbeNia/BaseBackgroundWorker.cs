/*
 * Background worker created with cancellation and progress reporting already enabled, so callers
 * need not set either flag.
 */
using System.ComponentModel;

namespace TorbeNia
{
    public class BaseBackgroundWorker : BackgroundWorker
    {
        public BaseBackgroundWorker()
        {
            WorkerSupportsCancellation = true;
            WorkerReportsProgress = true;
        }
    }
}
