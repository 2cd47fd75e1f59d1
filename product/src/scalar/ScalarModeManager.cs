using System;
using DTuneInterface;

namespace product.scalar
{
    public class ScalarModeChangedArgs : EventArgs
    {
        public ScalarModeChangedArgs(ScalarMode mode)
        {
            Mode = mode;
        }

        public ScalarMode Mode { get; private set; }
    }

    /// <summary>
    /// Keeps the scaler's mode for one display and switches it through VCP 0x60: PC is the
    /// DisplayPort input 0x0F, Game the HDMI input 0x11.
    /// </summary>
    public class ScalarModeManager
    {
        private const short kPCInput = 0x0F;
        private const short kGameInput = 0x11;

        private readonly ScalarController _controller;
        private readonly int _dispId;
        private readonly bool _nisene;
        private readonly object _lock = new object();
        private ScalarMode _mode = ScalarMode.Unknown;
        private volatile bool _pending;

        public event EventHandler<ScalarModeChangedArgs> ModeChanged;

        /// <summary>
        /// A Nisene scaler is written with ForceSendVCPCommand, which reports success; others with
        /// SendVCPCommand.
        /// </summary>
        public ScalarModeManager(ScalarController controller, int dispId, bool nisene)
        {
            _controller = controller;
            _dispId = dispId;
            _nisene = nisene;
        }

        /// <summary>
        /// Caches the mode the scaler reports; PC when the read fails.
        /// </summary>
        public void init()
        {
            var mode = ScalarMode.Unknown;
            if (!_controller.Scalar.TryGetMode(ref mode))
            {
                mode = ScalarMode.PC;
            }
            UpdateCachedMode(mode);
        }

        /// <summary>
        /// The cached mode. Setting it asks the scaler to switch, off the caller's thread; the
        /// cached mode changes and ModeChanged is raised once the write is done.
        /// </summary>
        public ScalarMode Mode
        {
            get { return _mode; }
            set
            {
                _pending = true;
                Execute.OnBackground(() => Switch(value, _nisene));
            }
        }

        /// <summary>
        /// True while a switch is out and not yet written.
        /// </summary>
        public bool IsPending
        {
            get { return _pending; }
        }

        /// <summary>
        /// Caches the mode and returns the one cached before.
        /// </summary>
        public ScalarMode UpdateCachedMode(ScalarMode mode)
        {
            lock (_lock)
            {
                var old = _mode;
                _mode = mode;
                return old;
            }
        }

        /// <summary>
        /// Switches to PC with ForceSendVCPCommand: off the caller's thread when async is true, else
        /// at once on it (at session end, which does not wait).
        /// </summary>
        public void ForceSetPCMode(bool async)
        {
            _pending = true;
            if (async)
            {
                Execute.OnBackground(() => Switch(ScalarMode.PC, true));
            }
            else
            {
                Switch(ScalarMode.PC, true);
            }
        }

        /// <summary>
        /// ModeChanged is raised only when the cached mode was another one, so a switch that the
        /// scaler already reported (UpdateMode) is not handled twice.
        /// </summary>
        private void Switch(ScalarMode mode, bool force)
        {
            try
            {
                var input = mode == ScalarMode.Game ? kGameInput : kPCInput;
                pdiLog.Info(@"ScalarModeManager: Switching DispID={0} to {1}. Input={2:X2}, Force={3}", _dispId, mode, input, force);

                if (force)
                {
                    if (!_controller.Scalar.ForceSendVCPCommand(ScalarConsts.kVCPx60_InputSource, input))
                    {
                        pdiLog.Add(@"ScalarModeManager: Failed to switch to {0}. Cached mode={1}", mode, _mode);
                        return;
                    }
                }
                else
                {
                    _controller.Scalar.SendVCPCommand(ScalarConsts.kVCPx60_InputSource, input);
                }

                if (UpdateCachedMode(mode) != mode)
                {
                    var handler = ModeChanged;
                    if (handler != null)
                    {
                        handler(this, new ScalarModeChangedArgs(mode));
                    }
                }
            }
            finally
            {
                _pending = false;
            }
        }
    }
}
