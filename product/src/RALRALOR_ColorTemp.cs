using System;
using System.Collections;
using System.Collections.Generic;
using DTuneInterface.DataService;

namespace product
{
    /// <summary>
    /// The white point item: wraps the monitor's VCP 0x14 item ("VCP20") and shows its preset codes
    /// as ColorTemp values.
    /// </summary>
    public class RALRALOR_ColorTemp : pdiDataWrapper
    {
        /// <summary>
        /// The presets a Superion monitor supports, whatever its OSD offers.
        /// </summary>
        private static readonly object[] SuperionPresets = new object[] { ColorTemp._5000K, ColorTemp._6500K, ColorTemp._7500K, ColorTemp._9300K };

        /// <summary>
        /// When set, Values gives all the Superion presets.
        /// </summary>
        public bool IsSuperionSystem { get; set; }

        /// <summary>
        /// The preset as a ColorTemp; a ColorTemp set is written as its VCP code.
        /// </summary>
        public override object Value
        {
            get
            {
                object value = base.Value;
                return value == null ? null : (object)(ColorTemp)Convert.ToInt32(value);
            }
            set
            {
                base.Value = (value is ColorTemp) ? (int)(ColorTemp)value : value;
            }
        }

        /// <summary>
        /// The supported presets as ColorTemp values, or null when the wrapped item has none.
        /// </summary>
        public override object Values
        {
            get
            {
                if (IsSuperionSystem)
                {
                    return SuperionPresets;
                }

                IEnumerable codes = base.Values as IEnumerable;
                if (codes == null)
                {
                    return null;
                }

                List<object> presets = new List<object>();
                foreach (object code in codes)
                {
                    presets.Add((ColorTemp)Convert.ToInt32(code));
                }
                return presets;
            }
        }
    }
}
