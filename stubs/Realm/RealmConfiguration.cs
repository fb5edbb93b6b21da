// Stand-in for the Realm .NET package (Realms namespace): RealmConfiguration, Migration and the migration callback delegate.
namespace Realms
{
    public delegate void MigrationCallbackDelegate(Migration migration, ulong oldSchemaVersion);

    public class RealmConfiguration
    {
        public ulong SchemaVersion { get; set; }

        public MigrationCallbackDelegate MigrationCallback { get; set; }
    }

    /// <summary>
    /// Empty, unlike Realm's Migration, which holds OldRealm and NewRealm.
    /// </summary>
    public class Migration
    {
    }
}
