// Stand-in for the outside library SnUpdate (not in the repository, served by no registry): the
// extra information that an update query asks the server for.
namespace SnUpdate
{
    public static class SNUpdateServer
    {
        public enum ExtInfoFlag
        {
            ExtModuleVersion,   // モジュールのバージョン
        }
    }
}
