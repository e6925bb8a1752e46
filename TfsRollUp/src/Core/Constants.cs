/*
 * Holds shared string constants and numbered event IDs. ManagerClient combines URI and
 * DefaultPipeName into the pipe address.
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
        /// <summary>
        /// Members after ServiceStart count up from 1000, so StoreNotCreated is 1004.
        /// </summary>
        internal enum EventIds
        {
            ServiceStart = 1000,
            StoreCreated,
            ServiceFlushCache,
            WorkItemRead,
            StoreNotCreated
        }
    }
}
