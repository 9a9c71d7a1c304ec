/*
 * Registers the log, watcher and dev command messages after the base class's Version and
 * VersionResponse, then calls Finish to fix Hash and Id. Reordering the Add calls changes both the
 * ids and the hash.
 */
namespace Melvezo
{
    public class EditorCommandProtocol : MessageProtocol
    {
        public const int DEFAULT_PORT = 54321;

        public EditorCommandProtocol()
        {
            Add<MessageLogOutput.Log>();
            Add<MessageLogOutput.Exception>();
            Add<Watcher.VariablesListed>();
            Add<Watcher.VariableEdited>();
            Add<Watcher.ExecuteCommandLine>();
            Add<Watcher.Reporting>();
            Add<DevCommandManager.CommandAdded>();
            Add<DevCommandManager.CommandRemoved>();
            Add<DevCommandManager.ExecuteCommandLineCall>();
            Add<DevCommandManager.SaveFileCall>();
            Finish();
        }
    }

}
