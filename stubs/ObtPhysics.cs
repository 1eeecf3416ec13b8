// Stand-in for the E7760x platform libraries (ObtPhysics) and the USB remote heads they drive, which these
// machines lack. Each RHSession simulates one head as a map of named latches (registers); the platform's
// compensators follow a plain frequency plan. Only the members that UsbHeadDriver calls.
using Agilent.ObtPhysics.PimInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Keysight.ObtPhysics;
using Keysight.ObtPhysics.NG.Core.IO;

namespace Agilent.ObtPhysics.PimInterfaces
{
    public enum RhIfPortConfig { High = 1 }

    public enum RhLoPortConfig { Internal = 1 }

    public enum RhTxPortConfig { Internal = 1 }

    public enum RhTxMode { Envelope = 1 }

    public interface IRhController
    {
        string Model { get; }
        void ConfigureIfPort(RhIfPortConfig portA, RhIfPortConfig portB);
        void ConfigureLoPort(RhLoPortConfig portA, RhLoPortConfig portB);
        void ConfigureTxPort(RhTxPortConfig config);
        void SetRfPower(bool on);
        void SetInitialState();
        double GetTemperatureValue(bool read);
        Latch GetLatch(string name);
        void SetAtten(ulong atten);
        void SetTxMode(RhTxMode mode);
        string GetAssemblyHeader();
    }
}

namespace Keysight.ObtPhysics
{
    public enum CalTableOperation { Erase }

    public static class ComplexExtensions
    {
        public static double Mag(this Complex value)
        {
            return value.Magnitude;
        }
    }

    public class RhCompensatorConfig
    {
        public RhCompensatorConfig(int headIndex, double frequency, double level)
        {
            HeadIndex = headIndex;
            Frequency = frequency;
            Level = level;
        }

        public int HeadIndex { get; }
        public double Frequency { get; }
        public double Level { get; }
    }

    public class RhUcCompensatorConfig : RhCompensatorConfig
    {
        public RhUcCompensatorConfig(int headIndex, int portIndex, double frequency, double level, double offset, double rms)
            : base(headIndex, frequency, level)
        {
            RMS = rms;
        }

        public double RMS { get; set; }
    }

    public class RhDcCompensatorConfig : RhCompensatorConfig
    {
        public RhDcCompensatorConfig(int headIndex, int portIndex, double frequency, double level, double offset, bool flag, double extra1, double extra2)
            : base(headIndex, frequency, level)
        {
        }
    }

    public interface IRhCompensatorResult
    {
        ulong HwSettings { get; }
    }

    public class RhCompensatorResult : IRhCompensatorResult
    {
        public ulong HwSettings { get; set; }
        public double IFActualFreq { get; set; }
        public double LOFreq { get; set; }
        public bool SpectrumReversal { get; set; }
    }

    public class RhUcCompensatorResult : RhCompensatorResult
    {
        public double IfPower { get; set; }
        public double IfCableLoss { get; set; }
    }

    public class RhDcCompensatorResult : RhCompensatorResult
    {
        public double RhGain { get; set; }
    }
}

namespace Keysight.ObtPhysics.NG.Core.IO
{
    public class Latch
    {
        public ulong Value { get; private set; }

        public void Write(ulong value)
        {
            Value = value;
        }
    }

    public class RHHardwareControl
    {
        private readonly Dictionary<string, Latch> latches = new Dictionary<string, Latch>();

        public RHHardwareControl(uint id, object bus, uint address, object logger, object options)
        {
        }

        public void Init()
        {
            GetLatch("RH TEMPERATURE").Write(25);
        }

        public Latch GetLatch(string name)
        {
            lock (latches)
            {
                if (!latches.ContainsKey(name)) latches[name] = new Latch();
                return latches[name];
            }
        }
    }

    public sealed class RHSession : IDisposable
    {
        private readonly RHHardwareControl hardware;
        private bool open = true;

        public readonly uint hwId;

        public RHSession(RHHardwareControl hardware, int headIndex, uint comPort)
        {
            this.hardware = hardware;
            ComPort = comPort;
            Model = Environment.GetEnvironmentVariable("RH_MODEL") ?? "M1740A";
            hwId = Model == "M1740A" ? 233u : 234u;
        }

        public uint ComPort { get; }
        public string Model { get; }

        public Latch GetLatch(string name)
        {
            return hardware.GetLatch(name);
        }

        public int GetStatus(uint[] status, bool refresh)
        {
            return open ? 0 : 1;
        }

        public void Dispose()
        {
            open = false;
        }
    }
}

namespace Keysight.ObtPhysics.NG.E7760x
{
    public static class HwSystemConfig
    {
        public static int MAX_RH;
    }

    public class InstrumentServices
    {
        private static RHSession[] registered = new RHSession[0];
        private readonly IRhController[] controllers;

        internal InstrumentServices()
        {
            controllers = registered.Take(HwSystemConfig.MAX_RH)
                .Select(s => s.hwId == 233u ? new RhController_M1740A_Base(s) : new RhController(s)).ToArray();
        }

        public static void RegisterRhSessions(RHSession[] sessions)
        {
            registered = sessions;
        }

        public IRhController GetRhController(int headIndex)
        {
            return controllers[headIndex];
        }
    }

    public class RhController : IRhController
    {
        protected readonly RHSession session;

        public RhController(RHSession session)
        {
            this.session = session;
        }

        public string Model { get { return session.Model; } }

