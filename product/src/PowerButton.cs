/*
 * Saves and restores power setting values across all power plans through WMI. A static map holds
 * each matching setting's original SettingIndexValue, keyed by InstanceID. disable records those
 * originals, writes "0", reactivates the active plan and saves the map to storage. loadFromFile
 * reloads a saved map and calls restore, which writes the originals back, clears the map and
 * reactivates the plan if anything changed.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq.Expressions;
using System.Management;

namespace product
{
    using DTuneInterface;

	/// <summary>
	/// Disables and restores the power button action of the power plans
	/// </summary>
	internal class PowerButton : pdiPersistanceDataBase
    {
        /// <summary>
        /// Used both as the storage key and as the XML root element name.
        /// </summary>
        private const string _PowerButtonConfigName = "PowerButtonConfig";

        /// <summary>
        /// State shared by disable, restore, saveToFile and loadFromFile; it maps each InstanceID
        /// to the value it had before disable.
        /// </summary>
        private static Dictionary<string, string> _oldValues = new Dictionary<string, string>();


        /// <summary>
        /// Activates the first plan reporting IsActive True; disable and restore call it after
        /// writing so that plan is activated again with the new values.
        /// </summary>
        public static void activateCurrentPowerPlan()
        {
            try
            {
                var ps = new ManagementObjectSearcher("root\\CIMV2\\power", "SELECT * FROM Win32_PowerPlan");
                string isActive;
                foreach (ManagementObject mo in ps.Get())
                {
                    // Here we get all the power plans...go through them
                    isActive = mo["IsActive"].ToString();
                    if (isActive.Equals("True"))
                    {
                        mo.InvokeMethod("Activate", null, null);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
        }

        public static void disable()
        {
            try
            {
                var ps = new ManagementObjectSearcher("root\\CIMV2\\power", "SELECT * FROM Win32_PowerSettingDataIndex");
                string instID;
                object data;
                string prevData;
                foreach (ManagementObject mo in ps.Get())
                {
                    // Errors on one setting are swallowed so the remaining settings are still
                    // processed.
                    try
                    {
                        instID = mo["InstanceID"].ToString();
                        if (instID.IndexOf("7648efa3-dd9c-4e3e-b566-50f929386280") > 0)
                        {
                            data = mo["SettingIndexValue"];
                            // Only the first value seen is kept, so a second disable does not
                            // overwrite the stored original with "0".
                            if (!_oldValues.TryGetValue(instID, out prevData))
                            {
                                _oldValues[instID] = data.ToString();
                            }

                            mo["SettingIndexValue"] = "0";   // setting to none
                            mo.Put();
                        }
                    }
                    catch (Exception) { }
                }

                // now make the power plan change
                activateCurrentPowerPlan();

                // write to file to hold prev values
                saveToFile();
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
        }

        /// <summary>
        /// Writes back only settings whose InstanceID is in the map. The map is cleared after the
        /// loop whatever each write did, and the plan is reactivated only if at least one write
        /// succeeded.
        /// </summary>
        public static void restore()
        {
            try
            {
                bool changed = false;
                var ps = new ManagementObjectSearcher("root\\CIMV2\\power", "SELECT * FROM Win32_PowerSettingDataIndex");
                string instID;
                string prevData;
                foreach (ManagementObject mo in ps.Get())
                {
                    try
                    {
                        instID = (string)mo["InstanceID"];
                        if (_oldValues.TryGetValue(instID, out prevData))
                        {
                            mo["SettingIndexValue"] = prevData;
                            mo.Put();
                            changed = true;
                        }
                    }
                    catch (Exception) { }
                }

                _oldValues.Clear();

                if (changed)
                {
                    activateCurrentPowerPlan();
                }
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }
        }

        /// <summary>
        /// Serializes the map with ToXmlCollection under a root carrying xsi/xsd namespaces plus
        /// type and version attributes, and stores it with global scope.
        /// </summary>
        public static void saveToFile()
        {
            XElement xml = new XElement(_PowerButtonConfigName,
                                        new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),
                                        new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"),
                                        new XAttribute(xName.type, typeof(PowerButton).ToString()), 
                                        new XAttribute(xName.version, "1.0"),
                                        ToXmlCollection(() => _oldValues, _oldValues)
                );
            // save values to file.
            pdiStorageAPI.Save(DataScope.Global, _PowerButtonConfigName, xml.ToString());
        }

        /// <summary>
        /// restore runs only when storage returns data and ToValueCollection reports success;
        /// OSDManager calls this during DDC setup.
        /// </summary>
        public static void loadFromFile()
        {
            string xmlStr;
            if ( pdiStorageAPI.Load( DataScope.Global, _PowerButtonConfigName, out xmlStr ) )
            {
                if (ToValueCollection(Load(xmlStr), 
                                      () => _oldValues, _oldValues  ))
                {
                    restore();
                }
            }
        }

    }
}
