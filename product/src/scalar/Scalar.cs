/*
 * Wraps one display's DDC plugin, selected by the display ID passed in, so callers can read and
 * send VCP values without handling plugin exceptions. The DDC-facing methods catch every exception
 * and return a neutral value such as an empty list, false, 0 or -1. Brightness writes (VCP 0x10)
 * go to a configuration data service that is fetched lazily once the DDC plugin reports
 * Initialized. Other values go straight to the plugin as 16-bit commands. The class also keeps the
 * scalar's speaker volume (VCP 0x62) in step with a master volume data service: while subscribed,
 * each change to its Value is pushed to the scalar, and RestoreDefaultVolume writes both sides and
 * clears mute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DTuneInterface;
using DTuneInterface.Plugin;
using DTuneInterface.VM;


namespace product.scalar
{
    public class Scalar
    {
        /// <summary>
        /// Fetched once in the constructor, which throws if the plugin is missing or is not IDdc,
        /// so the methods use it without a null check.
        /// </summary>
        private readonly IDdc _ddcplugin;
        private readonly uint _DispID;
        private readonly IConfigurationManager _Config;
        /// <summary>
        /// Data service for VCP16 that brightness writes use; stays null until the DDC plugin
        /// reports Initialized, and setBrightness retries the lookup on every call while it is
        /// null.
        /// </summary>
        private IDataService _ddcBrightness = null;
        /// <summary>
        /// Master volume data service; its PropertyChanged handler is what pushes master volume to
        /// the scalar.
        /// </summary>
        private IPdiData _DataSrvcVolume = null;

        private void initBrightnessDataSrvc()
        {
            // Before initialization the lookup is skipped, leaving the field null so a later call
            // can try again.
            if (_ddcplugin.Status == PluginStatus.Initialized)
            {
                _ddcBrightness = _Config.GetData(PluginNames.DDC.ToString(),"VCP16");
            }
        }

        private void setBrightness(int value)
        {
            // Lazy retry: if the plugin was not ready at construction, the first brightness write
            // after it becomes Initialized finds the service. While the service stays unavailable
            // the value is dropped without any error.
            if (_ddcBrightness == null)
            {
                initBrightnessDataSrvc();
            }
                        
            if (_ddcBrightness != null)
            {
                _ddcBrightness.Value = value;
            }
        }
        

        /// <summary>
        /// Throws PluginNotFoundException when the DDC plugin is absent or does not implement IDdc.
        /// A plugin that exists but is not yet Initialized only logs a warning and leaves
        /// brightness setup to the lazy path.
        /// </summary>
        public Scalar(IConfigurationManager Config, uint DispID)
        {
            _Config = Config;
            _DispID = DispID;   
            _ddcplugin = Config.GetPlugin(PluginNames.DDC.ToString()) as IDdc;

            if (_ddcplugin == null)
            {
                throw new PluginNotFoundException(PluginNames.DDC.ToString(), "Scalar");
            }

            if (_ddcplugin.Status != PluginStatus.Initialized)
            {
                pdiLog.Warning(@"Scalar: DDC plugin is not ready. Status={0}", _ddcplugin.Status);
            }
            else
            {
                initBrightnessDataSrvc();
            }

            //Prepare volume data service
            AttachToVolumeDataService(Config);
        }

        /// <summary>
        /// Returns the values the display's capabilities list for color temperature (VCP 0x14), or
        /// an empty list if the plugin call throws.
        /// </summary>
        public List<int> GetSupportedWhitePointValues()
        {
            try
            {
                return _ddcplugin.GetCapSupportedValues(_DispID, ScalarConsts.kVCPx14_ColorTemp);
            }
            catch
            {
                return new List<int>();
            }
        }

        public bool IsCapSupported(int cmd)
        {
            try
            {
                return _ddcplugin.IsCapSupported(_DispID, cmd);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads VCP 0xC9 and packs it as major*100+minor, where major is the high byte of the
        /// current value and minor the low byte. For example, cur 0x0305 gives 3*100+5 = 305. Any
        /// exception yields 0.
        /// </summary>
        public int GetFirmwareVersion()
        {
            var version = 0;
            try
            {
                var min = 0;
                var max = 0;
                var cur = 0;
                _ddcplugin.GetDdcRange(_DispID, ScalarConsts.kVCPxC9_DispFirmwareLvl, ref min, ref max, ref cur);
                var major = (cur >> 8) & 0xFF;
                var minor = cur & 0xFF;

                version = major*100 + minor;
            }
            catch
            {
                version = 0;                         
            }

            return version;
        }

        /// <summary>
        /// Reads input source VCP 0x60 and converts it with ToScalarMode; a read that reports
        /// failure sets mode to Unknown. If the read throws, the exception is logged, mode keeps
        /// the caller's value and false is returned.
        /// </summary>
        public bool TryGetMode(ref ScalarMode mode)
        {
            var result = false;
            try
            {
                int min = 0;
                int max = 0;
                int cur = 0;
                result = _ddcplugin.GetDdcRange(_DispID, ScalarConsts.kVCPx60_InputSource, ref min, ref max, ref cur);
                mode = result ? cur.ToScalarMode() : ScalarMode.Unknown;
            }
            catch (Exception e)
            {
                pdiLog.Add(@"Scalar: Failed to inqire DDC Scalar Mode. Result={0}, Mode={1}, Exception={2}", result,mode,e.Message); 
            }

            return result;
        }

        /// <summary>
        /// Sends the value straight to the plugin with no brightness redirect; exceptions are
        /// swallowed, so callers get no sign of failure.
        /// </summary>
        public void SendVCPCommand(int Command, short Value)
        {
            try
            {
                _ddcplugin.SendVCPCommand(_DispID, Command, Value);
            }
            catch
            {
            }

        }

        public void SendVCPCommand(int Command, int Value)
        {
            try
            {
                // Brightness is written through the VCP16 data service instead of a direct
                // command.
                if (Command == ScalarConsts.kVCPx10_Brightness)
                {
                    setBrightness(Value);
                    return;
                }
   

                // Convert.ToInt16 throws OverflowException for values outside -32768..32767; the
                // catch swallows it and nothing is sent.
                var v = Convert.ToInt16(Value);
                _ddcplugin.SendVCPCommand(_DispID, Command, v);
            }
            catch
            {
            }
            
        }

        /// <summary>
        /// Goes through the plugin's generic CallDdc entry under the name "SendCommand" and returns
        /// its bool; the work item result is ignored and any exception maps to false.
        /// </summary>
        public bool ForceSendVCPCommand(int Command, short Value)
        {
            var result = true;
            try
            {
                WorkItemResult dummy;
                result = _ddcplugin.CallDdc("SendCommand", _DispID, new object[] { Command, Value }, out dummy);
            }
            catch
            {
                result = false;
            }
            return result;
        }

        public void GetVCPCurValues(int Command, ref int min, ref int max, ref int cur)
        {
            try
            {
                // Presetting -1 lets callers see that nothing was read when the plugin throws
                // before writing the outputs.
                min = max = cur = -1;
                _ddcplugin.GetDdcRange(_DispID, Command, ref min, ref max, ref cur);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads OSD status VCP 0xE0 and splits the current value: the low byte goes to vcp and the
        /// high byte is returned. For example, cur 0xFF62 returns 0xFF with vcp 0x62. A failed read
        /// is only logged, and the bytes of whatever cur then holds are still decoded. An exception
        /// returns 0 and leaves vcp unchanged.
        /// </summary>
        public uint CheckState(ref int vcp)
        {
            var ret = 0U;
            try
            {
                var min = 0;
                var max = 0;
                var cur = 0;
                if (!_ddcplugin.GetDdcRange(_DispID, ScalarConsts.kVCPxE0_RALRALOR_OSD_STATUS, ref min, ref max, ref cur))
                {
                    pdiLog.Add(@"Scalar: Scalar failed to report E0 status");
                }
                vcp = cur & 0xFF;
                ret = unchecked((uint)((cur >> 8) & 0xFF));
            }
            catch
            {
                ret = 0;
            }
            return ret;
        }

        #region Volume Handling

        /// <summary>
        /// Looks up the service through the stored _Config, not the parameter. Each call adds the
        /// handler once more, so calls pair with DetachFromVolumeDataService, which removes one
        /// subscription.
        /// </summary>
        public void AttachToVolumeDataService(IConfigurationManager config)
        {
            if (_DataSrvcVolume == null)
            {
                _DataSrvcVolume = _Config.GetData(PluginNames.Volume.ToString(), "volume");
            }

            if (_DataSrvcVolume != null)
            {
                _DataSrvcVolume.PropertyChanged += MasterVolume_PropertyChanged;
            }
        }

        public void DetachFromVolumeDataService(IConfigurationManager config)
        {
            if (_DataSrvcVolume == null)
            {
                _DataSrvcVolume = _Config.GetData(PluginNames.Volume.ToString(), "volume");
            }

            if (_DataSrvcVolume != null)
            {
                _DataSrvcVolume.PropertyChanged -= MasterVolume_PropertyChanged;
            }
        }

        /// <summary>
        /// Retries the lookup, and subscribes, when the service was unavailable earlier.
        /// </summary>
        private void ValidateService()
        {
            if (_DataSrvcVolume == null)
            {
                AttachToVolumeDataService(_Config);
            }
        }

        void MasterVolume_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only changes to Value are forwarded; other property notifications are ignored.
            if (e.PropertyName == "Value")
            {
                UpdateScalarVolume();
            }
        }

        /// <summary>
        /// Uses the master volume data service when found. Otherwise it falls back to the scalar's
        /// own VCP 0x62 current value, which is -1 when that read fails. A service value that
        /// cannot be converted to int gives 50.
        /// </summary>
        private int GetMasterVolumeValue()
        {
            ValidateService();
            
            var curvalue = 0;
            var minvalue = 0;
            var maxvalue = 0;

            if (_DataSrvcVolume == null)
            {
                GetVCPCurValues(ScalarConsts.kVCPx62_SpeakerVolume, ref minvalue, ref maxvalue, ref curvalue);                
                pdiLog.Add(@"Scalar: Failed to obtain Volume data from {0} plugin. Defaulted to DDC values if supported", PluginNames.Volume);
                return curvalue;
            }

            try
            {
                curvalue = Convert.ToInt32(_DataSrvcVolume.Value);
            }
            catch (Exception e)
            {
                curvalue = 50;
                pdiLog.Add(@"Scalar: Failed to convert Volume Value={0}. Defaulted to 50. Exception={1}", _DataSrvcVolume.Value, e.Message);
            }

            return curvalue;
        }

        public void UpdateMasterVolume(int value)
        {
            ValidateService();

            if (_DataSrvcVolume != null)
            {
                _DataSrvcVolume.Value = value;
            }
        }

        /// <summary>
        /// Sends the master volume only when it differs from the VCP value the caller last saw, and
        /// returns the master value either way.
        /// </summary>
        public int UpdateScalarVolume(int CurVcpValue)
        {
            var vol = GetMasterVolumeValue();

            if (CurVcpValue != vol)
            {
                pdiLog.Info(@"Scalar: Updating Master Volume. VCP={0}, Master={1}", CurVcpValue, vol);
                SendVCPCommand(ScalarConsts.kVCPx62_SpeakerVolume, vol);
            }

            return vol;
        }

        /// <summary>
        /// Unconditional version, used by the volume change handler.
        /// </summary>
        public int UpdateScalarVolume()
        {
            var vol = GetMasterVolumeValue();

            pdiLog.Info(@"Scalar: Forcing update Master Volume. Master Volume={0}", vol);
            SendVCPCommand(ScalarConsts.kVCPx62_SpeakerVolume, vol);

            return vol;
        }

        /// <summary>
        /// Writes the default to the scalar only if its current VCP 0x62 value differs, then sets
        /// the master volume to the same value and clears mute.
        /// </summary>
        public void RestoreDefaultVolume(int DefaultVolume)
        {
            var minvalue = 0;
            var maxvalue = 0;
            var curvalue = 0;
            
            GetVCPCurValues(ScalarConsts.kVCPx62_SpeakerVolume, ref minvalue, ref maxvalue, ref curvalue);

            if (curvalue != DefaultVolume)
            {
                SendVCPCommand(ScalarConsts.kVCPx62_SpeakerVolume, DefaultVolume);
            }

            UpdateMasterVolume(DefaultVolume);

            ResetMute();
        }

        private void ResetMute()
        {
            // The as cast yields null when the data is missing or not pdiBoolBase, and mute is
            // then left alone; the value is written only when it is currently true.
            var mutedata = _Config.GetData(PluginNames.Mute.ToString(), "Mute") as pdiBoolBase;

            if (mutedata != null)
            {
                if (mutedata.Value == true)
                {
                    mutedata.Value = false;
                }
            }
        }

        #endregion
    }
}
