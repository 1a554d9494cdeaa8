/*
 * Talks to a device over a serial port using brace-delimited text commands, and converts its
 * settings between a deviceSettingsStr value and that text form. Connect has to run first, because
 * SendCommand, ReadSettingsFromDevice and Disconnect all use comPort, which stays null until
 * Connect creates it. ReadSettingsFromDevice sends "{ParGetAll}" through SendCommand and passes
 * the collected reply to String2DevSettings. String2DevSettings splits the reply at '}' and looks
 * up each named value with GetStringFromSettings or GetUintFromSettings. GetAllSettingsAsString
 * goes the other way and emits one "{ParSetInt name value}" or "{ParSetStr name value}" line per
 * setting, which is the entry shape the lookups parse.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace PriroVan
{

    public class ClassDeviceAccess
    {
        /// <summary>
        /// Set by Connect before the port is opened, so it holds the name even when Open then
        /// fails; Disconnect resets it to null.
        /// </summary>
        private string usedPortName;
        /// <summary>
        /// Becomes Connected only after Open succeeds and NotConnected in Disconnect; a failed
        /// Connect leaves it unchanged.
        /// </summary>
        public DevConnectionState conState;
        /// <summary>
        /// Null until Connect runs; each Connect call builds a new SerialPort instance.
        /// </summary>
        private SerialPort comPort;

        /// <summary>
        /// Writes cmd and, only when flush is true, pads, waits and then polls for the reply. It
        /// returns "" when the port is closed, when flush is false, or when nothing arrives. A
        /// TimeoutException is swallowed, and any text read before it is kept.
        /// </summary>
        public string SendCommand(string cmd, bool flush = true)
        {
            string responseString = "";
            if (comPort.IsOpen)
            {

                try
                {
                    int flushCounter = 500;

                    // At 4800 baud one 8N1 byte takes about 2.08 ms, so the 10 s write timeout
                    // covers commands of several thousand characters.
                    comPort.ReadTimeout = 2000;
                    comPort.WriteTimeout = 10000;
                    comPort.Write(cmd);
                    Thread.Sleep(200);
                    if (flush == true)
                    {
                        //trochę spacji jeżeli transmituimy settingi bo może nam przyjść w efekcie np. dwóch pustych linii w odpowiedzi od STM32
                        for (int i = 0; i < 16; i++)
                        {
                            // The 10 ms gap between padding bytes is longer than one byte time at
                            // 4800 baud, so each space leaves the driver before the next is
                            // queued.
                            comPort.Write(" ");
                            Thread.Sleep(10);
                        }
                        // Drops any bytes still queued in the driver's transmit buffer, so padding
                        // that has not yet gone out is discarded rather than sent late.
                        comPort.DiscardOutBuffer();
                        Thread.Sleep(1500);//musi być to aby UART w STM32 odebrał dane
                        // Exact, case-sensitive match: only the bare "{ParSave}" string gets the
                        // extra 2.5 s wait and the longer polling window.
                        if (cmd == "{ParSave}")
                        {//small hack - unsafe flash writings can cause device freeze. Fist response from device is NCK so we need to wait a bit 
                            Thread.Sleep(2500);
                            // 60 polls of about 10 ms give roughly 0.6 s of reading after 200 +
                            // 160 + 1500 + 2500 ms of earlier pauses.
                            flushCounter = 60;
                        }
                        else
                        {
                            // 30 polls give about 0.3 s of reading, so an ordinary command takes
                            // roughly 200 + 160 + 1500 + 300 ≈ 2.16 s in total.
                            flushCounter = 30;
                        }

                        // Post-decrement makes the body run exactly the starting count of times;
                        // for example, 30 runs pass counter values 30 down to 1.
                        while (flushCounter-- > 0)
                        {
                            if (comPort.BytesToRead > 0)
                            {
                                // ReadExisting returns only what is already buffered and does not
                                // wait, so chunks are appended in arrival order. Bytes that arrive
                                // after the last poll stay in the input buffer and come out at the
                                // front of the next SendCommand reply.
                                responseString += comPort.ReadExisting();
                            }
                            Thread.Sleep(10);

                        }
                    }
                }
                catch (TimeoutException)
                {

                }
            }

            return responseString;
        }

        /// <summary>
        /// Parses the text form into a new settings value. A missing numeric key yields 0 and a
        /// missing text key yields "". Afterwards the method replaces out-of-range results with
        /// fixed fallback values.
        /// </summary>
        public deviceSettingsStr String2DevSettings(string settingsString)
        {
            deviceSettingsStr deviceSettings;
            deviceSettings = new deviceSettingsStr();



            // Only the exact CR LF pair is removed. Splitting on '}' keeps the leading '{', which
            // the StartsWith tests rely on; for example, "{ParSetInt pCode 5}\r\n{ParSetInt
            // rssiChnl 3}" gives "{ParSetInt pCode 5", "{ParSetInt rssiChnl 3" and a trailing "".
            // A lone CR or LF stays at the front of the next element, so that element fails
            // StartsWith and is not matched.
            string[] splitVal = settingsString.Replace("\r\n", "").Split('}');
            deviceSettings.version = GetStringFromSettings(splitVal, "v.");
            deviceSettings.features = GetStringFromSettings(splitVal, "f.");
            deviceSettings.pairingCode = GetUintFromSettings(splitVal, "pCode");
            deviceSettings.noOfCPPMChannels = GetUintFromSettings(splitVal, "noOfCPPMChnls");
            deviceSettings.powerSelChannel = GetUintFromSettings(splitVal, "pwrSelChnl");
            deviceSettings.serModeChnl = GetUintFromSettings(splitVal, "serModeChnl");
            deviceSettings.rssiChannel = GetUintFromSettings(splitVal, "rssiChnl");
            deviceSettings.txMinPower = GetUintFromSettings(splitVal, "txMinPwr");
            deviceSettings.txMidPower = GetUintFromSettings(splitVal, "txMidPwr");
            deviceSettings.txMaxPower = GetUintFromSettings(splitVal, "txMaxPwr");
            deviceSettings.serialPortSpeed = GetUintFromSettings(splitVal, "serPortSpd");
            deviceSettings.serialMode = GetUintFromSettings(splitVal, "serMode");
            // The arrays are allocated here with fixed sizes of 8 and 16, which
            // GetAllSettingsAsString indexes directly.
            deviceSettings.freq = new uint[8];
            deviceSettings.freq[0] = GetUintFromSettings(splitVal, "fr0");
            deviceSettings.freq[1] = GetUintFromSettings(splitVal, "fr1");
            deviceSettings.freq[2] = GetUintFromSettings(splitVal, "fr2");
            deviceSettings.freq[3] = GetUintFromSettings(splitVal, "fr3");
            deviceSettings.freq[4] = GetUintFromSettings(splitVal, "fr4");
            deviceSettings.freq[5] = GetUintFromSettings(splitVal, "fr5");
            deviceSettings.freq[6] = GetUintFromSettings(splitVal, "fr6");
            deviceSettings.freq[7] = GetUintFromSettings(splitVal, "fr7");
            deviceSettings.timeToFS = GetUintFromSettings(splitVal, "timeToFS");
            deviceSettings.protocol = GetUintFromSettings(splitVal, "proto");
            deviceSettings.rssiType = GetUintFromSettings(splitVal, "rssiT");
            deviceSettings.lbeep = GetUintFromSettings(splitVal, "lbeep");
            deviceSettings.racemChnl = GetUintFromSettings(splitVal, "racemChnl");
            deviceSettings.wdTime = GetUintFromSettings(splitVal, "wdTime");
            deviceSettings.fsDontT = GetUintFromSettings(splitVal, "fsDontT");
            deviceSettings.m0PWMChn = GetUintFromSettings(splitVal, "m0PWMChn");
            deviceSettings.m1PWMChn = GetUintFromSettings(splitVal, "m1PWMChn");
            deviceSettings.silentMode = GetUintFromSettings(splitVal, "silent");
            deviceSettings.beaFreq = GetUintFromSettings(splitVal, "beaFreq");
            deviceSettings.hiStreamChnl = GetUintFromSettings(splitVal, "hiStreamChnl");
            deviceSettings.fs = new uint[16];
            deviceSettings.fs[0] = GetUintFromSettings(splitVal, "fs00");
            deviceSettings.fs[1] = GetUintFromSettings(splitVal, "fs01");
            deviceSettings.fs[2] = GetUintFromSettings(splitVal, "fs02");
            deviceSettings.fs[3] = GetUintFromSettings(splitVal, "fs03");
            deviceSettings.fs[4] = GetUintFromSettings(splitVal, "fs04");
            deviceSettings.fs[5] = GetUintFromSettings(splitVal, "fs05");
            deviceSettings.fs[6] = GetUintFromSettings(splitVal, "fs06");
            deviceSettings.fs[7] = GetUintFromSettings(splitVal, "fs07");
            deviceSettings.fs[8] = GetUintFromSettings(splitVal, "fs08");
            deviceSettings.fs[9] = GetUintFromSettings(splitVal, "fs09");
            deviceSettings.fs[10] = GetUintFromSettings(splitVal, "fs10");
            deviceSettings.fs[11] = GetUintFromSettings(splitVal, "fs11");
            deviceSettings.fs[12] = GetUintFromSettings(splitVal, "fs12");
            deviceSettings.fs[13] = GetUintFromSettings(splitVal, "fs13");
            deviceSettings.fs[14] = GetUintFromSettings(splitVal, "fs14");
            deviceSettings.fs[15] = GetUintFromSettings(splitVal, "fs15");

            // A value of 0, including the 0 a missing key produces, becomes 1.
            if (deviceSettings.timeToFS == 0)
            {
                deviceSettings.timeToFS = 1;
            }

            for (int i = 0; i < deviceSettings.fs.Length; i++)
            {
                // Any entry below 800 is set to 1000; for example, a missing fs07 parses as 0 and
                // ends up 1000, while 800 itself is kept.
                if (deviceSettings.fs[i] < 800)
                {
                    deviceSettings.fs[i] = 1000;
                }
            }

            if (deviceSettings.wdTime == 0)
            {
                deviceSettings.wdTime = 1;
            }

            return deviceSettings;
        }

        /// <summary>
        /// When the port is closed or the reply is empty, it returns a freshly constructed
        /// deviceSettingsStr that has not gone through String2DevSettings' parsing or fallbacks.
        /// Parse exceptions from the lookups are not caught here.
        /// </summary>
        public deviceSettingsStr ReadSettingsFromDevice()
        {
            deviceSettingsStr deviceSettings;
            deviceSettings = new deviceSettingsStr();

            string lRecLine;

            if (comPort.IsOpen == true)
            {
                // flush must be true here, because with false SendCommand returns "" without
                // reading any reply.
                lRecLine = SendCommand("{ParGetAll}", true);
                if (lRecLine != "")
                {
                    deviceSettings = String2DevSettings(lRecLine);
                }
            }

            return deviceSettings;
        }


        /// <summary>
        /// Builds the lines in a fixed order; incVersion prepends the two text entries and incFs
        /// appends the 16 fs entries. freq needs at least 8 elements, and fs needs 16 when incFs is
        /// set. The uint-to-int cast wraps values above int.MaxValue, for example 4294967295
        /// becomes -1, which UInt32.Parse in GetUintFromSettings then rejects.
        /// </summary>
        public string GetAllSettingsAsString(deviceSettingsStr settings, bool incVersion, bool incFs)
        {
            string settingsInText = "";
            string endOfLine = "\r\n";


            if (incVersion == true)
            {
                // String values are inserted verbatim, so a '}' inside one would end that entry
                // early when String2DevSettings splits the text.
                settingsInText += BuildSingleSettingStrStr("v.", settings.version, endOfLine);
                settingsInText += BuildSingleSettingStrStr("f.", settings.features, endOfLine);
            }

            settingsInText += BuildSingleSettingStrInt("pCode", (int)settings.pairingCode, endOfLine);
            settingsInText += BuildSingleSettingStrInt("noOfCPPMChnls", (int)settings.noOfCPPMChannels, endOfLine);
            settingsInText += BuildSingleSettingStrInt("serModeChnl", (int)settings.serModeChnl, endOfLine);
            settingsInText += BuildSingleSettingStrInt("pwrSelChnl", (int)settings.powerSelChannel, endOfLine);
            settingsInText += BuildSingleSettingStrInt("rssiChnl", (int)settings.rssiChannel, endOfLine);

            settingsInText += BuildSingleSettingStrInt("txMinPwr", (int)settings.txMinPower, endOfLine);
            settingsInText += BuildSingleSettingStrInt("txMidPwr", (int)settings.txMidPower, endOfLine);
            settingsInText += BuildSingleSettingStrInt("txMaxPwr", (int)settings.txMaxPower, endOfLine);
            settingsInText += BuildSingleSettingStrInt("serPortSpd", (int)settings.serialPortSpeed, endOfLine);
            settingsInText += BuildSingleSettingStrInt("serMode", (int)settings.serialMode, endOfLine);
            settingsInText += BuildSingleSettingStrInt("fr0", (int)settings.freq[0], endOfLine);
            settingsInText += BuildSingleSettingStrInt("fr1", (int)settings.freq[1], endOfLine);
            settingsInText += BuildSingleSettingStrInt("fr2", (int)settings.freq[2], endOfLine);
            settingsInText += BuildSingleSettingStrInt("fr3", (int)settings.freq[3], endOfLine);
            settingsInText += BuildSingleSettingStrInt("fr4", (int)settings.freq[4], endOfLine);
            settingsInText += BuildSingleSettingStrInt("fr5", (int)settings.freq[5], endOfLine);
            settingsInText += BuildSingleSettingStrInt("fr6", (int)settings.freq[6], endOfLine);
            settingsInText += BuildSingleSettingStrInt("fr7", (int)settings.freq[7], endOfLine);
            settingsInText += BuildSingleSettingStrInt("timeToFS", (int)settings.timeToFS, endOfLine);
            settingsInText += BuildSingleSettingStrInt("proto", (int)settings.protocol, endOfLine);
            settingsInText += BuildSingleSettingStrInt("rssiT", (int)settings.rssiType, endOfLine);
            settingsInText += BuildSingleSettingStrInt("lbeep", (int)settings.lbeep, endOfLine);
            settingsInText += BuildSingleSettingStrInt("racemChnl", (int)settings.racemChnl, endOfLine);
            settingsInText += BuildSingleSettingStrInt("wdTime", (int)settings.wdTime, endOfLine);
            settingsInText += BuildSingleSettingStrInt("fsDontT", (int)settings.fsDontT, endOfLine);
            settingsInText += BuildSingleSettingStrInt("m0PWMChn", (int)settings.m0PWMChn, endOfLine);
            settingsInText += BuildSingleSettingStrInt("m1PWMChn", (int)settings.m1PWMChn, endOfLine);
            settingsInText += BuildSingleSettingStrInt("silent", (int)settings.silentMode, endOfLine);
            settingsInText += BuildSingleSettingStrInt("beaFreq", (int)settings.beaFreq, endOfLine);
            settingsInText += BuildSingleSettingStrInt("hiStreamChnl", (int)settings.hiStreamChnl, endOfLine);


            if (incFs == true)
            {
                settingsInText += BuildSingleSettingStrInt("fs00", (int)settings.fs[0], endOfLine);
                settingsInText += BuildSingleSettingStrInt("fs01", (int)settings.fs[1], endOfLine);
                settingsInText += BuildSingleSettingStrInt("fs02", (int)settings.fs[2], endOfLine);
                settingsInText += BuildSingleSettingStrInt("fs03", (int)settings.fs[3], endOfLine);
                settingsInText += BuildSingleSettingStrInt("fs04", (int)settings.fs[4], endOfLine);
                settingsInText += BuildSingleSettingStrInt("fs05", (int)settings.fs[5], endOfLine);
                settingsInText += BuildSingleSettingStrInt("fs06", (int)settings.fs[6], endOfLine);
                settingsInText += BuildSingleSettingStrInt("fs07", (int)settings.fs[7], endOfLine);
                settingsInText += BuildSingleSettingStrInt("fs08", (int)settings.fs[8], endOfLine);
                settingsInText += BuildSingleSettingStrInt("fs09", (int)settings.fs[9], endOfLine);
                settingsInText += BuildSingleSettingStrInt("fs10", (int)settings.fs[10], endOfLine);
                settingsInText += BuildSingleSettingStrInt("fs11", (int)settings.fs[11], endOfLine);
                settingsInText += BuildSingleSettingStrInt("fs12", (int)settings.fs[12], endOfLine);
                settingsInText += BuildSingleSettingStrInt("fs13", (int)settings.fs[13], endOfLine);
                settingsInText += BuildSingleSettingStrInt("fs14", (int)settings.fs[14], endOfLine);
                settingsInText += BuildSingleSettingStrInt("fs15", (int)settings.fs[15], endOfLine);
            }

            return settingsInText;
        }

        private string BuildSingleSettingStrStr(string varName, string varValue, string endOfLine)
        {
            // For example, ("f.", "abc def", "\r\n") gives "{ParSetStr f. abc def}\r\n".
            return "{ParSetStr " + varName + " " + varValue + "}" + endOfLine;
        }


        private string BuildSingleSettingStrInt(string varName, int varValue, string endOfLine)
        {
            // For example, ("pCode", 42, "\r\n") gives "{ParSetInt pCode 42}\r\n".
            return "{ParSetInt " + varName + " " + varValue.ToString() + "}" + endOfLine;
        }

        public string[] EnumComPorts()
        {
            return SerialPort.GetPortNames();
        }

        /// <summary>
        /// Opens the port at 4800 baud, 8 data bits, no parity and one stop bit. A null or empty
        /// name returns false, and any exception during setup or Open, such as a port already in
        /// use, also returns false.
        /// </summary>
        public bool Connect(string portName)
        {
            try
            {
                if (portName != null && portName != "")
                {
                    usedPortName = portName;
                    comPort = new SerialPort();
                    comPort.PortName = portName;
                    comPort.BaudRate = 4800;
                    comPort.DataBits = 8;
                    comPort.Parity = System.IO.Ports.Parity.None;
                    comPort.StopBits = System.IO.Ports.StopBits.One;
                    comPort.Open();
                    conState = DevConnectionState.Connected;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Always returns true. It throws if Connect never created comPort, because Close is called
        /// on it directly.
        /// </summary>
        public bool Disconnect()
        {
            usedPortName = null;
            comPort.Close();
            conState = DevConnectionState.NotConnected;
            return true;
        }

        /// <summary>
        /// Scans every element, and the last matching entry wins. The tokens after the name are
        /// rejoined with single spaces, so "{ParSetStr f. abc def" yields "abc def". An element
        /// that is exactly "{ParSetStr", with no space, throws IndexOutOfRangeException at the [1]
        /// access.
        /// </summary>
        private string GetStringFromSettings(string[] setTab, string varName)
        {
            string retVal = "";
            string[] individualVals;



            foreach (string lRecLine in setTab)
            {
                if (lRecLine.StartsWith("{ParSetStr"))
                {
                    individualVals = lRecLine.Split(' ');
                    if (individualVals[1] == varName)
                    {
                        // Resetting here lets a later duplicate replace an earlier value instead
                        // of appending to it.
                        retVal = "";
                        for (int i = 2; i < individualVals.Length; i++)
                        {
                            if (retVal == "")
                            {
                                retVal = individualVals[i];
                            }
                            else
                            {
                                retVal += " " + individualVals[i];
                            }
                        }
                    }
                }
            }

            return retVal;
        }
        /// <summary>
        /// Returns 0 when the key is absent, and the last match wins. For example, "{ParSetInt
        /// rssiChnl 12" splits into three tokens and yields 12. A non-numeric value throws
        /// FormatException, a value above 4294967295 throws OverflowException, and a missing value
        /// token throws IndexOutOfRangeException; nothing here catches them.
        /// </summary>
        private uint GetUintFromSettings(string[] setTab, string varName)
        {
            uint retVal = 0;
            string[] individualVals;



            foreach (string lRecLine in setTab)
            {
                if (lRecLine.StartsWith("{ParSetInt"))
                {
                    individualVals = lRecLine.Split(' ');
                    if (individualVals[1] == varName)
                    {
                        retVal = UInt32.Parse(individualVals[2]);
                    }
                }
            }



            return retVal;
        }

    }
}
