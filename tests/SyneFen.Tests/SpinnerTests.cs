/*
 * Tests the spinner from the MainWindowParts base: how frequency, revolution interval and maximum
 * frequency clamp one another, and which bytes reach a controller on upload. In the upload test a
 * background task plays the controller while the test thread drives the shared port interface.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace SyneFen.Tests
{
    public class SpinnerTests : MainWindowParts
    {
        [Fact]
        public void TheSpinFrequencyStaysBetweenOneHertzAndTheMaximum()
        {
            spinner.SpinFrequency = 0.5f;
            Assert.Equal(1f, spinner.SpinFrequency);
            spinner.SpinFrequency = 80;
            Assert.Equal(50f, spinner.SpinFrequency);

            // An interval sets the frequency to its reciprocal, so 40 ms gives 25 Hz; 2000 ms is
            // held at 1000 ms, the 1 Hz floor.
            spinner.RevInterval = 40;
            Assert.Equal(25f, spinner.SpinFrequency);
            spinner.RevInterval = 2000;
            Assert.Equal(1000f, spinner.RevInterval);

            spinner.SpinFrequency = 30;
            // Lowering the maximum below the current 30 Hz pulls the frequency down to 20 Hz and
            // the interval to 1000 / 20 = 50 ms.
            spinner.MaxSpinFrequency = 20;
            Assert.Equal(20f, spinner.SpinFrequency);
            Assert.Equal(50f, spinner.RevInterval);
        }

        [Fact]
        public async Task UploadsReachTheControllerAsItsBytes()
        {
            // The test answers at the far end of a pseudo-terminal pair and keeps what it reads.
            using (var pair = new Socat())
            using (var controller = new FileStream(pair.FarName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
            {
                var received = new List<string>();
                Task answers = Task.Run(() =>
                {
                    foreach (int length in new[] { 2, 4, 3 })
                    {
                        byte[] command = new byte[length];
                        controller.ReadExactly(command);
                        received.Add(BitConverter.ToString(command));
                        // The 2-byte command is answered with 4 bytes, and every other command
                        // with 2.
                        controller.Write(length == 2 ? new byte[] { 3, 0, 1, 0 } : new byte[] { 1, 0 });
                    }
                });

                Assert.True(OptoSpinCOMInterface.Instance.TryOpenPort(pair.PortName), OptoSpinCOMInterface.Instance.GetLastError());
                spinner.SpinFrequency = 12.5f;
                Assert.True(spinner.TryUploadFrequency());
                Assert.True(spinner.TryUploadWheelsToSpin(false, true));
                // The timeout makes a stalled controller task fail the test instead of hanging it.
                await answers.WaitAsync(TimeSpan.FromSeconds(5));
                Assert.Equal(new[] { "00-04", "00-48-E2-04", "00-58-02" }, received);
            }
        }
    }
}
