namespace SyneFen.Tests
{
    /// <summary>
    /// The wheels, stepper and spinner, built and joined as MainWindow builds them.
    /// </summary>
    public abstract class MainWindowParts
    {
        protected readonly FilterWheel wheel1 = new FilterWheel(wheelNumber: 1);
        protected readonly FilterWheel wheel2 = new FilterWheel(wheelNumber: 2);
        protected readonly Stepper stepper;
        protected readonly Spinner spinner;

        protected MainWindowParts()
        {
            stepper = new Stepper(wheel1, wheel2, () => 0, (a, b) => { });
            spinner = new Spinner(wheel1, wheel2);
            stepper.Spinner = spinner;
            spinner.Stepper = stepper;
        }
    }
}
