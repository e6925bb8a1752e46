/*
 * Holds the shared names and event ids: the rollup field prefix, the plugin name used in every
 * trace message, and the named-pipe address built from that name.
 */
namespace TfsRollUp.Core
{
    static class Constants
    {
        internal const string FieldNameTfsRollUpPrefix = "Alm.RollUp.";
        internal const string EnabledText = "(Enabled)";
        internal const string TfsRollUpPlugin = "Alm.TfsRollUpPlugin";
        internal const string DefaultPipeName = "TfsRollUpPipe";
        internal const string URI = "net.pipe://localhost/" + TfsRollUpPlugin;

        internal enum EventIds
        {
            ServiceStart = 1000,
            StoreCreated = 1001,
            ServiceFlushCache = 1002,
            WorkItemRead = 1003,
            StoreNotCreated = 1004,
        }
    }
}
