// Stand-in for the Plugin.BLE package: the contracts (Bluetooth LE, adapter, device, service, characteristic) that src/ uses.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        bool IsOn { get; }
        IAdapter Adapter { get; }
    }

    public interface IAdapter
    {
        int ScanTimeout { get; set; }
        ScanMode ScanMode { get; set; }
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        Task StartScanningForDevicesAsync();
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters, CancellationToken cancellationToken);
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice
    {
        string Name { get; }
        DeviceState State { get; }
        IList<AdvertisementRecord> AdvertisementRecords { get; }
        Task<bool> UpdateRssiAsync();
        Task<IList<IService>> GetServicesAsync();
    }

    public interface IService
    {
        Task<IList<ICharacteristic>> GetCharacteristicsAsync();
    }

    public interface ICharacteristic
    {
        byte[] Value { get; }
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;
        Task StartUpdatesAsync();
        Task StopUpdatesAsync();
        Task<bool> WriteAsync(byte[] data);
        Task<byte[]> ReadAsync();
    }
}
