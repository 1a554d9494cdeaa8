/*
 * Lists the serial ports, connects to the port given first, optionally sends settings parsed from
 * a text file and then {ParSave}, prints the settings read back from the device and disconnects.
 */
using System;
using System.IO;
using PriroVan;

namespace Example
{
    public class Program
    {
        public static int Main(string[] args)
        {
            ClassDeviceAccess device = new ClassDeviceAccess();
            Console.WriteLine("Ports: " + string.Join(", ", device.EnumComPorts()));
            // With no argument the || stops before Connect is called; either failure exits with
            // code 1.
            if (args.Length == 0 || !device.Connect(args[0]))
            {
                Console.WriteLine("Cannot connect. Usage: Example <port> [settings file]");
                return 1;
            }
            if (args.Length > 1)
            {
                deviceSettingsStr settings = device.String2DevSettings(File.ReadAllText(args[1]));
                device.SendCommand(device.GetAllSettingsAsString(settings, false, true));
                device.SendCommand("{ParSave}");
            }
            Console.Write(device.GetAllSettingsAsString(device.ReadSettingsFromDevice(), true, true));
            device.Disconnect();
            return 0;
        }
    }
}
