/*
 * Drives one or more USB-attached remote heads through the E7760X platform. Construction finds
 * serial ports whose PnP device ID contains a fixed USB VID/PID/interface string, opens one
 * RHSession per port with retries, registers them and builds the platform. Head index i refers to
 * the i-th port found and to controller i of the platform. After Initialize and PowerOn,
 * ConfigTxPath and ConfigRxPath set up each head's attenuation and store a 256-point IF flatness
 * table in CalibrationCollection. PowerOff turns RF off on every head and disposes the sessions.
 */
using Agilent.ObtPhysics.PimInterfaces;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.IINA.mmWave.Calibration;
using Keysight.ObtPhysics;
using Keysight.ObtPhysics.NG.Core.IO;
using Keysight.ObtPhysics.NG.E7760x;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Keysight.IINA.mmWave
{
    public sealed class UsbHeadDriver
    {
        /// <summary>
        /// RF frequencies at or above this use a 1.4 GHz IF span for the flatness sweep; lower
        /// frequencies use 800 MHz.
        /// </summary>
        private const double CBW_CUTOFF_FREQ = 30.4e9;

        private readonly RHSession[] sessions;
        private readonly PlatformE7760X platform;
        private ServerDebugSupport DiagnosticsSupport { get; }

        public bool IsM1740A { get; }

        /// <summary>
        /// While true, platform build errors are only written to the console and construction
        /// carries on.
        /// </summary>
        private bool ignoreConstructionErrors = true;
        /// <summary>
        /// Serialises the compensator update and the attenuation write made by ConfigTxPath and
        /// ConfigRxPath. In ConfigTxPath it also covers the flatness queries.
        /// </summary>
        private readonly object rrhLock = new object();

        public UsbHeadDriver()
        {
            // GetPorts throws when no port matches, and InitializeSessions rethrows after a port's
            // fifth failed attempt. So this array is never empty, and sessions[0] below always
            // exists.
            sessions = InitializeSessions();
            Keysight.ObtPhysics.NG.E7760x.InstrumentServices.RegisterRhSessions(sessions);
            // The sessions are registered and MAX_RH is set to their count before
            // BuildHardwarePlatform runs.
            HwSystemConfig.MAX_RH = sessions.Length;
            List<string> errors = new List<string>();
            string[] fileArray = { };

            platform = new PlatformE7760X();
            platform.BuildHardwarePlatform(string.Empty, errors,
                                           System.Diagnostics.SourceLevels.Information, fileArray, "");
            DiagnosticsSupport = new ServerDebugSupport(platform);
            for (int i = 0; i < errors.Count; i++)
                System.Console.WriteLine(errors[i]);
            if (!ignoreConstructionErrors && errors.Count > 0) throw new Exception("Errors Detected Building Platform.  See Console Output");
            UseTemperatureCompensation = true;

            // Only the hardware ID of head 0 is checked, so this flag describes the first head.
            IsM1740A = sessions[0].hwId == 233u;
        }

        public RHSession[] Sessions { get { return sessions; } }

        public int PortsPerHead { get; set; }

        public bool UseTemperatureCompensation { get; set; }

        public void Initialize()
        {
            // Starts at 2 and is raised to 4 when any head's model contains "M1741". It is never
            // lowered again, so one such head sets 4 for the whole driver.
            PortsPerHead = 2;
            for (int i = 0; i < sessions.Length; i++)
            {
                IRhController rh = platform.InstrumentServices.GetRhController(i);
                if (rh.Model.Contains("M1741")) PortsPerHead = 4;

                // Each head gets the high IF path on both IF ports, an internal LO and an internal
                // Tx port.
                rh.ConfigureIfPort(RhIfPortConfig.High, RhIfPortConfig.High); //preselector path
                rh.ConfigureLoPort(RhLoPortConfig.Internal, RhLoPortConfig.Internal);
                rh.ConfigureTxPort(RhTxPortConfig.Internal);
            }
        }

        public void PowerOn()
        {
            for (int i = 0; i < sessions.Length; i++)
            {
                IRhController rh = platform.InstrumentServices.GetRhController(i);
                rh.SetRfPower(true);
                rh.SetInitialState();
                // The temperature is read here and the value is discarded.
                rh.GetTemperatureValue(true);
            }
        }

        public void SetAddModOffset(int headIndex, int offset)
        {
            // The latch name carries the head index, e.g. headIndex 1 gives "RH
            // BD_ATT_MOD_OFFSET_1".
            var latchName = string.Format("RH BD_ATT_MOD_OFFSET_{0}", headIndex);
            // Under the default unchecked conversion, a negative offset wraps to a large unsigned
            // value.
            ulong value = (ulong)offset;
            IRhController rh = platform.InstrumentServices.GetRhController(headIndex);
            Latch latch = rh.GetLatch(latchName);

            latch.Write(value);
        }

        public double MeasureDetectorLevel(int headIndex, Keysight.InstrumentServices.Common.Domain.Direction direction)
        {
            //latch data is in mv
            string latchname = direction == Keysight.InstrumentServices.Common.Domain.Direction.TX ? string.Format("RH UW_ABUS_9_{0}", headIndex) : string.Format("RH UW_ABUS_12_{0}", headIndex);
            // Tx reads ABUS_9 and any other direction reads ABUS_12. The three readings are summed
            // here, then averaged and turned from mV to V. Example: 500, 502 and 504 give 1506 / 3
            // / 1000 = 0.502 V.
            double retval = 0;

            for (int i = 0; i < 3; i++)
            {
                IRhController rh = platform.InstrumentServices.GetRhController(headIndex);
                Latch latch = rh.GetLatch(latchname);
                retval += latch.Value;
            }

            retval = retval / 3.0 / 1000.0;
            return retval;
        }

        public double GetTargetPowerDetectorCal(int headIndex, double frequency, Keysight.InstrumentServices.Common.Domain.Direction direction)
        {
            RhCompensatorConfig config;
            IRhCompensatorResult result;
            // RX uses the upconverter compensator and the other directions use the downconverter
            // one. Both use port 0, a -20 level and no temperature compensation. The RX case uses
            // rms 10^0 = 1.
            if (direction == Keysight.InstrumentServices.Common.Domain.Direction.RX)
            {
                RhUcCompensatorConfig ucConfig = new RhUcCompensatorConfig(headIndex, 0, frequency, -20, 0, 1) { RMS = Math.Pow(10.0, 0) };
                RhUcCompensatorResult ucResult = new RhUcCompensatorResult();
                platform.UpdateRhOutputPower(ucConfig, ucResult, false);
                config = ucConfig;
                result = ucResult;
            }
            else
            {
                RhDcCompensatorConfig dcConfig = new RhDcCompensatorConfig(headIndex, 0, frequency, -20, 0, false, 0, 0);
                RhDcCompensatorResult dcResult = new RhDcCompensatorResult();

                platform.UpdateRhGain(dcConfig, -20, dcResult, false);
                config = dcConfig;
                result = dcResult;
            }
            // The detector reference is rounded to three decimals, e.g. 1.23456 becomes 1.235.
            return Math.Round(platform.GetDetectorPowerRef(config, result), 3);
        }

        public double GetDetectorTargetVoltageLevel(int headIndex, double frequency, Keysight.InstrumentServices.Common.Domain.Direction direction)
        {
            bool isTx = direction == Keysight.InstrumentServices.Common.Domain.Direction.TX;
            return platform.GetDetectorTargetLevel(headIndex, frequency, isTx);
        }

        public void SetInternalLoopbackPath(int headIndex, bool loopback)
        {
            IRhController rh = platform.InstrumentServices.GetRhController(headIndex);
            RhController_M1740A_Base m1740aRh = rh as RhController_M1740A_Base;
            // Controllers that are not RhController_M1740A_Base make the cast return null, so the
            // call is skipped without error.
            m1740aRh?.SetLoopbackModeForced(loopback);
        }

        public void PowerOff()
        {
            // RF is switched off on every head before any session is disposed.
            for (int i = 0; i < sessions.Length; i++)
                platform.InstrumentServices.GetRhController(i).SetRfPower(false);

            foreach (RHSession session in sessions)
                session.Dispose();
        }

        public IFrequencyConversionInfo ConfigTxPath(string clientId, string logicalPath, int headIndex, int portIndex, double rfFrequency, double txOutputLevel, double rms)
        {
            // A negative rms is read as dB and made linear: -3 gives 10^(-0.15) ≈ 0.708. A value
            // above 1 is read as a dB magnitude and negated: 6 gives 10^(-0.3) ≈ 0.501. Values
            // from 0 to 1 are used as they are.
            if (rms < 0.0)
                rms = Math.Pow(10.0, rms / 20.0);
            else if (rms > 1.0)
                rms = Math.Pow(10.0, (-1.0 * rms) / 20.0);

            double ifBandwidth = (rfFrequency >= CBW_CUTOFF_FREQ) ? 1.4e9 : 800e6;
            double startFreq = -1 * (ifBandwidth / 2);
            // Dividing by 255 makes the 256 points cover both band edges. For 800 MHz the step is
            // about 3.137 MHz, so point 255 lands at -400 MHz + 255 × step = +400 MHz.
            double stepSize = ifBandwidth / 255;
            // Only even slots are written, so odd slots stay zero. PortOffset receives 512 values
            // against 256 x values.
            double[] offsets = new double[512];
            double[] xvals = new double[256];
            IFrequencyConversionInfo retval;
            double dcOffset;

            lock (rrhLock)
            {
                RhUcCompensatorConfig config = new RhUcCompensatorConfig(headIndex, portIndex, rfFrequency, txOutputLevel, 0, rms);
                RhUcCompensatorResult result = new RhUcCompensatorResult();

                // The Tx port is set to internal before the output-power compensator runs.
                // SetAtten then applies the hardware settings that the compensator computed.
                platform.InstrumentServices.GetRhController(headIndex).ConfigureTxPort(RhTxPortConfig.Internal);
                platform.UpdateRhOutputPower(config, result, UseTemperatureCompensation);
                platform.InstrumentServices.GetRhController(headIndex).SetAtten(result.HwSettings);

                retval = new FrequencyConversionInfo()
                {
                    IfFrequency = result.IFActualFreq,
                    Level = result.IfPower - result.IfCableLoss,
                    SpectrumInverted = result.SpectrumReversal,
                    LoFrequency = result.LOFreq,
                };

                for (int i = 0; i < 256; i++)
                {
                    // The offset frequency is cut to whole hertz before the query. The magnitude
                    // is turned into dB, and a magnitude of zero gives negative infinity.
                    double mag = platform.QueryFlatness(headIndex, result, (int)(startFreq + (i * stepSize))).Mag();
                    offsets[(i * 2)] = 20 * Math.Log10(mag);
                }
            }

            // Slot 256 belongs to point 128, at -bw/2 + 128 × bw/255 = bw/510 (about +1.57 MHz for
            // 800 MHz). Every point is shifted so this one reads 0 dB. The value is copied first,
            // so the loop below still subtracts it after slot 256 has been zeroed.
            dcOffset = offsets[256];
            for (int i = 0; i < 256; i++)
                offsets[(i * 2)] -= dcOffset;

            for (int i = 0; i < 256; i++)
            {
                // The x values are absolute IF frequencies: the actual IF plus each point's
                // offset.
                xvals[i] = retval.IfFrequency + startFreq + (i * stepSize);
            }
            // The table is stored per client ID and logical path.
            CalibrationCollection.Instance.AddPortCalData(clientId, logicalPath, new PortOffset(xvals, offsets));
            return retval;
        }

        public IFrequencyConversionInfo ConfigRxPath(string clientId, string logicalPath, int headIndex, int portIndex, double rfFrequency, double rxInputLevel, double papr, bool terminateInput)
        {
            // A papr strictly between 0 and 1 is raised to 1. Example: rxInputLevel -10 with papr
            // 0.5 gives a compensator level of -9.
            if (papr > 0.0 && papr < 1.0)
                papr = 1.0;

            RhDcCompensatorConfig config = new RhDcCompensatorConfig(headIndex, portIndex, rfFrequency, rxInputLevel + papr, 0, false, 0, 0);
            RhDcCompensatorResult result = new RhDcCompensatorResult();

            double ifBandwidth = (rfFrequency >= CBW_CUTOFF_FREQ) ? 1.4e9 : 800e6;
            int NumSteps = 256;
            double startFreq = -1 * (ifBandwidth / 2);
            double stepSize = ifBandwidth / (NumSteps - 1);
            double[] offsets = new double[NumSteps * 2];
            double[] xvals = new double[NumSteps];
            IFrequencyConversionInfo retval;
            double dcOffset;

            lock (rrhLock)
            {
                // Tx mode is set to Envelope before the gain compensator runs.
                platform.InstrumentServices.GetRhController(headIndex).SetTxMode(RhTxMode.Envelope);
                platform.UpdateRhGain(config, rxInputLevel + papr, result, UseTemperatureCompensation);
                platform.InstrumentServices.GetRhController(headIndex).SetAtten(result.HwSettings);

                // The reported level is the input level plus the gain the compensator computed.
                retval = new FrequencyConversionInfo()
                {
                    IfFrequency = result.IFActualFreq,
                    LoFrequency = result.LOFreq,
                    Level = rxInputLevel + result.RhGain,
                    SpectrumInverted = result.SpectrumReversal,
                };

                //input termination
                if (terminateInput)
                {
                    // Port 0 selects the A switch latch and any other port index selects the B
                    // latch.
                    string latchName = portIndex == 0 ? "RH X_A_SP4T_TX_OUT_V21_CTRL_0" : "RH X_B_SP4T_TX_OUT_V21_CTRL_0";
                    Latch latch = platform.InstrumentServices.GetRhController(headIndex).GetLatch(latchName);
                    latch.Write(1);
                }
            }

            // Unlike the Tx path, the flatness sweep runs after the lock is released. The
            // normalisation below matches ConfigTxPath: slot NumSteps belongs to point 128.
            for (int i = 0; i < NumSteps; i++)
            {
                double mag = platform.QueryFlatness(headIndex, result, (int)(startFreq + (i * stepSize))).Mag();
                offsets[(i * 2)] = 20 * Math.Log10(mag);
            }

            dcOffset = offsets[NumSteps];
            for (int i = 0; i < NumSteps; i++)
                offsets[(i * 2)] -= dcOffset;

            for (int i = 0; i < NumSteps; i++)
            {
                xvals[i] = retval.IfFrequency + startFreq + (i * stepSize);
            }
            CalibrationCollection.Instance.AddPortCalData(clientId, logicalPath, new PortOffset(xvals, offsets));
            return retval;
        }

        public void GetTemperature(out double[] temps)
        {
            // One entry per head, in session order.
            temps = new double[sessions.Length];
            for (int i = 0; i < sessions.Length; i++)
            {
                IRhController rh = platform.InstrumentServices.GetRhController(i);
                temps[i] = rh.GetTemperatureValue(true);
            }
        }

        private string GetSerialNumber(int id)
        {
            IRhController rh = platform.InstrumentServices.GetRhController(id);
            string assemblyHeader = rh.GetAssemblyHeader();
            // The serial number is the fourth comma-separated field of the assembly header, e.g.
            // "a,b,c,SN" gives "SN". A header with fewer fields gives an empty string.
            string[] split = assemblyHeader.Split(new char[] { ',' });
            if (split.Length >= 4)
                return split[3];
            return string.Empty;
        }


        private static RHSession[] InitializeSessions()
        {
            int[] numbers;
            string[] connections = GetPorts(out numbers);
            List<RHSession> sessions = new List<RHSession>();

            for (int i = 0; i < connections.Length; i++)
            {
                // Only the COM number is passed on. The resource strings from GetPorts serve only
                // to count the heads.
                int number = numbers[i];
                Console.WriteLine($"Opening USB Port: {number} as HeadIndex: {i}");
                // Each attempt uses up one try, and every failure waits 5 s. On the fifth failure
                // the wait still runs and then the exception is rethrown, which ends construction
                // for all heads.
                int tries = 5;
                while (true)
                {
                    try
                    {
                        --tries;
                        sessions.Add(Initialize(i, number));
                        break;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                        Task.Delay(5000).Wait();
                        if (tries <= 0) throw;
                    }
                }
            }

            return sessions.ToArray();
        }

        private static string[] GetPorts(out int[] nums)
        {
            ManagementScope oMs = new ManagementScope();
            // WMI lists the serial ports. Only those whose PNPDeviceID contains the fixed USB
            // string are kept.
            SelectQuery oQuery = new SelectQuery("SELECT * FROM Win32_SerialPort");
            ManagementObjectSearcher oSearcher = new ManagementObjectSearcher(oMs, oQuery);
            List<string> connections = new List<string>();
            List<int> numbers = new List<int>();
            // \\\\.\\COM4
            Regex regex = new Regex(@"(COM)(\d+)");
            int tries = 5;
            do
            {
                --tries; //up to 5 attempts, 5 seconds apart
                foreach (ManagementObject oManagementObject in oSearcher.Get())
                {
                    string deviceId = oManagementObject["PNPDeviceID"].ToString();
                    string portNumber = oManagementObject["DeviceID"].ToString();
                    if (deviceId.Contains("USB\\VID_1CBE&PID_0007&MI_00"))
                    {
                        var match = regex.Match(portNumber);
                        if (match.Success)
                        {
                            var number = match.Groups[2].Value;
                            // A DeviceID such as "COM4" becomes the VISA resource "ASRL4::INSTR",
                            // and 4 is recorded as its number.
                            connections.Add(regex.Replace(portNumber, "ASRL$2::INSTR"));
                            numbers.Add(int.Parse(number));
                        }
                    }
                }

                // The method returns on the first pass that finds any port, so the lists never
                // hold entries from two passes. After five empty passes it throws.
                if (connections.Count > 0)
                {
                    nums = numbers.ToArray();
                    return connections.ToArray();
                }
                Task.Delay(5000).Wait();
            } while (tries > 0);
            throw new Exception("No heads connected");
        }

        private static RHSession Initialize(int id, int num)
        {
            // The hardware control is keyed by head index, while the session also takes the COM
            // port number.
            RHHardwareControl hardware = new RHHardwareControl((uint)id, null, 0u, null, null);
            hardware.Init();

            RHSession session = new RHSession(hardware, id, (uint)num);
            if (session == null)
            {
                throw new Exception("The return Remote Head Session is null.");
            }

            uint[] dummy = new uint[5];
            // A nonzero status from the first query after opening is treated as a failed open.
            // InitializeSessions then retries it.
            if (session.GetStatus(dummy, true) != 0)
            {
                throw new Exception("There was an error opening the Remote Head session.");
            }

            return session;
        }

        //these are diagnostics functions
        public bool ReadCalTable(int table, int index, out double value)
        {
            // The diagnostics calls are passed straight to the ServerDebugSupport built from this
            // platform. Their return values come back unchanged.
            return DiagnosticsSupport.ReadCalTable(table, index, out value);
        }

        public bool ReadCalTable(int table, int startIndex, int endIndex, out double[] values)
        {
            return DiagnosticsSupport.ReadCalTable(table, startIndex, endIndex, out values);
        }

        public bool WriteCalTable(int table, int index, double value)
        {
            return DiagnosticsSupport.WriteCalTable(table, index, value);
        }
        public bool WriteCalTable(int table, int startIndex, int endIndex, double[] values)
        {
            return DiagnosticsSupport.WriteCalTable(table, startIndex, endIndex, values);
        }
        public bool ManageCalTable(int table, CalTableOperation operation, out string errStr)
        {
            return DiagnosticsSupport.ManageCalTable(table, operation, out errStr);
        }

    }
}
