/*
 * Drives FilterWheel objects against the controller program that Socat.StandIn runs behind a
 * pseudo-terminal, and checks the positions and temperatures read back. Each test opens the port
 * inside a using block whose disposal closes it, so every test starts with both wheels at position
 * 1.
 */
using Xunit;

namespace SyneFen.Tests
{
    public class FilterWheelTests : MainWindowParts
    {
        private readonly OptoSpinCOMInterface COM = OptoSpinCOMInterface.Instance;

        // The step buttons' exchange, as MainWindow sends it.
        private void Step(string command, FilterWheel wheel)
        {
            // The callback runs only after the step's reply is read and the exchange lock is
            // released. It can therefore start a second exchange to read the position.
            Assert.True(COM.TrySendCommandAndProcessResponse(command, "Error in Stepping",
                delegate (byte[] _) { wheel.UpdateFilterWheelPosition(); return true; }, out _, true));
        }

        [Fact]
        public void StepsFromTheHomePositionWrapBetweenSixAndOne()
        {
            using (var standIn = Socat.StandIn())
            {
                Assert.True(COM.TryOpenPort(standIn.PortName), COM.GetLastError());
                // Moves wheel 2 away from position 1 first, so Initialise is seen to bring it
                // back.
                Assert.True(COM.TrySendCommandAndGetResponse("00 88 02 04", out _));

                wheel2.Initialise();
                Assert.Equal(1, wheel2.Position);
                Step("00 90 02", wheel2);
                Assert.Equal(6, wheel2.Position);
                Step("00 94 02", wheel2);
                Assert.Equal(1, wheel2.Position);
            }
        }

        [Fact]
        public void MovesLandWhereAsked()
        {
            using (var standIn = Socat.StandIn())
            {
                Assert.True(COM.TryOpenPort(standIn.PortName), COM.GetLastError());

                Assert.True(wheel1.StepFilterWheelToIndex(4, true));
                Assert.Equal(4, wheel1.Position);
                // Zero-based position 5 is index 6.
                wheel2.StepFilterWheelToPosition(5);
                Assert.Equal(6, wheel2.Position);

                // The both-wheels move leaves Position untouched, so each wheel reads back on its
                // own, here with the short timeout.
                Assert.True(FilterWheel.StepBothWheelsToIndex(3, COM));
                wheel1.UpdateFilterWheelPosition(false);
                wheel2.UpdateFilterWheelPosition(false);
                Assert.Equal(3, wheel1.Position);
                Assert.Equal(3, wheel2.Position);

                // Without update the position is not read back.
                Assert.True(wheel1.StepFilterWheelToIndex(2, false));
                Assert.Equal(3, wheel1.Position);
            }
        }

        [Fact]
        public void ATemperatureReadReturnsTheLastMeasure()
        {
            using (var standIn = Socat.StandIn())
            {
                Assert.True(COM.TryOpenPort(standIn.PortName), COM.GetLastError());

                // The stand-in's motor is at 25.00 °C and warms by 0.10 °C a move.
                wheel1.Initialise();
                wheel1.MeasureTemperature();
                wheel1.ReadTemperature();
                // Initialise counts as one move, so the measure gives 25.00 + 0.10 = 25.10 °C.
                // That is raw 2510, sent low byte 0xce then high byte 0x09.
                Assert.Equal(25.1f, wheel1.Temperature, 3);
            }
        }
    }
}
