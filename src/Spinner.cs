/*
 * Drives the spinning mode of the filter wheels and keeps the UI-bound spin settings: frequency,
 * revolution interval, camera delay and exposure, camera type and acquisition mode. StartSpin
 * sends the frequency and the wheel mask, moves each selected wheel to index 1, may ask the user
 * to confirm risky pulse widths, and then sends the start command. CalculateSpinFrequency sets
 * RevInterval from the camera timings, and that also sets SpinFrequency. Spinning and stepping
 * state is shared with a linked Stepper: each class pushes its own flag into the other, so both
 * can expose IsNotSteppingOrSpinning.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.IO.Ports;
using System.Windows;

namespace SyneFen
{
    /// <summary>
    /// Raises change events for computed properties as well, such as RevInterval and IsSCMOS, so
    /// bindings on them refresh when their backing field changes.
    /// </summary>
    public class Spinner : INotifyPropertyChanged
    {
        /// <summary>
        /// The two wheels are kept for the whole lifetime of the object; StartSpin and
        /// CalculateSpinFrequency check wheel1 before wheel2 when they pick the wheel whose
        /// settings apply.
        /// </summary>
        public Spinner(FilterWheel w1, FilterWheel w2)
        {
            wheel1 = w1;
            wheel2 = w2;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Commands go through the shared singleton interface, so this class and Stepper use the
        /// same port object.
        /// </summary>
        private OptoSpinCOMInterface COM = OptoSpinCOMInterface.Instance;

        /// <summary>
        /// Set-only link to the stepper; the IsSpinning setter pushes its value into it, and a null
        /// link only skips that push.
        /// </summary>
        public Stepper Stepper { private get; set; }
        private FilterWheel wheel1;
        private FilterWheel wheel2;

        #region Spinner Properties
        private bool _isSpinning = false;
        public bool IsSpinning
        {
            get
            {
                return _isSpinning;
            }
            // Private so that only the success callbacks of the start and stop commands change it,
            // which keeps it in line with what the device acknowledged.
            private set
            {
                _isSpinning = value;
                // Mirrors the flag into the stepper, which has no other way to learn that the
                // wheels are spinning.
                if(Stepper != null) {Stepper.IsSpinning = value;}
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsNotSteppingOrSpinning"));
            }
        }
        private bool _isStepping = false;
        public bool IsStepping
        {
            get
            {
                return _isStepping;
            }
            // Public because the Stepper's IsStepping setter writes it here, possibly from its
            // stepping thread.
            set
            {
                _isStepping = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsNotSteppingOrSpinning"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsNotStepping"));
            }
        }
        /// <summary>
        /// Read-only; the IsSpinning and IsStepping setters raise its change event.
        /// </summary>
        public bool IsNotSteppingOrSpinning
        {
            get
            {
                return !(IsSpinning || IsStepping);
            }
        }
        public bool IsNotStepping
        {
            get
            {
                return !IsStepping;
            }
        }

        private float _spinFrequency = 10.0f;
        public float SpinFrequency
        {
            get
            {
                return _spinFrequency;
            }
            set
            {
                // Clamps to the range from 1 to MaxSpinFrequency: with the default maximum of 50,
                // setting 80 stores 50, and setting 0.5 stores 1.
                _spinFrequency = Math.Max(1,Math.Min(_maxSpinFrequency, value));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SpinFrequency"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("RevInterval"));
            }
        }

        private float _maxSpinFrequency = 50.0f;
        public float MaxSpinFrequency
        {
            get
            {
                return _maxSpinFrequency;
            }
            set
            {
                _maxSpinFrequency = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("MaxSpinFrequency"));
                // Reassigning through the setter clamps the current frequency to the new limit and
                // raises its change events; lowering the maximum from 50 to 20 turns a frequency
                // of 30 into 20.
                SpinFrequency = Math.Min(_spinFrequency, _maxSpinFrequency);
            }
        }

        /// <summary>
        /// Milliseconds per revolution, computed from the frequency, so it never has its own stored
        /// value.
        /// </summary>
        public float RevInterval
        {
            get
            {
                return (1000.0f / _spinFrequency);
            }
            set
            {
                // Converts through SpinFrequency, so the same clamping applies: 200 ms gives 5 Hz,
                // while 10 ms gives 100 Hz, which becomes 50 under the default maximum.
                SpinFrequency = (1000.0f / value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("RevInterval"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("SpinFrequency"));
            }
        }
        /// <summary>
        /// Milliseconds; CalculateSpinFrequency adds it directly into RevInterval.
        /// </summary>
        private uint _camDelay = 0;
        public uint CamDelay
        {
            get
            {
                return _camDelay;
            }
            set
            {
                _camDelay = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CamDelay"));
            }
        }
        /// <summary>
        /// Milliseconds as well; it is the main term of the revolution interval in
        /// CalculateSpinFrequency.
        /// </summary>
        private uint _camExposure = 50;
        public uint CamExposure
        {
            get
            {
                return _camExposure;
            }
            set
            {
                _camExposure = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CamExposure"));
            }
        }

        private bool _isEMCCD = true;

        /// <summary>
        /// One stored flag backs both camera-type properties, so exactly one of IsEMCCD and IsSCMOS
        /// is true at any time.
        /// </summary>
        public bool IsEMCCD
        {
            get
            {
                return _isEMCCD;
            }
            set
            {
                _isEMCCD = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsEMCCD"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSCMOS"));
            }
        }
        public bool IsSCMOS
        {
            get
            {
                return !_isEMCCD;
            }
            set
            {
                _isEMCCD = !value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsEMCCD"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSCMOS"));
            }
        }

        private bool _isSequential = true;
        /// <summary>
        /// Like the camera type, one flag backs both mode properties; sequential is the default.
        /// </summary>
        public bool IsSequential
        {
            get
            {
                return _isSequential;
            }
            set
            {
                _isSequential = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSequential"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSimultaneous"));
            }
        }
        public bool IsSimultaneous
        {
            get
            {
                return !_isSequential;
            }
            set
            {
                _isSequential = !value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSequential"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSimultaneous"));
            }
        }
        #endregion Spinner Properties!

        /// <summary>
        /// Sends the frequency in hundredths of a hertz as a little-endian 16-bit value.
        /// </summary>
        public bool TryUploadFrequency()
        {
            // Example: 10 Hz becomes 1000, which is 0x03E8.
            ushort flo = (ushort)(_spinFrequency * 100);

            byte lb = (byte)(flo & 0xFF);
            byte hb = (byte)((flo >> 8) & 0xFF);

            // The bytes are written in hex without zero padding, so 0x03E8 gives the command "00
            // 48 e8 3".
            string command = "00 48 " + lb.ToString("x") + " " + hb.ToString("x");
            // The response callback accepts any reply, so the result reflects only whether the
            // exchange itself succeeded.
            return COM.TrySendCommandAndProcessResponse(command, "Error Uploading Spin Frequency", _ => true, out _);
        }

        /// <summary>
        /// Bit 0 selects wheel 1 and bit 1 selects wheel 2, so both wheels give 03 and neither
        /// gives 00.
        /// </summary>
        public bool TryUploadWheelsToSpin(bool W1, bool W2)
        {
            string command;
            if (W1 && W2)
            {
                command = "00 58 03";
            }
            else if (W1)
            {
                command = "00 58 01";
            }
            else if(W2)
            {
                command = "00 58 02";
            }
            else
            {
                command = "00 58 00";
            }
            return COM.TrySendCommandAndProcessResponse(command, "Error Uploading Wheels to Spin", _ => true, out _);
        }
        /// <summary>
        /// Each step must succeed before the next one runs; a failed upload or homing move ends the
        /// method without starting the spin or showing a message here.
        /// </summary>
        public void StartSpin(bool spinW1, bool spinW2)
        {
            if (!TryUploadFrequency())
            {
                return;
            }
            if(!TryUploadWheelsToSpin(spinW1, spinW2))
            {
                return;
            }
            // Each selected wheel is moved to index 1 before the spin starts.
            if (spinW1 && !wheel1.StepFilterWheelToIndex(1, true))
            {
                return;
            }
            if (spinW2 && !wheel2.StepFilterWheelToIndex(1, true))
            {
                return;
            }
            FilterWheel target;
            // The wheel used for the pulse-width checks comes from the wheels' own connection and
            // Spin settings, not from the spinW1 and spinW2 arguments, and wheel 1 wins when both
            // qualify.
            if (wheel1.IsConnected && wheel1.Spin) //Connected and spinning
            {
                target = wheel1;
            }
            else if (wheel2.IsConnected && wheel2.Spin)
            {
                target = wheel2;
            }
            else
            {
                MessageBox.Show("No filter wheels set to spin!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // Each warning shows only when warnings are enabled, and only a No answer cancels;
            // with warnings disabled, the spin starts without a prompt.
            if(IsEMCCD && target.WavelengthPulse == 7 && Properties.Settings.Default.WarningsEnabled &&
                MessageBox.Show("Warning: Wavelength pulse width set to 7/7!\nThis means the trigger signal will never go low!\nDo you wish to continue?\n(Warnings can be disabled from the file menu)", 
                                "Warning!", MessageBoxButton.YesNo, MessageBoxImage.Exclamation)==MessageBoxResult.No)
            {
                return;
            }
            // For sCMOS, any pulse width of 4 or more out of 7 triggers the prompt.
            if(IsSCMOS && target.WavelengthPulse>3 && Properties.Settings.Default.WarningsEnabled &&
                MessageBox.Show("Warning: Wavelength pulse widths of greater than 3/7 may cause rolling shutter artifacts with sCMOS Cameras.\nDo you wish to continue?\n(Warnings can be disabled from the file menu)",
                                "Warning!", MessageBoxButton.YesNo, MessageBoxImage.Exclamation)==MessageBoxResult.No)
            {
                return;
            }
            // IsSpinning becomes true only in the success callback, so a rejected start leaves it
            // false.
            COM.TrySendCommandAndProcessResponse("00 60", "Failed to Start Wheels Spinning", 
                _ => { IsSpinning = true; return true; }, 
                out _, 
                true, 
                e => {
                    // Code 0x05 gets its own message, and 0xFF is the one code the handler accepts
                    // by returning true without a message; any other code is shown in hex.
                    if (e == 0x05)
                        MessageBox.Show("No wheels selected", "Failed to Start Wheels Spinning", MessageBoxButton.OK, MessageBoxImage.Hand);
                    else if (e != 0xFF)
                        MessageBox.Show("Failed to start wheels spining!\nError code: 0x" + e.ToString("x"), "Failed to Start Wheels Spinning", MessageBoxButton.OK, MessageBoxImage.Hand);
                    else
                        return true;
                    return false;
                });
        }

        public void StopSpin()
        {
            // IsSpinning is cleared only when the stop command's response is processed.
            COM.TrySendCommandAndProcessResponse("00 64", "Failed to Stop Wheels Spinning", _ => { IsSpinning = false; return true; }, out _);
        }
        /// <summary>
        /// Sets RevInterval from the camera timings, and through it SpinFrequency, clamped as
        /// usual; it does nothing if no connected wheel is set to spin.
        /// </summary>
        public void CalculateSpinFrequency()
        {
            //Find a wheel that is connected and spinning
            FilterWheel target;
            if(wheel1.IsConnected && wheel1.Spin) //Connected and spinning
            {
                target = wheel1;
            } else if(wheel2.IsConnected && wheel2.Spin)
            {
                target = wheel2;
            } else
            {
                MessageBox.Show("No filter wheels set to spin!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // Because the two camera properties share one flag, the sCMOS branch below always runs
            // when this one does not, and the same holds for the sequential and simultaneous
            // branches.
            if(IsEMCCD)
            {
                if(IsSequential)
                {
                    // Sequential mode gives one exposure plus delay per filter, for example 4
                    // filters × (50 + 0) ms = 200 ms, which is 5 Hz.
                    RevInterval = target.EffectiveFilterNum * (CamExposure + CamDelay);
                }
                else
                {
                    RevInterval = (CamExposure + CamDelay);
                }
            }
            else if (IsSCMOS)
            {
                if (IsSequential)
                {
                    // This warning is informational only and cannot cancel the calculation.
                    if(Properties.Settings.Default.WarningsEnabled)
                    {
                        MessageBox.Show("Warning: Auto calculate for sCMOS cameras assumes the camera exposure has been set to >3x the rolling shutter period.\n" +
                        "(Warnings can be disabled from the file menu)", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    // The exposure is scaled by 4/3 for sCMOS; with 4 filters, a 60 ms exposure
                    // and no delay, this gives 4 × 80 = 320 ms, about 3.1 Hz.
                    RevInterval = (float)(target.EffectiveFilterNum * (4.0 / 3.0 * CamExposure + CamDelay));
                }
                else if (IsSimultaneous)
                {
                    if (Properties.Settings.Default.WarningsEnabled)
                    {
                        MessageBox.Show("Warning: Auto calculate for sCMOS cameras assumes the camera exposure has been set to >3x the rolling shutter period " +
                        "and that filter positions 1 and 2 are not used for simultaneous acquisition.\n(Warnings can be disabled from the file menu)", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    // Simultaneous mode uses a single scaled exposure plus delay per revolution,
                    // whatever the filter count.
                    RevInterval = (float)(4.0 / 3.0 * CamExposure + CamDelay);
                }
            }
        }
    }
}