        public void ConfigureIfPort(RhIfPortConfig portA, RhIfPortConfig portB)
        {
            Write("RH IF_PORT_A", portA);
            Write("RH IF_PORT_B", portB);
        }

        public void ConfigureLoPort(RhLoPortConfig portA, RhLoPortConfig portB)
        {
            Write("RH LO_PORT_A", portA);
            Write("RH LO_PORT_B", portB);
        }

        public void ConfigureTxPort(RhTxPortConfig config) { Write("RH TX_PORT", config); }
        public void SetRfPower(bool on) { Write("RH RF_POWER", on); }
        public void SetInitialState() { Write("RH INITIAL_STATE", true); }
        public double GetTemperatureValue(bool read) { return GetLatch("RH TEMPERATURE").Value; }
        public Latch GetLatch(string name) { return session.GetLatch(name); }
        public void SetAtten(ulong atten) { Write("RH ATTEN", atten); }
        public void SetTxMode(RhTxMode mode) { Write("RH TX_MODE", mode); }

        public string GetAssemblyHeader()
        {
            return string.Format("Keysight,{0},{1},RH{2:D5}", Model, session.hwId, session.ComPort);
        }

        protected void Write(string name, object value)
        {
            GetLatch(name).Write(Convert.ToUInt64(value));
        }
    }

    public class RhController_M1740A_Base : RhController
    {
        public RhController_M1740A_Base(RHSession session) : base(session)
        {
        }

        public void SetLoopbackModeForced(bool loopback) { Write("RH LOOPBACK_FORCED", loopback); }
    }

    public class PlatformE7760X
    {
        private const double IF_FREQ = 4e9;

        internal readonly Dictionary<int, List<double>> CalTables = new Dictionary<int, List<double>>();

        public InstrumentServices InstrumentServices { get; private set; }

        public void BuildHardwarePlatform(string configuration, List<string> errors, System.Diagnostics.SourceLevels traceLevel, string[] files, string options)
        {
            InstrumentServices = new InstrumentServices();
        }

        public void UpdateRhOutputPower(RhUcCompensatorConfig config, RhUcCompensatorResult result, bool temperatureCompensation)
        {
            double correction = Plan(config, -config.Level, result, temperatureCompensation);
            result.IfCableLoss = 1.5;
            result.IfPower = config.Level + result.HwSettings - 30 + 20 * Math.Log10(config.RMS) + correction;
        }

        public void UpdateRhGain(RhDcCompensatorConfig config, double level, RhDcCompensatorResult result, bool temperatureCompensation)
        {
            double correction = Plan(config, level + 30, result, temperatureCompensation);
            result.RhGain = 20.0 - result.HwSettings + correction;
        }

        public double GetDetectorPowerRef(RhCompensatorConfig config, IRhCompensatorResult result)
        {
            return config.Level + result.HwSettings - config.Frequency / 7e9;
        }

        public double GetDetectorTargetLevel(int headIndex, double frequency, bool isTx)
        {
            return (isTx ? 0.5 : 0.4) + frequency / 1e11;
        }

        public Complex QueryFlatness(int headIndex, IRhCompensatorResult result, int ifOffset)
        {
            return new Complex(1.0 / (1.0 + Math.Pow(ifOffset / 1e9, 2)), 0);
        }

        // Sets the frequency plan (LO below RF by a fixed IF) and the attenuator; answers the temperature correction in dB.
        private double Plan(RhCompensatorConfig config, double attenuation, RhCompensatorResult result, bool temperatureCompensation)
        {
            result.IFActualFreq = IF_FREQ;
            result.LOFreq = config.Frequency - IF_FREQ;
            result.SpectrumReversal = result.LOFreq > config.Frequency;
            result.HwSettings = (ulong)Math.Round(Math.Clamp(attenuation, 0, 60));
            return temperatureCompensation ? 0.01 * (InstrumentServices.GetRhController(config.HeadIndex).GetTemperatureValue(true) - 25) : 0;
        }
    }

    public class ServerDebugSupport
    {
        private readonly PlatformE7760X platform;

        public ServerDebugSupport(PlatformE7760X platform)
        {
            this.platform = platform;
        }

        public bool ReadCalTable(int table, int index, out double value)
        {
            bool ok = ReadCalTable(table, index, index, out double[] values);
            value = ok ? values[0] : 0;
            return ok;
        }

        public bool ReadCalTable(int table, int startIndex, int endIndex, out double[] values)
        {
            values = null;
            if (!platform.CalTables.TryGetValue(table, out List<double> t) || startIndex < 0 || endIndex >= t.Count) return false;
            values = t.GetRange(startIndex, endIndex - startIndex + 1).ToArray();
            return true;
        }

        public bool WriteCalTable(int table, int index, double value)
        {
            return WriteCalTable(table, index, index, new[] { value });
        }

        public bool WriteCalTable(int table, int startIndex, int endIndex, double[] values)
        {
            if (!platform.CalTables.ContainsKey(table)) platform.CalTables[table] = new List<double>();
            List<double> t = platform.CalTables[table];
            while (t.Count <= endIndex) t.Add(0);
            for (int i = startIndex; i <= endIndex; i++) t[i] = values[i - startIndex];
            return true;
        }

        public bool ManageCalTable(int table, CalTableOperation operation, out string errStr)
        {
            errStr = platform.CalTables.Remove(table) ? string.Empty : string.Format("Cal table {0} does not exist", table);
            return errStr.Length == 0;
        }
    }
}
