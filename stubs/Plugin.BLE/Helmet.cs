// Stand-in for the TopSpin helmet: a simulated device that advertises its serial, reports its battery, takes the routine start/stop commands and notifies the direction and RPM of the spins the user types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    // Its state is guarded by Helmets.Sync; the internal methods are called holding it.
    internal class Helmet : IDevice
    {
        internal readonly string Serial;
        internal readonly Characteristic Rpm, Direction, Control, Battery;
        internal bool IsOn, Started;
        private readonly IList<IService> _services;
        private CancellationTokenSource _spin;

        internal Helmet(byte[] serial)
        {
            Serial = BitConverter.ToString(serial);
            // Record [1] is the manufacturer data: the company id reserved for tests (0xFFFF), the serial's length, the serial.
            var data = new byte[] { 0xFF, 0xFF, (byte)serial.Length }.Concat(serial).ToArray();
            AdvertisementRecords = new List<AdvertisementRecord> { new AdvertisementRecord(new byte[] { 0x06 }), new AdvertisementRecord(data) };
            Rpm = new Characteristic(this);
            Direction = new Characteristic(this);
            Control = new Characteristic(this);
            Battery = new Characteristic(this);
            _services = new List<IService> { new Service(), new Service(), new Service { Characteristics = { Rpm, Direction, Control, Battery } } };
        }

        public string Name => "TopSpin";
        public DeviceState State { get; private set; }
        public IList<AdvertisementRecord> AdvertisementRecords { get; }

        public Task<bool> UpdateRssiAsync() => Task.Run(() => State == DeviceState.Connected);

        public Task<IList<IService>> GetServicesAsync() => Task.Run(() => _services);

        internal void Connect()
        {
            if (!IsOn)
            {
                throw new DeviceConnectionException("TopSpin " + Serial + " is off and could not be connected");
            }
            State = DeviceState.Connected;
        }

        // As on a lost link, the notification subscriptions, the started routine and any spin end.
        internal void Disconnect()
        {
            State = DeviceState.Disconnected;
            Rpm.Notifying = Direction.Notifying = Control.Notifying = Battery.Notifying = false;
            Command(0x02);
        }

        // 0x01 starts the routine, 0x02 stops it and its spin.
        internal void Command(byte command)
        {
            if (command == 0x01)
            {
                Started = true;
            }
            else if (command == 0x02)
            {
                Started = false;
                _spin?.Cancel();
            }
        }

        // Notifies the direction, then one RPM reading per revolution, in order from one background thread.
        internal void Spin(bool clockwise, int rpm, int revolutions)
        {
            _spin?.Cancel();
            _spin = new CancellationTokenSource();
            var token = _spin.Token;
            var thread = new Thread(() =>
            {
                Direction.Notify(token, new byte[] { (byte)(clockwise ? 1 : 0) });
                for (int i = 0; i < revolutions && !token.WaitHandle.WaitOne(TimeSpan.FromSeconds(60.0 / rpm)); i++)
                {
                    Rpm.Notify(token, new byte[] { (byte)rpm, (byte)(rpm >> 8) });
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }

    internal class Service : IService
    {
        internal readonly IList<ICharacteristic> Characteristics = new List<ICharacteristic>();

        public Task<IList<ICharacteristic>> GetCharacteristicsAsync() => Task.Run(() => Characteristics);
    }

    internal class Characteristic : ICharacteristic
    {
        internal bool Notifying;
        private readonly Helmet _helmet;

        internal Characteristic(Helmet helmet)
        {
            _helmet = helmet;
        }

        public byte[] Value { get; internal set; } = new byte[0];

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public Task StartUpdatesAsync() => Task.Run(() => Connected(() => Notifying = true));

        public Task StopUpdatesAsync() => Task.Run(() => Connected(() => Notifying = false));

        public Task<bool> WriteAsync(byte[] data) => Task.Run(() => Connected(() =>
        {
            Value = data;
            if (this == _helmet.Control)
            {
                _helmet.Command(data[0]);
            }
            return true;
        }));

        public Task<byte[]> ReadAsync() => Task.Run(() => Connected(() => Value));

        // Called from the spin's thread: a spin that has ended notifies nothing more.
        internal void Notify(CancellationToken token, byte[] value)
        {
            bool notify;
            lock (Helmets.Sync)
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }
                Value = value;
                notify = Notifying;
            }
            if (notify)
            {
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs { Characteristic = this });
            }
        }

        // Does the work holding Helmets.Sync; throws while the helmet is not connected.
        private T Connected<T>(Func<T> work)
        {
            lock (Helmets.Sync)
            {
                if (_helmet.State != DeviceState.Connected)
                {
                    throw new InvalidOperationException("TopSpin " + _helmet.Serial + " is not connected");
                }
                return work();
            }
        }
    }
}
