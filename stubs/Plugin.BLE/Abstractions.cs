// Stand-in for the Plugin.BLE package: the plain types (device state, scan mode, connect parameters, advertisement record, event args, connection exception) that src/ uses.
using System;
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE.Abstractions
{
    public enum DeviceState { Disconnected, Connected }

    public enum ScanMode { Balanced, LowLatency }

    public struct ConnectParameters
    {
    }

    public class AdvertisementRecord
    {
        public AdvertisementRecord(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }
}

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public IDevice Device { get; internal set; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public ICharacteristic Characteristic { get; internal set; }
    }
}

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        internal DeviceConnectionException(string message) : base(message)
        {
        }
    }
}
