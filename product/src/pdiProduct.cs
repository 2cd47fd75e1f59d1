using System;
using DTuneInterface;
using melbeRel;
using product.Properties;
using System.Configuration;

namespace product
{
	/// <summary>
	/// Product entry point: builds the configuration manager and reads and writes product settings.
	/// </summary>
	public class pdiProduct
	{
	    /// <summary>
        /// Build Configuration Manager
        /// </summary>
        /// <param name="iApp">IPdiApp</param>
        /// <returns>IConfigurationManager</returns>
        public static IConfigurationManager Build(IPdiApp iApp)
        {
			return new ConfigManager_RALRALOR(iApp);
		}

		public static Products Product
		{
			get { return Products.RALRALOR; }
		}

        ///<summary>
        /// Method for acquring settings defined for a specific product configuration
        ///</summary>
        ///<param name="name">Name of property setting within the product configuration</param>
        ///<returns>
        ///value of the setting for the defined product configuration, or null if the setting is not found
        /// or if there is an error acquring the setting
        ///</returns>
        public static object GetProductSetting(string name)
        {
            object val = null;
            try
            {
                // An unknown name throws SettingsPropertyNotFoundException, logged as a warning,
                // and gives null; any other failure also gives null.
                val = Settings.Default[name];
            }
            catch (SettingsPropertyNotFoundException)
            {
                pdiLog.Warning("Settings='{0}' not found in '{1}' product", name, Product.ToString());
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }

            return val;
        }

        ///<summary>
        /// Method for storing settings defined for a specific product configuration
        ///</summary>
        ///<param name="name">Name of property setting within the product configuration</param>
        /// <param name="value">Value to store</param>
        ///<returns>
        /// true if the setting is successfully set,
        /// false if there is an error setting the setting
        ///</returns>
        public static bool SetProductSetting(string name, object value)
        {
            bool ret = false;

            try
            {
                // Saved at once, so every call persists the whole settings set.
                Settings.Default[name] = value;
                Settings.Default.Save();
                ret = true;
            }
            catch (Exception ex)
            {
                pdiLog.Add(ex);
            }

            return ret;
        }
	}
}
