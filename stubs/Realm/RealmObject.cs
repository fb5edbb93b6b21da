// Stand-in for the Realm .NET package (Realms namespace): RealmObject base class and the attributes src/ puts on its model classes.
using System;

namespace Realms
{
    public abstract class RealmObject
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
    }
}
