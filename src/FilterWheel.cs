using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace SyneFen
{
    /// <summary>
    /// One of the controller's two filter wheels. Every wheel command carries the wheel number
    /// as its third byte, so "00 84 01" reads the position of wheel 1.
    /// </summary>
    public class FilterWheel : INotifyPropertyChanged
    {
        public FilterWheel(int wheelNumber)
        {
            this.wheelNumber = wheelNumber;
        }
        public event PropertyChangedEventHandler PropertyChanged;
        private OptoSpinCOMInterface COM = OptoSpinCOMInterface.Instance;

        private int wheelNumber;

        #region Filter Wheel Properties
        private bool _isConnected = false;
        public bool IsConnected
        {
            get
            {
                return _isConnected;
            }
            set
            {
                _isConnected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsConnected"));
            }
        }

        private int _position = 0;
        public int Position
        {
            get
            {
                return _position;
            }
            private set
            {
                _position = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Position"));
            }
        }

        private int _wavelengthPulse = 3;
        /// <summary>
        /// The trigger pulse width in sevenths of a filter period.
        /// </summary>
        public int WavelengthPulse
        {
            get
            {
                return _wavelengthPulse;
            }
            set
            {
                _wavelengthPulse = Math.Max(0, Math.Min(7, value));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("WavelengthPulse"));
            }
        }

        private bool _spin = false;
        public bool Spin
        {
            get
            {
                return _spin;
            }
            set
            {
                _spin = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Spin"));
            }
        }

        private int _effectiveFilterNum = 6;
        public int EffectiveFilterNum
        {
            get
            {
                return _effectiveFilterNum;
            }
            set
            {
                _effectiveFilterNum = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("EffectiveFilterNum"));
            }
        }

        private float _temperature;
        public float Temperature
        {
            get
            {
                return _temperature;
            }
            private set
            {
                _temperature = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Temperature"));
            }
        }

        /// <summary>
        /// The wavelength in nm of the filter in each slot, null while none is chosen.
        /// </summary>
        public ObservableCollection<int?> Wavelengths { get; } = new ObservableCollection<int?>(new int?[6]);
        #endregion Filter Wheel Properties

        public void Initialise()
        {
            if (COM.TrySendCommandAndProcessResponse("00 80 " + wheelNumber.ToString("x2"), "Error Initialising Filter Wheel", _ => true, out _, true))
                UpdateFilterWheelPosition();
        }

        public void UpdateFilterWheelPosition(bool longTimeout = true)
        {
            COM.TrySendCommandAndProcessResponse("00 84 " + wheelNumber.ToString("x2"), "Error Reading Filter Wheel Position",
                r => { Position = r[2]; return true; }, out _, longTimeout);
        }

        /// <summary>
        /// Moves to index 1 to 6, and reads the position back after a good move when update is
        /// set.
        /// </summary>
        public bool StepFilterWheelToIndex(int index, bool update)
        {
            bool success = COM.TrySendCommandAndProcessResponse("00 88 " + wheelNumber.ToString("x2") + " " + index.ToString("x2"),
                "Error in Stepping", _ => true, out _, true);
            if (success && update)
                UpdateFilterWheelPosition();
            return success;
        }

        /// <summary>
        /// Moves to a zero-based filter slot, so position 0 is index 1.
        /// </summary>
        public void StepFilterWheelToPosition(int position)
        {
            StepFilterWheelToIndex(position + 1, true);
        }

        public static bool StepBothWheelsToIndex(int index, OptoSpinCOMInterface COM)
        {
            return COM.TrySendCommandAndProcessResponse("00 8c " + index.ToString("x2"), "Error in Stepping", _ => true, out _, true);
        }

        public void WriteBasicSettings()
        {
            COM.TrySendCommandAndProcessResponse("00 a0 " + wheelNumber.ToString("x2") + " " + WavelengthPulse.ToString("x2"),
                "Error Uploading Wavelength Pulse", _ => true, out _);
        }

        public void MeasureTemperature()
        {
            COM.TrySendCommandAndProcessResponse("00 a4 " + wheelNumber.ToString("x2"), "Error Measuring Temperature", _ => true, out _);
        }

        /// <summary>
        /// The reading is in hundredths of a degree Celsius, low byte first.
        /// </summary>
        public void ReadTemperature()
        {
            COM.TrySendCommandAndProcessResponse("00 a8 " + wheelNumber.ToString("x2"), "Error Reading Temperature",
                r => { Temperature = (short)(r[2] | r[3] << 8) / 100.0f; return true; }, out _);
        }

        /// <summary>
        /// Right click on an ellipse: index is the zero-based filter slot.
        /// </summary>
        public void ChooseFilterColor(int index)
        {
            int? wavelength = ShowWavelengthDialog(Wavelengths[index]);
            if (wavelength.HasValue)
                Wavelengths[index] = wavelength;
        }

        private static int? ShowWavelengthDialog(int? wavelength)
        {
            WavelengthDialog dialog = new WavelengthDialog(wavelength ?? 550);
            return dialog.ShowDialog() == true ? dialog.Wavelength : (int?)null;
        }
    }
}
