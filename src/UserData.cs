/*
 * Stores one user's profile as a Realm object keyed by Name, with team code, paired device name
 * and GUID, preferred values and the StartCW flag.
 */
using Plugin.BLE.Abstractions.Contracts;
using Realms;
namespace TopSpinApp
{
    // Realm database class
    [Preserve(AllMembers = true)]

    public class UserData : RealmObject
    {
        /// <summary>
        /// Name must be unique, so a second user with an equal name cannot be added as a new
        /// object.
        /// </summary>
        [PrimaryKey]
        public string Name
             {
            get; set;
        }


        public int TeamCode
             {
            get; set;
        }
        public string PairedDeviceName
             {
            get; set;
        }
        public string DeviceGUID
             {
            get; set;
        }

        public int PreferredCW { get; set; }
        public int PreferredCCW { get; set; }
        public int PreferredRevs { get; set; }
        public bool StartCW
             {
            get; set;
        }


    }
}
