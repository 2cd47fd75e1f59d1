// Stand-in for the maker's DDC/CI plug-in (DDCPlugIn): the monitor is an in-memory VCP table (for
// each supported code its current value, maximum, default and, for some, the supported values),
// one table for every display id. A test sets and reads the table through DdcPlugin.Monitor.
using System;
using System.Collections.Generic;
using DTuneInterface;
using DTuneInterface.Plugin;

namespace DDCPlugIn
{
    public static class PluginLoader
    {
        /// <summary>
        /// Loads the DDC plug-in; it is On once loaded.
        /// </summary>
        public static PlugInBase Load(IConfigurationManager cfg)
        {
            return new DdcPlugin(cfg);
        }
    }

    /// <summary>
    /// What a VCP read gives: the current value.
    /// </summary>
    public class GetDdcRangeResult
    {
        public GetDdcRangeResult(int current)
        {
            Current = current;
        }

        public int Current { get; private set; }
    }

    /// <summary>
    /// One write to the monitor: the VCP code and the value sent.
    /// </summary>
    public struct VcpWrite
    {
        public VcpWrite(int code, int value)
        {
            Code = code;
            Value = value;
        }

        public int Code { get; }
        public int Value { get; }
    }

    /// <summary>
    /// The monitor's VCP table and the writes it received, in order.
    /// </summary>
    public class VcpMonitor
    {
        private const int RestoreFactoryDefaults = 0x04;

        private class VcpCode
        {
            public int Current;
            public int Max;
            public int Default;
            public List<int> Values = new List<int>();
        }

        private readonly object m_lock = new object();
        private readonly Dictionary<int, VcpCode> m_codes = new Dictionary<int, VcpCode>();
        private readonly List<VcpWrite> m_writes = new List<VcpWrite>();

        /// <summary>
        /// One plain monitor on its DisplayPort input, with no 0xE0-0xE8 codes.
        /// </summary>
        internal VcpMonitor()
        {
            Set(RestoreFactoryDefaults, 0, 1, 0);  // write only
            Set(0x10, 80, 100, 80);                // brightness
            Set(0x12, 50, 100, 50);                // contrast
            Set(0x14, 5, 11, 5);                   // color preset: 6500K
            SetValues(0x14, 4, 5, 6, 8, 11);       // 5000K, 6500K, 7500K, 9300K, user 1
            Set(0x60, 0x0F, 0x12, 0x0F);           // input source: DisplayPort
            Set(0x62, 50, 100, 50);                // volume
            Set(0x8D, 2, 2, 2);                    // mute: 1 muted, 2 unmuted
            Set(0xC9, 0x0102, 0xFFFF, 0x0102);     // firmware level
            Set(0xDC, 0, 6, 0);                    // display mode: standard
            SetValues(0xDC, 0, 3, 5, 6);           // standard, movie, games, sports
        }

        /// <summary>
        /// Sets the code's current value; a new code becomes supported, with maximum 0xFFFF and the
        /// value as its default.
        /// </summary>
        public void Set(int code, int current)
        {
            lock (m_lock)
            {
                VcpCode entry;
                if (m_codes.TryGetValue(code, out entry))
                {
                    entry.Current = current;
                }
                else
                {
                    Set(code, current, 0xFFFF, current);
                }
            }
        }

        /// <summary>
        /// Makes the code supported with these values, replacing what it had.
        /// </summary>
        public void Set(int code, int current, int max, int dflt)
        {
            lock (m_lock)
            {
                m_codes[code] = new VcpCode { Current = current, Max = max, Default = dflt };
            }
        }

        /// <summary>
        /// Sets the supported values of a supported code.
        /// </summary>
        public void SetValues(int code, params int[] values)
        {
            lock (m_lock)
            {
                m_codes[code].Values = new List<int>(values);
            }
        }

        /// <summary>
        /// The code becomes unsupported: reads of it fail.
        /// </summary>
        public void Remove(int code)
        {
            lock (m_lock)
            {
                m_codes.Remove(code);
            }
        }

        /// <summary>
        /// Current value of a supported code.
        /// </summary>
        public int Get(int code)
        {
            lock (m_lock)
            {
                return m_codes[code].Current;
            }
        }

        /// <summary>
        /// Every write received, in order.
        /// </summary>
        public List<VcpWrite> Writes
        {
            get
            {
                lock (m_lock)
                {
                    return new List<VcpWrite>(m_writes);
                }
            }
        }

        internal List<int> Codes
        {
            get
            {
                lock (m_lock)
                {
                    return new List<int>(m_codes.Keys);
                }
            }
        }

        internal bool IsSupported(int code)
        {
            lock (m_lock)
            {
                return m_codes.ContainsKey(code);
            }
        }

        internal bool TryRead(int code, out int max, out int current)
        {
            lock (m_lock)
            {
                VcpCode entry;
                bool supported = m_codes.TryGetValue(code, out entry);
                max = supported ? entry.Max : 0;
                current = supported ? entry.Current : 0;
                return supported;
            }
        }

        /// <summary>
        /// Supported values of the code; empty when it has none.
        /// </summary>
        internal List<int> GetValues(int code)
        {
            lock (m_lock)
            {
                VcpCode entry;
                return m_codes.TryGetValue(code, out entry) ? new List<int>(entry.Values) : new List<int>();
            }
        }

