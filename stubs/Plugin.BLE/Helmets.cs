// Stand-in for the TopSpin helmets' wearer: the console start's commands that switch simulated helmets on and off and spin the connected one, each returning the line to print.
using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Extensions;

namespace Plugin.BLE
{
    public static class Helmets
    {
        // Guards the state of the helmets and of the radio.
        internal static readonly object Sync = new object();

        // Every helmet switched on in this run, whether on or off now, by serial.
        internal static readonly Dictionary<string, Helmet> All = new Dictionary<string, Helmet>();

        public static string SwitchOn(string serial, int? batteryPercent)
        {
            var bytes = serial.ToHexBytes();
            if (bytes == null)
            {
                return "Not a serial of hex bytes such as 0A-0B: " + serial;
            }
            lock (Sync)
            {
                if (!All.TryGetValue(BitConverter.ToString(bytes), out var helmet))
                {
                    helmet = All[BitConverter.ToString(bytes)] = new Helmet(bytes);
                    batteryPercent = batteryPercent ?? 100;
                }
                if (batteryPercent.HasValue)
                {
                    helmet.Battery.Value = new byte[] { (byte)batteryPercent.Value };
                }
                helmet.IsOn = true;
                Radio.Instance.Discover(helmet);
                return "TopSpin " + helmet.Serial + " is on, battery " + helmet.Battery.Value[0] + "%";
            }
        }

        public static string SwitchOff(string serial)
        {
            var bytes = serial.ToHexBytes();
            lock (Sync)
            {
                if (bytes == null || !All.TryGetValue(BitConverter.ToString(bytes), out var helmet) || !helmet.IsOn)
                {
                    return "No helmet with serial " + serial + " is on";
                }
                helmet.IsOn = false;
                helmet.Disconnect();
                return "TopSpin " + helmet.Serial + " is off";
            }
        }

        public static string Spin(bool clockwise, int rpm, int revolutions)
        {
            if (rpm <= 0 || revolutions <= 0)
            {
                return "Cannot spin: rpm and revolutions must be above 0";
            }
            lock (Sync)
            {
                var connected = All.Values.Where(h => h.State == DeviceState.Connected).ToList();
                var helmet = connected.FirstOrDefault(h => h.Started);
                if (helmet == null)
                {
                    return connected.Count == 0 ? "Cannot spin: no helmet is connected" : "Cannot spin: the routine has not been started (0x01) on the connected helmet";
                }
                helmet.Spin(clockwise, rpm, revolutions);
                return "TopSpin " + helmet.Serial + " spins " + (clockwise ? "clockwise" : "counter-clockwise") + " at " + rpm + " rpm for " + revolutions + " revolutions";
            }
        }
    }
}
