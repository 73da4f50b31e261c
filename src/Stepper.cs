/*
 * Edits, checks and runs a text program of "STEP_TO n" and "WAIT ms" lines that moves the filter
 * wheels. VerifyProgram splits the text on '\n' and keeps one parsed entry per line in
 * commandList, so entry i matches line i; NeedValidation and ValidProgram record whether that list
 * can be trusted. The Add and Remove helpers edit the text and, when the program is valid, update
 * the list to match, while loading or retiming sets NeedValidation so that the next run parses
 * again. RunSteps picks a step action for the connected, enabled wheels and replays the list
 * Repeats times on a high-priority thread, checking StopStepping before each command.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Diagnostics;

namespace SyneFen
{
    /// <summary>
    /// The scroll and highlight delegates let this class move the editor's view without holding a
    /// reference to the text box.
    /// </summary>
    public class Stepper : INotifyPropertyChanged
    {/// <param name="scroll">Function to scroll to last line in text box</param>
     /// <param name="highlight">Function to highlight particular area of text box</param>
        public Stepper(FilterWheel w1, FilterWheel w2, Func<int> scroll, HightlightTextFunc highlight)
        {
            // Both wheels stay fixed for the lifetime of the object; RunSteps checks whether each
            // one is connected each time it runs.
            wheel1 = w1; 
            wheel2 = w2;
            scrollFunc = scroll;
            highlightFunc = highlight;
        }
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The same singleton port interface that Spinner uses; here it is passed to the combined
        /// two-wheel step.
        /// </summary>
        private OptoSpinCOMInterface COM = OptoSpinCOMInterface.Instance;

        public Spinner Spinner {private get; set;}

        private FilterWheel wheel1;
        private FilterWheel wheel2;

        private Func<int> scrollFunc;
        /// <summary>
        /// Receives a character offset and a length within StepProgram.
        /// </summary>
        public delegate void HightlightTextFunc(int start, int length);
        private HightlightTextFunc highlightFunc;

        private string _stepProgram;
        public string StepProgram
        {
            get
            {
                return _stepProgram;
            }
            set
            {
                _stepProgram = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("StepProgram"));
            }
        }
        /// <summary>
        /// True means the text may no longer match commandList; each editing entry point parses
        /// first when it is set.
        /// </summary>
        public bool NeedValidation { get; set; } = true;

        /// <summary>
        /// Parsed form of the program: the command kind plus its number, the target index for STEP,
        /// milliseconds for WAIT, or an error kind for ERROR.
        /// </summary>
        private List<Tuple<CommandType, uint>> commandList = new List<Tuple<CommandType, uint>>();
        /// <summary>
        /// Written by VerifyProgram; the Add methods only extend commandList while this is true,
        /// because an invalid list no longer lines up with the text.
        /// </summary>
        public bool ValidProgram { get; set; }

        /// <summary>
        /// Milliseconds used by the Add methods for new WAIT lines and by ChangeDelays to retime
        /// existing ones.
        /// </summary>
        private uint _stepDelay = 100;
        public uint StepDelay
        {
            get
            {
                return _stepDelay;
            }
            set
            {
                _stepDelay = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("StepDelay"));
            }
        }

        private bool _isWheel1Step = true;
        public bool IsWheel1Step
        {
            get
            {
                return _isWheel1Step;
            }
            set
            {
                _isWheel1Step = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsWheel1Step"));
            }
        }
        private bool _isWheel2Step = true;
        public bool IsWheel2Step
        {
            get
            {
                return _isWheel2Step;
            }
            set
            {
                _isWheel2Step = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsWheel2Step"));
            }
        }

        /// <summary>
        /// Number of full passes through the program; with 0, no command runs, but the final
        /// position update still happens.
        /// </summary>
        private uint _repeats = 1;
        public uint Repeats
        {
            get
            {
                return _repeats;
            }
            set
            {
                _repeats = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Repeats"));
            }
        }
        #region Stepper Properties!
        private bool _stepping = false;
        public bool IsStepping
        {
            get
            {
                return _stepping;
            }
            // Private so that only RunSteps' thread changes it; it also pushes the value into the
            // linked Spinner, and a null link only skips that push.
            private set
            {
                _stepping = value;
                if(Spinner != null) {Spinner.IsStepping = value;}
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsStepping"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("NotStepping"));

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsNotSteppingOrSpinning"));
            }
        }

        private bool _isSpinning;
        public bool IsSpinning
        {
            get
            {
                return _isSpinning;
            }
            // Written by Spinner when its spin state changes; the change events it raises let the
            // step controls enable or disable.
            set
            {
                _isSpinning = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsNotSteppingOrSpinning"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsNotSpinning"));
            }
        }
        public bool NotStepping
        {
            get
            {
                return !IsStepping;
            }
        }

        public bool IsNotSteppingOrSpinning
        {
            get
            {
                return !(IsSpinning || IsStepping);
            }
        }
        public bool IsNotSpinning
        {
            get
            {
                return !IsSpinning;
            }
        }
        private bool _enableUpdateOnStep = true;
        public bool EnableUpdateOnStep
        {
            get
            {
                return _enableUpdateOnStep;
            }
            set
            {
                _enableUpdateOnStep = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("EnableUpdateOnStep"));
            }
        }

        /// <summary>
        /// Polled by the stepping thread before each command; RunSteps resets it to false when the
        /// thread starts.
        /// </summary>
        public bool StopStepping { get; set; }

        #endregion Stepper Properties

        /// <summary>
        /// WHITESPACE entries keep the list aligned with the text lines and are skipped during a
        /// run; ERROR entries make the program invalid.
        /// </summary>
        private enum CommandType
        {
            STEP,
            WAIT,
            WHITESPACE,
            ERROR
        }
        /// <summary>
        /// Depends on commandList coming from the same text, so that index i in both refers to the
        /// same line; only the first ERROR line is highlighted.
        /// </summary>
        private void HighlightSyntaxError()
        {
            string[] lines = StepProgram.Split('\n');

            for (int i=0; i< Math.Min(lines.Length, commandList.Count); i++)
            {
                string line = lines[i];
                if (commandList[i].Item1 == CommandType.ERROR)
                {
                    // The search text drops the line's last character, which for CRLF text is the
                    // '\r' left by the split; the highlight still spans the full line length.
                    highlightFunc(StepProgram.IndexOf(line.Substring(0, line.Length - 1)), line.Length);
                    break;
                }
            }
        }
        /// <summary>
        /// Parses every '\n'-separated line; null text gives an empty, valid list, while "" gives
        /// one WHITESPACE entry.
        /// </summary>
        public bool VerifyProgram()
        {
            commandList.Clear();
            ValidProgram = true;
            NeedValidation = false;
            // Matching is case-insensitive; a trailing '\r' from CRLF text is accepted because
            // integer parsing allows trailing white space.
            foreach(string line in _stepProgram?.Split('\n') ?? new string[0])
            {
                // The command needs at least one character after the 8-character prefix; the 8th
                // character is skipped unchecked, and parsing starts at index 8.
                if (line.Length>8 && line.Substring(0,7).ToUpper() == "STEP_TO")
                {
                    if(uint.TryParse(line.Substring(8), out uint val))
                    {
                        // Only indexes 1 to 6 are accepted: "STEP_TO 3" gives (STEP, 3), while
                        // "STEP_TO 7" gives (ERROR, 4).
                        if (val < 7 && val > 0) //Sufficiently low and not negative
                        {
                            commandList.Add(Tuple.Create(CommandType.STEP, val));
                        } else //Bad step number
                        {
                            commandList.Add(Tuple.Create(CommandType.ERROR, (uint)4));
                            ValidProgram = false;
                        }
                    } else //No number following step
                    {
                        commandList.Add(Tuple.Create(CommandType.ERROR, (uint)0));
                        ValidProgram = false;
                    }
                } else if (line.Length>5 && line.Substring(0, 4).ToUpper() == "WAIT")
                {
                    if (uint.TryParse(line.Substring(5), out uint val))
                    {
                        commandList.Add(Tuple.Create(CommandType.WAIT, val));
                    }
                    else
                    {
                        commandList.Add(Tuple.Create(CommandType.ERROR, (uint)1));
                        ValidProgram = false;
                    }
                } else if (string.IsNullOrWhiteSpace(line))
                {
                    commandList.Add(Tuple.Create(CommandType.WHITESPACE, (uint)0));
                } else
                {
                    commandList.Add(Tuple.Create(CommandType.ERROR, (uint)2)); //Non-command
                    ValidProgram = false;
                }
            }
            return ValidProgram;
        }
        /// <summary>
        /// The list entry is only dropped when the list is valid; the text is cut at its last
        /// Environment.NewLine, so "STEP_TO 1\r\nWAIT 100" becomes "STEP_TO 1", and single-line
        /// text becomes empty.
        /// </summary>
        public void RemoveLastLine()
        {
            if (NeedValidation) {VerifyProgram();}
            if (ValidProgram && commandList.Count>0)
            {
                commandList.RemoveAt(commandList.Count-1);
            }
            if (StepProgram?.Split('\n').Length > 1)
            {
                StepProgram = StepProgram.Remove(StepProgram.LastIndexOf(Environment.NewLine));
            } else
            {
                StepProgram = "";
            }
        }
        /// <summary>
        /// Separates lines with Environment.NewLine only between lines, so the text never starts
        /// with a line break, then scrolls the editor to the end.
        /// </summary>
        private void AddToProgram(string cmd)
        {
            if (string.IsNullOrEmpty(StepProgram))
            {
                StepProgram += cmd;
            } else
            {
                StepProgram += Environment.NewLine + cmd;
            }
            scrollFunc();
        }
        /// <summary>
        /// Keeps steps separated by waits: after a WAIT, or on an empty program, the step is
        /// appended alone; otherwise a "WAIT StepDelay" line is inserted first. Example: after
        /// "STEP_TO 1" with StepDelay 100, adding 3 appends "WAIT 100" and "STEP_TO 3".
        /// </summary>
        public void AddStepToProgram(uint pos)
        {
            if (NeedValidation) { VerifyProgram(); }

            if (string.IsNullOrEmpty(StepProgram) || commandList.Last().Item1 == CommandType.WAIT)
            {//Start
                AddToProgram("STEP_TO " + pos.ToString());
                if (ValidProgram) { commandList.Add(Tuple.Create(CommandType.STEP, pos)); }
            } else
            {//Not Start
                AddToProgram("WAIT " + StepDelay.ToString());
                AddToProgram("STEP_TO " + pos.ToString());
                if (ValidProgram)
                {
                    commandList.Add(Tuple.Create(CommandType.WAIT, StepDelay));
                    commandList.Add(Tuple.Create(CommandType.STEP, pos));
                }
            }
        }
        /// <summary>
        /// Appends a new wait after a step or on an empty program; otherwise it merges with the
        /// last entry when the list is valid.
        /// </summary>
        public void AddWaitToProgram()
        {
            if (NeedValidation) { VerifyProgram(); }
            if (string.IsNullOrEmpty(StepProgram) || commandList.Last().Item1 == CommandType.STEP)
            {
                AddToProgram("WAIT " + StepDelay.ToString());
                if (ValidProgram) { commandList.Add(Tuple.Create(CommandType.WAIT, StepDelay)); }
            } else
            {
                if (ValidProgram)
                {
                    // The merged value is the old entry's number plus StepDelay: "WAIT 100" with
                    // StepDelay 50 becomes "WAIT 150". RemoveLastLine also drops the old list
                    // entry, so the new entry replaces it.
                    uint p = commandList.Last().Item2;
                    RemoveLastLine();
                    AddToProgram("WAIT " + (StepDelay + p).ToString());
                    commandList.Add(Tuple.Create(CommandType.WAIT, StepDelay + p));
                } else //Not valid, no wait to merge with
                {
                    AddToProgram("WAIT " + StepDelay.ToString());
                }
            }
        }

        /// <summary>
        /// Clears the text and the list together, so the next Add starts from an empty, consistent
        /// state.
        /// </summary>
        public void ClearProgram()
        {
            StepProgram = "";
            commandList.Clear();
        }

        public void RunSteps()
        {
            // When validation is not flagged and the last check passed, the cached commandList runs
            // as it is.
            if ((NeedValidation || !ValidProgram) && !VerifyProgram())
            {
                // A failed check highlights the first bad line, tells the user, and runs nothing.
                HighlightSyntaxError();
                MessageBox.Show("Invalid Step Program!", "Error in Stepping", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // Settings are written to every connected wheel, even one not selected for stepping.
            if(wheel1.IsConnected) {wheel1.WriteBasicSettings();}
            if(wheel2.IsConnected) {wheel2.WriteBasicSettings();}
            Func<int, bool> stepFunc;
            // Both wheels use the single combined command; a wheel that is disconnected or not
            // enabled drops out, and if neither is left, the method returns without running
            // anything or telling the user.
            if (wheel1.IsConnected && IsWheel1Step && wheel2.IsConnected && IsWheel2Step)
            {
                stepFunc = (int i) => { 
                    var res = FilterWheel.StepBothWheelsToIndex(i, COM);
                    // Positions are read back only after a successful combined step.
                    if (res && _enableUpdateOnStep)
                    {
                        wheel1.UpdateFilterWheelPosition(true);
                        wheel2.UpdateFilterWheelPosition(true);
                    }
                    return res;
                };
            } else if (wheel1.IsConnected && IsWheel1Step)
            {
                stepFunc = (int i) => { return wheel1.StepFilterWheelToIndex(i, _enableUpdateOnStep); };
            }
            else if(wheel2.IsConnected && IsWheel2Step)
            {
                stepFunc = (int i) => { return wheel2.StepFilterWheelToIndex(i, _enableUpdateOnStep); };
            } else
            {
                return;
            }

            // The loop runs off the UI thread; IsStepping is cleared on every exit path: stop
            // request, failed step, or normal end.
            var thread = new Thread(() =>
            {
                StopStepping = false;
                IsStepping = true;
                Stopwatch sw = new Stopwatch();
                // Commands run in order, once per repeat; WHITESPACE and ERROR entries do nothing
                // here.
                for (int i=0; i<Repeats; i++)
                {
                    foreach (Tuple<CommandType, uint> cmd in commandList)
                    {
                        if(StopStepping)
                        {
                            IsStepping = false;
                            return;
                        }
                        if (cmd.Item1 == CommandType.STEP)
                        {
                            // The stopwatch starts when a step begins, so the next WAIT includes
                            // the step's own duration.
                            sw.Start();
                            // A failed step ends the whole run at once, without the final position
                            // update.
                            if (!stepFunc((int)cmd.Item2))
                            {
                                IsStepping = false;
                                return;
                            }
                        }
                        else if (cmd.Item1 == CommandType.WAIT)
                        {
                            sw.Stop();
                            // Sleeps only for the time left since the step started: with WAIT 100
                            // and a 30 ms step, it sleeps 70 ms, and with a 120 ms step, it sleeps
                            // 0. A WAIT with no step before it sleeps its full value.
                            Thread.Sleep((int)Math.Max(0, cmd.Item2 - sw.ElapsedMilliseconds));
                            sw.Reset();
                        }
                    }
                }
                // When per-step updates are off, positions are read once after the last repeat; a
                // stopped or failed run skips this read.
                if(!_enableUpdateOnStep)
                {//Just one update at the end
                    if(wheel1.IsConnected) {wheel1.UpdateFilterWheelPosition(false);}
                    if(wheel2.IsConnected) {wheel2.UpdateFilterWheelPosition(false);}
                }
                IsStepping = false;
            });
            thread.Priority = ThreadPriority.Highest;
            thread.Start();
        }

        /// <summary>
        /// Lines are joined with Environment.NewLine; a blank line at the start leaves the text
        /// empty, so the next line replaces it and leading blank lines are dropped. A missing file
        /// leaves the text unchanged.
        /// </summary>
        public void LoadProgram(string filename)
        {
                if(File.Exists(filename))
                {
                    string[] lines = System.IO.File.ReadAllLines(filename);
                    StepProgram = "";
                    foreach(string line in lines)
                    {
                        if(StepProgram == "")
                        {
                            StepProgram = line;
                        } else
                        {
                            StepProgram += Environment.NewLine + line;
                        }
                    }
                }
            // Set even if the file is missing, so the next edit or run parses the text again.
            NeedValidation = true; //Have to sanitize entered strings!
        }
        public void SaveProgram(string filename)
        {
            // Writes the text exactly as it is, creating or overwriting the file.
            StreamWriter sw = new StreamWriter(filename);
            sw.Write(StepProgram);
            sw.Close();
        }
        /// <summary>
        /// Sets every WAIT to StepDelay in both the list and the text. The lines are joined again
        /// with the '\n' they were split on, and the text is parsed again on next use.
        /// </summary>
        public void ChangeDelays()
        {
            // Same check as RunSteps, so the list can be trusted to line up with the text lines
            // before it is rewritten.
            if ((NeedValidation || !ValidProgram) && !VerifyProgram())
            {
                HighlightSyntaxError();
                MessageBox.Show("Invalid Step Program!", "Error in Stepping", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            string[] lines = StepProgram?.Split('\n') ?? new string[0];
            // Only lines whose entry is WAIT are rewritten; STEP and blank lines keep their exact
            // text.
            for (int i=0; i<Math.Min(lines.Length, commandList.Count); i++)
            {
                if(commandList[i].Item1 == CommandType.WAIT)
                {
                    commandList[i] = Tuple.Create(CommandType.WAIT, StepDelay);
                    // A line keeps the '\r' it carries from the split, so CRLF text stays CRLF.
                    lines[i] = "WAIT " + StepDelay.ToString() + (lines[i].EndsWith("\r") ? "\r" : "");
                }
            }
            // The text is rebuilt through the property, so the editor gets one change event per
            // appended line.
            StepProgram = "";
            for (int i = 0; i < lines.Length; i++)
            {
                StepProgram += (i > 0 ? "\n" : "") + lines[i];
            }
            // The text is flagged for parsing again, even though the list was already updated.
            NeedValidation = true;
        }
    }

}
