// Stand-in for the STM32 radio link module, which this machine lacks: it serves the module's
// {command} protocol on a pseudo-terminal, so that ClassDeviceAccess opens it as a serial port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Stubs
{
    public class DeviceStub
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

        public string PortName;
        private readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        private readonly FileStream line;

        public DeviceStub()
        {
            foreach (string stored in File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "flash.txt")).Split('}'))
            {
                Answer(stored);
            }
            if (openpty(out int master, out int slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                throw new IOException("openpty failed: " + Marshal.GetLastPInvokeError());
            }
            PortName = new FileInfo("/proc/self/fd/" + slave).LinkTarget;
            line = new FileStream(new SafeFileHandle((IntPtr)master, true), FileAccess.ReadWrite, 1);
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            StringBuilder command = new StringBuilder();
            int c;
            while ((c = line.ReadByte()) >= 0)
            {
                command.Append((char)c);
                if (c == '}')
                {
                    byte[] answer = Encoding.ASCII.GetBytes(Answer(command.ToString()));
                    line.Write(answer, 0, answer.Length);
                    line.Flush();
                    command.Clear();
                }
            }
        }

        private string Answer(string command)
        {
            string[] parts = command.Trim().Trim('{', '}').Split(' ', 3);
            if ((parts[0] == "ParSetInt" || parts[0] == "ParSetStr") && parts.Length == 3)
            {
                settings[parts[1]] = "{" + string.Join(" ", parts) + "}\r\n";
                return "ACK";
            }
            if (parts[0] == "ParSave")
            {
                return "ACK";
            }
            if (parts[0] == "ParGetAll")
            {
                return string.Concat(settings.Values);
            }
            return "NCK";
        }

        public static void Main()
        {
            Console.WriteLine(new DeviceStub().PortName);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
