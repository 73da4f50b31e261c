/*
 * Hosts the main window, which ties two filter wheels, a spinner and a step-program runner to one
 * shared serial interface. The constructor builds the stepper with callbacks into the program text
 * box, links spinner and stepper to each other, binds each group box to its object and starts a
 * background loop that reads wheel temperatures. Connecting opens the chosen port, then asks the
 * controller which wheels are present and sets each wheel's IsConnected flag. Manual step clicks
 * are dropped while a program is stepping or the wheels spin. The default step file and the
 * warnings option are kept in application settings.
 */
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace SyneFen
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The same two wheel objects are shared by the stepper, the spinner, the data bindings and
        /// the advanced settings window, so a change made through any of them shows everywhere.
        /// </summary>
        private FilterWheel wheel1 = new FilterWheel(wheelNumber: 1);
        private FilterWheel wheel2 = new FilterWheel(wheelNumber: 2);

        /// <summary>
        /// Taken from OptoSpinCOMInterface.Instance, so this window, the command sender window and
        /// the wheel objects can all reach a single port.
        /// </summary>
        private OptoSpinCOMInterface COM;
        private Spinner spinner;
        private Stepper stepper;
        private readonly System.ComponentModel.BackgroundWorker backgroundWorker = new System.ComponentModel.BackgroundWorker();

        /// <summary>
        /// Shown in the status bar at start-up, as "v1.0" with these values.
        /// </summary>
        public static int ControllerMajorVersion { get; } = 1;
        public static int ControllerMinorVersion { get; } = 0;

        public MainWindow()
        {
            InitializeComponent();
            refreshPorts();

            // Must be set before the background worker starts, because the loop reads
            // COM.IsPortOpen on every pass.
            COM = OptoSpinCOMInterface.Instance;

            // The first callback scrolls the program box to its end and returns 0. The second
            // focuses the box and selects a range, which TextBox.Select reads as a start index and
            // a length; so (10, 5) highlights characters 10 to 14.
            stepper = new Stepper(
                wheel1, 
                wheel2, 
                delegate() {
                    this.txtStepProg.ScrollToEnd();
                    return 0;
                }, 
                delegate(int a, int b) {
                    this.txtStepProg.Focus();
                    this.txtStepProg.Select(a, b);
                }
            );
            spinner = new Spinner(wheel1, wheel2);
            // The two links are made only after both objects exist, because each constructor needs
            // the other to be built first.
            stepper.Spinner = spinner;
            spinner.Stepper = stepper;

            // Each group box binds to its own object, so the XAML bindings inside it resolve
            // against that wheel, the spinner or the stepper.
            this.gbWheel1.DataContext = this.wheel1;
            this.gbWheel2.DataContext = this.wheel2;
            this.gbSpin.DataContext = this.spinner;
            this.gbStep.DataContext = this.stepper;

            
            // The worker is started once here and its DoWork loop never returns, so it runs until
            // the process exits.
            backgroundWorker.DoWork += BackgroundTasks;
            backgroundWorker.RunWorkerAsync();

            this.lblStatusBar.Content = $"Cyvavex OptoSpin Desktop v{ControllerMajorVersion}.{ControllerMinorVersion}";

            this.miWarningsEnabled.IsChecked = Properties.Settings.Default.WarningsEnabled;

            // The default program is loaded only when the stored path names an existing file;
            // otherwise the program box stays as it was.
            if (File.Exists(Properties.Settings.Default.DefaultStepFile))
                stepper.LoadProgram(Properties.Settings.Default.DefaultStepFile);
        }

        /// <summary>
        /// GetPortNames lists the ports present at the time of the call, so the list changes only
        /// when the refresh button is pressed.
        /// </summary>
        private void refreshPorts()
        {
            cmbxPorts.ItemsSource = SerialPort.GetPortNames();
        }

        private void btnRefreshPort_Click(object sender, RoutedEventArgs e)
        {
            refreshPorts();
        }

        /// <summary>
        /// Closes the shared port when the window closes, so the background loop stops its reads
        /// from then on.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            COM.ClosePort();
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // The reset command runs on its own thread, so the click handler returns at once; its
            // response is thrown away.
            new System.Threading.Thread(() => {
                COM.TrySendCommandAndGetResponse(
                    "00 00",
                    out _
                );
            }).Start();
        }

        private void btnAutoCalcuSpinFreq_Click(object sender, RoutedEventArgs e)
        {
            spinner.CalculateSpinFrequency();
        }

        /// <summary>
        /// Each of the six step buttons adds a step for its own number, 1 to 6, to the program
        /// text.
        /// </summary>
        private void btnStep1_Click(object sender, RoutedEventArgs e)
        {
            stepper.AddStepToProgram(1);
        }

        private void btnStep2_Click(object sender, RoutedEventArgs e)
        {
            stepper.AddStepToProgram(2);
        }

        private void btnStep3_Click(object sender, RoutedEventArgs e)
        {
            stepper.AddStepToProgram(3);
        }

        private void btnStep4_Click(object sender, RoutedEventArgs e)
        {
            stepper.AddStepToProgram(4);
        }

        private void btnStep5_Click(object sender, RoutedEventArgs e)
        {
            stepper.AddStepToProgram(5);
        }

        private void btnStep6_Click(object sender, RoutedEventArgs e)
        {
            stepper.AddStepToProgram(6);
        }

        private void btnStepDelete_Click(object sender, RoutedEventArgs e)
        {
            stepper.RemoveLastLine();
        }

        private void btnStepDelay_Click(object sender, RoutedEventArgs e)
        {
            stepper.AddWaitToProgram();
        }

        private void btnStepClear_Click(object sender, RoutedEventArgs e)
        {
            stepper.ClearProgram();
        }

        private void btnConnectPort_Click(object sender, RoutedEventArgs e)
        {
            // The button caption is the connection state: "Connect" means the port is closed,
            // anything else means it is open.
            if (((string)btnConnectPort.Content) == "Connect") {
                // When the port fails to open, the interface's last error is shown and the caption
                // stays "Connect", so the user can retry.
                if (!COM.TryOpenPort((string)cmbxPorts.SelectedValue)) {
                    MessageBox.Show(
                        COM.GetLastError(), 
                        "Error Opening COM Port", 
                        MessageBoxButton.OK, 
                        MessageBoxImage.Hand
                    );
                    return;
                }

                btnConnectPort.Content = "Disconnect";
                this.lblStatusBar.Content = $"Successfully connected to COM port! OptoSpin v{COM.OptoSpin_Major_Version}.{COM.OptoSpin_Minor_Version}";

                // Bit 0x01 of the third response byte marks wheel 1 and bit 0x02 marks wheel 2.
                // For example, 0x03 initialises both wheels and marks them connected, while 0x02
                // initialises only wheel 2 and marks wheel 1 disconnected. Initialise runs before
                // IsConnected is set to true.
                OptoSpinCOMInterface.ProcessResponseDelegate<bool> processResponse = delegate (byte[] r) {
                    if ((r[2] & 0x01) != 0)
                    {
                        this.wheel1.Initialise();
                        this.wheel1.IsConnected = true;
                    }
                    else
                    {
                        this.wheel1.IsConnected = false;
                    }

                    if ((r[2] & 0x02) != 0)
                    {
                        this.wheel2.Initialise();
                        this.wheel2.IsConnected = true;
                    }
                    else
                    {
                        this.wheel2.IsConnected = false;
                    }

                    return true;
                };
                COM.TrySendCommandAndProcessResponse(
                    "00 54",
                    "Error Reading Connected Filter Wheels",
                    processResponse,
                    out _, true
                );
            } else {
                // Both wheels are marked disconnected, which stops the background temperature
                // reads and the left-click moves until the next connect.
                COM.ClosePort();
                btnConnectPort.Content = "Connect";
                this.lblStatusBar.Content = "Disconnected from COM port";
                
                wheel1.IsConnected = false; wheel2.IsConnected = false;
            }
        }

        /// <summary>
        /// Right-clicking a filter ellipse picks a colour for filter index 0 to 5 on its wheel;
        /// unlike the left click, this works with no connection.
        /// </summary>
        private void Ellipse_RightMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (sender == elpsW1F1) wheel1.ChooseFilterColor(0);
            if (sender == elpsW1F2) wheel1.ChooseFilterColor(1);
            if (sender == elpsW1F3) wheel1.ChooseFilterColor(2);
            if (sender == elpsW1F4) wheel1.ChooseFilterColor(3);
            if (sender == elpsW1F5) wheel1.ChooseFilterColor(4);
            if (sender == elpsW1F6) wheel1.ChooseFilterColor(5);

            if (sender == elpsW2F1) wheel2.ChooseFilterColor(0);
            if (sender == elpsW2F2) wheel2.ChooseFilterColor(1);
            if (sender == elpsW2F3) wheel2.ChooseFilterColor(2);
            if (sender == elpsW2F4) wheel2.ChooseFilterColor(3);
            if (sender == elpsW2F5) wheel2.ChooseFilterColor(4);
            if (sender == elpsW2F6) wheel2.ChooseFilterColor(5);
        }

        /// <summary>
        /// Ellipses 1 to 6 map to positions 0 to 5, and a wheel moves only while it is marked
        /// connected.
        /// </summary>
        private void Ellipse_LeftMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (wheel1.IsConnected) {
                if (sender == elpsW1F1) wheel1.StepFilterWheelToPosition(0);
                if (sender == elpsW1F2) wheel1.StepFilterWheelToPosition(1);
                if (sender == elpsW1F3) wheel1.StepFilterWheelToPosition(2);
                if (sender == elpsW1F4) wheel1.StepFilterWheelToPosition(3);
                if (sender == elpsW1F5) wheel1.StepFilterWheelToPosition(4);
                if (sender == elpsW1F6) wheel1.StepFilterWheelToPosition(5);
            }

            if (wheel2.IsConnected) { 
                if (sender == elpsW2F1) wheel2.StepFilterWheelToPosition(0);
                if (sender == elpsW2F2) wheel2.StepFilterWheelToPosition(1);
                if (sender == elpsW2F3) wheel2.StepFilterWheelToPosition(2);
                if (sender == elpsW2F4) wheel2.StepFilterWheelToPosition(3);
                if (sender == elpsW2F5) wheel2.StepFilterWheelToPosition(4);
                if (sender == elpsW2F6) wheel2.StepFilterWheelToPosition(5);
            }
        }

        private void btnW1StepCCW_Click(object sender, RoutedEventArgs e)
        {
            // The click is ignored when stepper.IsNotSteppingOrSpinning is false, so a manual step
            // never interleaves with a running program or a spin.
            if (!stepper.IsNotSteppingOrSpinning)
                return;

            // The last byte of the command names the wheel, and the callback refreshes the stored
            // position of that same wheel.
            COM.TrySendCommandAndProcessResponse(
                "00 90 01",
                "Error in Stepping",
                delegate(byte[] _)
                {
                    wheel1.UpdateFilterWheelPosition();
                    return true;
                },
                out _, true
            );
        }

        private void btnW1StepCW_Click(object sender, RoutedEventArgs e)
        {
            if (!stepper.IsNotSteppingOrSpinning)
                return;

            // Same as the button above except for the second command byte; the last byte again
            // selects wheel 1.
            COM.TrySendCommandAndProcessResponse(
                "00 94 01",
                "Error in Stepping",
                delegate(byte[] _)
                {
                    wheel1.UpdateFilterWheelPosition();
                    return true;
                },
                out _, true
            );
        }

        private void btnW2StepCCW_Click(object sender, RoutedEventArgs e)
        {
            if (!stepper.IsNotSteppingOrSpinning)
                return;

            // Same as the wheel 1 buttons, but the last command byte is 02, so wheel 2 is moved
            // and refreshed.
            COM.TrySendCommandAndProcessResponse(
                "00 90 02", 
                "Error in Stepping",
                delegate (byte[] _) {
                    wheel2.UpdateFilterWheelPosition();
                    return true;
                },
                out _, true
            );
        }

        private void btnW2StepCW_Click(object sender, RoutedEventArgs e)
        {
            if (!stepper.IsNotSteppingOrSpinning)
                return;

            // Same as the wheel 2 button above except for the second command byte.
            COM.TrySendCommandAndProcessResponse(
                "00 94 02",
                "Error in Stepping",
                delegate (byte[] _) {
                    wheel2.UpdateFilterWheelPosition();
                    return true;
                },
                out _, true
            );
        }

        private void btnStartStopSpin_Click(object sender, RoutedEventArgs e)
        {
            // As with the connect button, the caption holds the state: "Start" starts a spin and
            // any other text stops it.
            if (((string)this.btnStartStopSpin.Content) == "Start") {
                // Each connected wheel's basic settings are written first, so the spin starts with
                // the values now shown on screen.
                if (wheel1.IsConnected)
                    wheel1.WriteBasicSettings();
                if (wheel2.IsConnected)
                    wheel2.WriteBasicSettings();

                spinner.StartSpin(wheel1.Spin, wheel2.Spin);
            } else {
                spinner.StopSpin();
            }

            // Caption and status are set from spinner.IsSpinning rather than from the branch
            // taken, so a start that fails leaves the button on "Start".
            if (spinner.IsSpinning) {
                this.btnStartStopSpin.Content = "Stop";
                this.lblStatusBar.Content = $"Spinning Wheel(s)...";
            } else {
                this.btnStartStopSpin.Content = "Start";
                this.lblStatusBar.Content = $"Connected to OptoSpin v{COM.OptoSpin_Major_Version}.{COM.OptoSpin_Minor_Version}";
            }
        }

        /// <summary>
        /// The frequency is sent only when the slider is released and only while spinning; when
        /// stopped, the new value is applied at the next start.
        /// </summary>
        private void sldSpinFrequency_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (this.spinner.IsSpinning)
                this.spinner.TryUploadFrequency();
        }

        private void BackgroundTasks(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // Each pass checks the port first; while it is closed, no reads are made.
            while (true) {
                // Only run these tasks when there's a connection!
                if (!this.COM.IsPortOpen)
                    continue;

                // Because of how the OptoSpin behaves during spin,
                // DO NOT WRITE/READ THE WHEELS while spinning!
                if (!this.spinner.IsSpinning && !this.stepper.IsStepping) {
                    // Each wheel is read only while it is marked connected. After an idle pass
                    // that reads, the loop waits 2 seconds before reading again.
                    if (this.wheel1.IsConnected) {
                        this.wheel1.ReadTemperature();
                        this.wheel1.MeasureTemperature();
                    }

                    if (this.wheel2.IsConnected) {
                        this.wheel2.ReadTemperature();
                        this.wheel2.MeasureTemperature();
                    }

                    System.Threading.Thread.Sleep(2000);
                }
            }
        }

        private void miCOMCommandSender_Click(object sender, RoutedEventArgs e)
        {
            // A new, non-modal window opens on each click, so several can be open at once.
            COMCommandSenderWindow newWindow = new COMCommandSenderWindow();
            newWindow.Show();
        }

        private void miAdvancedSettings_Click(object sender, RoutedEventArgs e)
        {
            // The window gets the same wheel objects, so its edits act on the wheels this window
            // shows.
            AdvancedSettingsWindow advancedSettingsWindow = new AdvancedSettingsWindow(this.wheel1, this.wheel2);
            advancedSettingsWindow.Show();
        }

        private void miAdvancedSpinSettings_Click(object sender, RoutedEventArgs e)
        {
            AdvancedSpinningSettings advancedSpinSettings = new AdvancedSpinningSettings(this.spinner);
            advancedSpinSettings.Show();
        }

        private void btnStepStart_Click(object sender, RoutedEventArgs e)
        {
            // The same button starts a program or, while one runs, sets StopStepping so the
            // stepper can end the run.
            if (!stepper.IsStepping) {
                stepper.RunSteps();
            } else {
                stepper.StopStepping = true;
            }
        }

        private void txtStepProg_KeyUp(object sender, KeyEventArgs e)
        {
            // Any key marks the program text as changed; only Enter runs the check at once.
            this.stepper.NeedValidation = true;
            if (e.Key == Key.Return)
                this.stepper.VerifyProgram();
        }

        private void miLoadStepSequence_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.CheckFileExists = true;
            openFileDialog.CheckPathExists = true;

            // ShowDialog returns a nullable bool, so the comparison with true skips both cancel
            // and null.
            if (openFileDialog.ShowDialog() == true) {
                stepper.LoadProgram(openFileDialog.FileName);
            }
        }

        private void miSetDefaultStepSequence_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.CheckFileExists = true;
            openFileDialog.CheckPathExists = true;

            if (openFileDialog.ShowDialog() == true)
            {
                // The path is saved before loading, so the same file is loaded again at the next
                // start-up, if it still exists.
                Properties.Settings.Default.DefaultStepFile = openFileDialog.FileName;
                Properties.Settings.Default.Save();

                stepper.LoadProgram(openFileDialog.FileName);
            }
        }

        private void miWarningsEnabled_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.WarningsEnabled = this.miWarningsEnabled.IsChecked;
            Properties.Settings.Default.Save();
        }

        private void miSaveStepSequence_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();

            // Nothing is written when the dialog is cancelled.
            if (saveFileDialog.ShowDialog() == true)
                stepper.SaveProgram(saveFileDialog.FileName);
        }

        private void txtSpinFrequency_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return) {
                e.Handled = true;
                // The text reaches the spinner here, not on each keystroke, so the setters' clamp
                // does not rewrite a value of several digits while it is typed.
                ((TextBox)sender).GetBindingExpression(TextBox.TextProperty).UpdateSource();
                // Uploads the value just written to the spinner by the binding update above.
                spinner.TryUploadFrequency();
            }
        }

        private void btnChangeDelays_Click(object sender, RoutedEventArgs e)
        {
            // Passes the change of step delays to the stepper.
            stepper.ChangeDelays();
        }
    }
}