        /// <summary>
        /// Records the write; a supported code takes the value, and 0x04 restores every default.
        /// </summary>
        internal void Write(int code, int value)
        {
            lock (m_lock)
            {
                m_writes.Add(new VcpWrite(code, value));
                VcpCode entry;
                if (!m_codes.TryGetValue(code, out entry))
                {
                    return;
                }
                if (code == RestoreFactoryDefaults)
                {
                    foreach (VcpCode each in m_codes.Values)
                    {
                        each.Current = each.Default;
                    }
                }
                else
                {
                    entry.Current = value;
                }
            }
        }
    }

    /// <summary>
    /// The DDC plug-in: IDdc over the monitor's VCP table, and a data item "VCP&lt;decimal code&gt;"
    /// for each code the monitor had when loaded.
    /// </summary>
    public class DdcPlugin : PlugInBase, IDdc
    {
        internal DdcPlugin(IConfigurationManager cfg)
            : base(PluginNames.DDC, cfg)
        {
            Monitor = new VcpMonitor();
            foreach (int code in Monitor.Codes)
            {
                m_Datas.Add("VCP" + code.ToString("D2"), new VCPWraper(this, code, Monitor.Get(code)));
            }
            m_Datas.Add("EnumProgress", new pdiIntBase(100));
            ConfigManager.Register(PluginName, typeof(IDataCollection), this);
            Status = PluginStatus.On;
        }

        /// <summary>The monitor on the other end.</summary>
        public VcpMonitor Monitor { get; }

        public List<int> GetCapSupportedValues(uint dispId, int vcp)
        {
            return Monitor.GetValues(vcp);
        }

        public bool IsCapSupported(uint dispId, int vcp)
        {
            return Monitor.IsSupported(vcp);
        }

        /// <summary>
        /// False, with the arguments untouched, when the monitor does not support the code.
        /// </summary>
        public bool GetDdcRange(uint dispId, int vcp, ref int min, ref int max, ref int cur)
        {
            int vcpMax;
            int vcpCur;
            if (!Monitor.TryRead(vcp, out vcpMax, out vcpCur))
            {
                return false;
            }
            min = 0;
            max = vcpMax;
            cur = vcpCur;
            return true;
        }

        /// <summary>
        /// The value goes out as its 16 bits: 0xE025 arrives as a negative short.
        /// </summary>
        public void SendVCPCommand(uint dispId, int vcp, short value)
        {
            Monitor.Write(vcp, value & 0xFFFF);
        }

        /// <summary>
        /// "SendCommand" with args { int code, short value } writes the code at once.
        /// </summary>
        public bool CallDdc(string command, uint dispId, object[] args, out WorkItemResult result)
        {
            result = new WorkItemResult();
            if (command != "SendCommand")
            {
                return false;
            }
            Monitor.Write(Convert.ToInt32(args[0]), Convert.ToInt32(args[1]) & 0xFFFF);
            return true;
        }
    }

    /// <summary>
    /// A VCP code as a data item: Value is the cached current value (an int) and setting it writes
    /// the code; Update re-reads it; Values are the code's supported values, or null.
    /// </summary>
    public class VCPWraper : pdiDataServiceBase
    {
        private readonly DdcPlugin m_ddc;
        private readonly int m_code;

        internal VCPWraper(DdcPlugin ddc, int code, int value)
            : base(value)
        {
            m_ddc = ddc;
            m_code = code;
        }

        /// <summary>
        /// Each set writes, even an unchanged value (0x04 is written with 1 on every reset).
        /// </summary>
        public override object Value
        {
            get { return base.Value; }
            set
            {
                int v = Convert.ToInt32(value);
                m_ddc.Monitor.Write(m_code, v);
                base.Value = v;
            }
        }

        /// <summary>
        /// False once the monitor no longer supports the code.
        /// </summary>
        public override bool IsValid
        {
            get { return m_ddc.Monitor.IsSupported(m_code) && base.IsValid; }
        }

        public override object Values
        {
            get
            {
                List<int> values = m_ddc.Monitor.GetValues(m_code);
                return values.Count == 0 ? null : values;
            }
        }

        public override bool Update()
        {
            return Refresh() != null;
        }

        /// <summary>
        /// Re-reads off the caller's thread, then calls back with CallBackResult(arg,
        /// GetDdcRangeResult), the result null when the read failed.
        /// </summary>
        public override void BeginUpdate(Action<object> callback, object arg)
        {
            Execute.OnBackground(() =>
            {
                GetDdcRangeResult result = Refresh();
                if (callback != null)
                {
                    callback(new CallBackResult(arg, result));
                }
            });
        }

        /// <summary>
        /// Reads the code and caches its current value; null when the read failed.
        /// </summary>
        private GetDdcRangeResult Refresh()
        {
            int min = 0;
            int max = 0;
            int cur = 0;
            if (!m_ddc.GetDdcRange(0, m_code, ref min, ref max, ref cur))
            {
                return null;
            }
            base.Value = cur;
            return new GetDdcRangeResult(cur);
        }
    }
}
