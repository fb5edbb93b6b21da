// Stand-in for the Plugin.BLE package: CrossBluetoothLE and the phone's radio, which scans for and connects to the simulated TopSpin helmets.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current => Radio.Instance;
    }

    // Raises its events and completes its tasks on the thread pool, as the radio's callbacks come on a phone.
    internal class Radio : IBluetoothLE, IAdapter
    {
        internal static readonly Radio Instance = new Radio();

        private readonly HashSet<Helmet> _discovered = new HashSet<Helmet>();
        private CancellationTokenSource _scan;

        public bool IsOn => true;
        public IAdapter Adapter => this;
        public int ScanTimeout { get; set; } = 10000;
        public ScanMode ScanMode { get; set; }

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;

        // The scan ends at its timeout, when stopped or when another starts (WhenAny waits without throwing).
        public Task StartScanningForDevicesAsync()
        {
            var scan = new CancellationTokenSource();
            var previous = SwapScan(scan);
            scan.CancelAfter(ScanTimeout);
            return Task.Run(async () =>
            {
                previous?.Cancel();
                await Task.WhenAny(Task.Delay(Timeout.Infinite, scan.Token));
            });
        }

        public Task StopScanningForDevicesAsync()
        {
            var previous = SwapScan(null);
            return Task.Run(() => previous?.Cancel());
        }

        public Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters, CancellationToken cancellationToken)
        {
            return Locked(() => ((Helmet)device).Connect());
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            return Locked(() => ((Helmet)device).Disconnect());
        }

        // Called holding Helmets.Sync: a running scan discovers each helmet that is on once.
        internal void Discover(Helmet helmet)
        {
            if (_scan != null && !_scan.IsCancellationRequested && helmet.IsOn && _discovered.Add(helmet))
            {
                Task.Run(() => DeviceDiscovered?.Invoke(this, new DeviceEventArgs { Device = helmet }));
            }
        }

        private static Task Locked(Action action)
        {
            return Task.Run(() =>
            {
                lock (Helmets.Sync)
                {
                    action();
                }
            });
        }

        private CancellationTokenSource SwapScan(CancellationTokenSource scan)
        {
            lock (Helmets.Sync)
            {
                var previous = _scan;
                _scan = scan;
                _discovered.Clear();
                foreach (var helmet in Helmets.All.Values)
                {
                    Discover(helmet);
                }
                return previous;
            }
        }
    }
}
