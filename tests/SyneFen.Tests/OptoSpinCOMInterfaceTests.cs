/*
 * Checks the shared link in OptoSpinCOMInterface. Opening reads the version, and a failed open
 * leaves the port closed with a message. Raw exchanges return replies byte for byte, and an error
 * handler decides whether a controller error fails a processed exchange. Most tests use
 * Socat.StandIn; one uses a bare pseudo-terminal whose far end never answers.
 */
using System.IO;
using Xunit;

namespace SyneFen.Tests
{
    public class OptoSpinCOMInterfaceTests
    {
        private readonly OptoSpinCOMInterface COM = OptoSpinCOMInterface.Instance;

        [Fact]
        public void OpeningReadsTheControllersVersion()
        {
            using (var standIn = Socat.StandIn())
            {
                Assert.True(COM.TryOpenPort(standIn.PortName), COM.GetLastError());
                Assert.True(COM.IsPortOpen);
                // The controller answers 00 04 with 1 and 0, read from data bytes 2 and 3.
                Assert.Equal(1, COM.OptoSpin_Major_Version);
                Assert.Equal(0, COM.OptoSpin_Minor_Version);
                COM.ClosePort();
                Assert.False(COM.IsPortOpen);
            }
        }

        [Fact]
        public void OpeningFailsWithAMessageWithoutPortOrAnswer()
        {
            Assert.False(COM.TryOpenPort(null));
            Assert.NotEmpty(COM.GetLastError());

            // Each failure message after a name is given includes the port name.
            Assert.False(COM.TryOpenPort(Path.Combine(Path.GetTempPath(), "no-such-port")));
            Assert.Contains("no-such-port", COM.GetLastError());
            Assert.False(COM.IsPortOpen);

            // A port that opens but where nothing answers.
            using (var silent = new Socat())
            {
                // The version request times out after 500 ms, so TryOpenPort closes the port
                // again.
                Assert.False(COM.TryOpenPort(silent.PortName));
                Assert.Contains("No OptoSpin", COM.GetLastError());
                Assert.False(COM.IsPortOpen);
            }
        }

        [Fact]
        public void AnExchangeReturnsTheReplyComputedFromTheControllersState()
        {
            // Mask "2" means only wheel 2 is present, so wheel 1 commands get error 04.
            using (var standIn = Socat.StandIn("2"))
            {
                Assert.True(COM.TryOpenPort(standIn.PortName), COM.GetLastError());

                Assert.True(COM.TrySendCommandAndProcessResponse("00 54", "", r => r[2], out byte wheels));
                Assert.Equal(2, wheels);

                Assert.True(COM.TrySendCommandAndGetResponse("00 94 02", out byte[] response));
                // Tokens are hex of up to two digits, so "2" is byte 02. One clockwise step from 1
                // gives length 2, status 0, position 2.
                Assert.True(COM.TrySendCommandAndGetResponse("00 84 2", out response));
                Assert.Equal(new byte[] { 2, 0, 2 }, response);

                // The raw exchange hands on an error reply as it came.
                Assert.True(COM.TrySendCommandAndGetResponse("00 84 01", out response));
                // An error reply has no data: length 1, then status 04.
                Assert.Equal(new byte[] { 1, 4 }, response);
                // "8g" is not hex, so the command fails before anything is sent.
                Assert.False(COM.TrySendCommandAndGetResponse("00 8g", out response));
            }
        }

        [Fact]
        public void TheErrorHandlerDecidesOnAControllerError()
        {
            using (var standIn = Socat.StandIn())
            {
                Assert.True(COM.TryOpenPort(standIn.PortName), COM.GetLastError());
                byte code = 0;
                bool processed = false;

                // No wheel to spin: error 05, and the handler's false fails the exchange.
                Assert.False(COM.TrySendCommandAndProcessResponse("00 60", "", _ => processed = true, out _, true,
                    e => { code = e; return false; }));
                // The spin mask is still empty, so starting gets 05. The handler's false ends the
                // call before processResponse runs.
                Assert.Equal(0x05, code);
                Assert.False(processed);

                Assert.True(COM.TrySendCommandAndProcessResponse("00 58 01", "", _ => true, out _));
                Assert.True(COM.TrySendCommandAndProcessResponse("00 60", "", _ => true, out _, true, e => false));

                // Already spinning: error ff, which the handler lets through.
                Assert.True(COM.TrySendCommandAndProcessResponse("00 60", "", _ => processed = true, out _, true,
                    e => { code = e; return true; }));
                // A second start while spinning gets ff. The handler's true lets processResponse
                // run and the call succeed.
                Assert.Equal(0xff, code);
                Assert.True(processed);
            }
        }
    }
}
