/*
 * Pairs a Plugin.BLE device with the name shown for it, as a plain mutable holder read and
 * replaced through two properties.
 */
using Plugin.BLE.Abstractions.Contracts;

namespace TopSpinApp
{
    public class BTListData
    {
        IDevice _device;
        string _displayName;

        public BTListData(IDevice d, string dn)
        {
            _device = d;
            _displayName = dn;
        }
        /// <summary>
        /// Leaves the device and the name null until the properties are set.
        /// </summary>
        public BTListData()
        {

        }

        public IDevice Device
        {
            get { return _device; }
            set { _device = value; }
        }
        public string DisplayName
        {
            get { return _displayName; }
            set { _displayName = value; }
        }
    }
}
