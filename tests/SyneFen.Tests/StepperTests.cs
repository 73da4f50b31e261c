/*
 * Tests the stepper's program text: the editing helpers, the syntax VerifyProgram accepts, and a
 * save and load round trip through a temporary file.
 */
using System.IO;
using Xunit;

namespace SyneFen.Tests
{
    public class StepperTests : MainWindowParts
    {
        /// <summary>
        /// Uses Environment.NewLine so the expected text matches the platform's line endings.
        /// </summary>
        private static string Lines(params string[] lines)
        {
            return string.Join(System.Environment.NewLine, lines);
        }

        [Fact]
        public void EditingKeepsTheProgramAndItsCommandsInLine()
        {
            stepper.AddStepToProgram(2);
            stepper.AddStepToProgram(3);
            stepper.AddWaitToProgram();
            stepper.StepDelay = 50;
            stepper.AddWaitToProgram();
            stepper.AddStepToProgram(4);
            Assert.Equal(Lines("STEP_TO 2", "WAIT 100", "STEP_TO 3", "WAIT 150", "STEP_TO 4"), stepper.StepProgram);

            // Removing the last line drops only the final STEP_TO, so the new step follows the
            // kept WAIT 150.
            stepper.RemoveLastLine();
            stepper.AddStepToProgram(5);
            Assert.Equal(Lines("STEP_TO 2", "WAIT 100", "STEP_TO 3", "WAIT 150", "STEP_TO 5"), stepper.StepProgram);

            stepper.ClearProgram();
            Assert.Equal("", stepper.StepProgram);
        }

        /// <summary>
        /// The valid case shows that mixed \n and \r\n endings, blank lines, lower-case keywords
        /// and WAIT 0 pass, while targets 0 and 7, missing or non-numeric arguments, negative waits
        /// and unknown commands fail.
        /// </summary>
        [Theory]
        [InlineData("STEP_TO 1\nWAIT 100\n\nstep_to 6\r\nwait 0\r\n", true)]
        [InlineData("STEP_TO 0", false)]
        [InlineData("STEP_TO 7", false)]
        [InlineData("STEP_TO x", false)]
        [InlineData("STEP_TO", false)]
        [InlineData("WAIT", false)]
        [InlineData("WAIT -5", false)]
        [InlineData("STEP_TO 1\nMOVE 2", false)]
        public void VerifyProgramAcceptsOnlyStepsWaitsAndBlankLines(string program, bool valid)
        {
            stepper.StepProgram = program;
            Assert.Equal(valid, stepper.VerifyProgram());
            Assert.False(stepper.NeedValidation);
        }

        [Fact]
        public void ASavedProgramLoadsBackAsItWas()
        {
            string file = Path.GetTempFileName();
            stepper.StepProgram = Lines("STEP_TO 2", "WAIT 100", "STEP_TO 3");
            stepper.SaveProgram(file);
            stepper.ClearProgram();
            // Verifying here clears NeedValidation, so the assertion after loading proves that the
            // load itself sets it.
            stepper.VerifyProgram();

            stepper.LoadProgram(file);
            Assert.Equal(Lines("STEP_TO 2", "WAIT 100", "STEP_TO 3"), stepper.StepProgram);
            Assert.True(stepper.NeedValidation);

            // Load is expected to drop the leading blank lines, keep the inner one and turn bare
            // \n into Environment.NewLine.
            File.WriteAllText(file, "\n\nSTEP_TO 1\n\nWAIT 5");
            stepper.LoadProgram(file);
            Assert.Equal(Lines("STEP_TO 1", "", "WAIT 5"), stepper.StepProgram);
            File.Delete(file);
        }
    }
}
