// A plain stand-in for the OptoSpin controller of two filter wheels, a device that can't be had
// here. It is not the device: it keeps the state below and answers the serial protocol on its
// standard input and output, and socat gives it a pseudo-terminal that the program opens as its
// COM port:
//
//   socat PTY,link=/tmp/ttyOptoSpin,raw,echo=0 EXEC:"dotnet ControllerStandIn.dll 3"
//
// The argument is the mask of wheels present (bit 0 wheel 1, bit 1 wheel 2), 3 when left out.
// It writes "OptoSpin stand-in ready" to its standard error once it answers.
//
// A command is the bytes 00 <code> <operands>; W is a wheel number (01 or 02). A reply is
// <number of bytes that follow> <status: 00 ok, else an error code> <data...>.
//   00 00        reset: stops the spin and clears the spin mask
//   00 04        version: data <major> <minor>
//   00 48 lo hi  spin frequency in hundredths of a hertz
//   00 54        wheels present: data <mask>, bit 0 wheel 1, bit 1 wheel 2
//   00 58 m      mask of wheels to spin
//   00 60        start spin: error 05 when no present wheel is in the mask, ff when spinning
//   00 64        stop spin
//   00 80 W      initialise (home): the wheel goes to position 1
//   00 84 W      position: data <1 to 6>
//   00 88 W i    move the wheel to index i (1 to 6)
//   00 8c i      move both wheels to index i
//   00 90 W      step counter-clockwise (1 wraps to 6)
//   00 94 W      step clockwise (6 wraps to 1)
//   00 a0 W p    trigger pulse width in sevenths (0 to 7)
//   00 a4 W      measure temperature: the motor warms by 0.10 °C a move from 25.00 °C
//   00 a8 W      last measured temperature: data <lo> <hi>, signed hundredths of a °C
// Error codes: 01 unknown command, 02 incomplete command, 03 bad operand, 04 wheel not present,
// 05 no wheel to spin, ff already spinning.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

class ControllerStandIn
{
    static readonly Dictionary<byte, int> operandCounts = new Dictionary<byte, int>
    {
        [0x00] = 0, [0x04] = 0, [0x48] = 2, [0x54] = 0, [0x58] = 1, [0x60] = 0, [0x64] = 0,
        [0x80] = 1, [0x84] = 1, [0x88] = 2, [0x8c] = 1, [0x90] = 1, [0x94] = 1,
        [0xa0] = 2, [0xa4] = 1, [0xa8] = 1,
    };

    static readonly BlockingCollection<byte> input = new BlockingCollection<byte>();
    static readonly Stream output = Console.OpenStandardOutput();

    static int present = 3;
    static int[] positions = { 1, 1 };
    static int[] pulses = new int[2];
    static int[] moves = new int[2];
    static short[] temperatures = new short[2];
    static int spinMask, frequency;
    static bool spinning;

    static void Main(string[] args)
    {
        if (args.Length > 0)
            present = int.Parse(args[0]);
        new Thread(ReadInput) { IsBackground = true }.Start();
        Console.Error.WriteLine("OptoSpin stand-in ready");

        while (true)
        {
            byte prefix, code;
            try
            {
                prefix = input.Take();
            }
            catch (InvalidOperationException)
            {
                return; // the port's far end closed
            }
            if (!input.TryTake(out code, 200))
            {
                Reply(0x02);
                continue;
            }
            if (prefix != 0 || !operandCounts.ContainsKey(code))
            {
                while (input.TryTake(out _, 50)) { }
                Reply(0x01);
                continue;
            }
            byte[] operands = new byte[operandCounts[code]];
            int count = 0;
            while (count < operands.Length && input.TryTake(out operands[count], 200))
                count++;
            if (count < operands.Length)
                Reply(0x02);
            else
                Execute(code, operands);
        }
    }

    static void ReadInput()
    {
        Stream stdin = Console.OpenStandardInput();
        byte[] buffer = new byte[256];
        int n;
        while ((n = stdin.Read(buffer, 0, buffer.Length)) > 0)
            for (int i = 0; i < n; i++)
                input.Add(buffer[i]);
        input.CompleteAdding();
    }

    static void Execute(byte code, byte[] operands)
    {
        switch (code)
        {
            case 0x00: spinning = false; spinMask = 0; Reply(0); return;
            case 0x04: Reply(0, 1, 0); return;
            case 0x48: frequency = operands[0] | operands[1] << 8; Reply(0); return;
            case 0x54: Reply(0, (byte)present); return;
            case 0x58:
                if (operands[0] > 3) { Reply(0x03); return; }
                spinMask = operands[0]; Reply(0); return;
            case 0x60:
                if (spinning) { Reply(0xff); return; }
                if ((spinMask & present) == 0) { Reply(0x05); return; }
                spinning = true; Reply(0); return;
            case 0x64: spinning = false; Reply(0); return;
            case 0x8c:
                if (present != 3) { Reply(0x04); return; }
                if (operands[0] < 1 || operands[0] > 6) { Reply(0x03); return; }
                Move(0, operands[0]); Move(1, operands[0]); Reply(0); return;
        }

        int w = operands[0] - 1;
        if (w < 0 || w > 1 || (present & (1 << w)) == 0) { Reply(0x04); return; }
        switch (code)
        {
            case 0x80: Move(w, 1); Reply(0); return;
            case 0x84: Reply(0, (byte)positions[w]); return;
            case 0x88:
                if (operands[1] < 1 || operands[1] > 6) { Reply(0x03); return; }
                Move(w, operands[1]); Reply(0); return;
            case 0x90: Move(w, positions[w] == 1 ? 6 : positions[w] - 1); Reply(0); return;
            case 0x94: Move(w, positions[w] == 6 ? 1 : positions[w] + 1); Reply(0); return;
            case 0xa0:
                if (operands[1] > 7) { Reply(0x03); return; }
                pulses[w] = operands[1]; Reply(0); return;
            case 0xa4: temperatures[w] = (short)(2500 + 10 * moves[w]); Reply(0); return;
            case 0xa8: Reply(0, (byte)(temperatures[w] & 0xff), (byte)(temperatures[w] >> 8)); return;
        }
    }

    static void Move(int w, int position)
    {
        positions[w] = position;
        moves[w]++;
    }

    static void Reply(byte status, params byte[] data)
    {
        byte[] reply = new byte[data.Length + 2];
        reply[0] = (byte)(data.Length + 1);
        reply[1] = status;
        data.CopyTo(reply, 2);
        output.Write(reply, 0, reply.Length);
        output.Flush();
    }
}
