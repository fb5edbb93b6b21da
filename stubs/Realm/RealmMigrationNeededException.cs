// Stand-in for the Realm .NET package (Realms.Exceptions namespace): RealmMigrationNeededException, which App catches.
using System;

namespace Realms.Exceptions
{
    public class RealmMigrationNeededException : Exception
    {
    }
}
