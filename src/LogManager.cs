/*
 * Writes tagged, indented, colored lines to the console and times named tasks. Start prints a
 * BEGIN line, starts a Stopwatch keyed by task name and raises the shared indent; Stop or Fail
 * lower it again, print the elapsed time and remove the timer, so they must follow a matching
 * Start. Messages written in between land one level deeper. Most text passes through WriteText,
 * which colors spans enclosed in marker characters. Quiet silences every writer except Error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SP.Fenvevan.Core
{
    /// <summary>
    /// Class to handle log manager
    /// </summary>
    public class LogManager
    {
        /// <summary>
        /// Timers by task name; an entry lives from Start until Stop, Fail or Skip for the same
        /// name.
        /// </summary>
        static Dictionary<string, Stopwatch> _timers = new Dictionary<string, Stopwatch>();
        /// <summary>
        /// Is debugging enabled
        /// </summary>
        public static Boolean DebugLogging = false;
        /// <summary>
        /// Quiet setting
        /// </summary>
        public static Boolean Quiet { get; set; }

        /// <summary>
        /// Indent value
        /// </summary>
        public static int indent = 1;

        /// <summary>
        /// Start a process
        /// </summary>
        /// <param name="TaskName"></param>
        public static void Start(string TaskName)
        {
            if (Quiet) return;
            // A repeated name keeps its existing stopwatch, so its elapsed time counts from the
            // first Start and the first Stop removes it.
            if (!_timers.ContainsKey(TaskName))
            {
                _timers[TaskName] = new Stopwatch();
                _timers[TaskName].Start();
            }

            ConsoleColor fx = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write("[BEGIN  ]");
            Console.ForegroundColor = fx;
            Console.Write(new string(' ', indent));
            WriteText(TaskName);

            // Raised after the BEGIN line so only messages inside the task are indented deeper;
            // for example, at indent 1 the BEGIN line gets one space and inner lines get two.
            indent++;
        }
        /// <summary>
        /// Write information line
        /// </summary>
        /// <param name="Text"></param>
        public static void Info(string Text)
        {
            if (Quiet) return;
            ConsoleColor fx = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.Write("[INFO   ]");
            // The prior color is restored before WriteText, so unmarked text in INFO lines keeps
            // the console's color.
            Console.ForegroundColor = fx;
            Console.Write(new string(' ', indent));
            WriteText(Text);

        }
        /// <summary>
        /// Debug information line
        /// </summary>
        /// <param name="Text"></param>
        public static void Debug(string Text)
        {
            if (Quiet) return;
            ConsoleColor fx = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.Write("[DEBUG  ]");
            Console.Write(new string(' ', indent));
            WriteText(Text);
            // Unlike Info, the color is restored only after WriteText, which captures Gray on
            // entry, so unmarked debug text prints gray.
            Console.ForegroundColor = fx;

        }
        /// <summary>
        /// Just writes a line with indentation, no stamp
        /// </summary>
        /// <param name="Text"></param>
        public static void WriteLine(string Text)
        {
            if (Quiet) return;
            Console.Write(new string(' ', indent));
            WriteText(Text);
        }

        /// <summary>
        /// Write error line
        /// </summary>
        /// <param name="Text"></param>
        public static void Error(string Text)
        {
            // Error has no Quiet check, so errors still print in quiet mode; WriteText captures
            // red on entry, so the whole message except marked spans is red.
            ConsoleColor fx = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine();
            Console.WriteLine("***************************");
            Console.WriteLine();
            Console.Write("[ERROR  ]");
            Console.Write(new string(' ', indent));
            WriteText(Text);
            Console.ForegroundColor = fx;
        }
        /// <summary>
        /// Write a header block
        /// </summary>
        /// <param name="Text"></param>
        public static void WriteHeader(string Text)
        {
            if (Quiet) return;
            Console.WriteLine();
            ConsoleColor fx = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("/*");
            Console.Write(" * ");
            WriteText(Text);
            Console.WriteLine(" */");
            Console.ForegroundColor = ConsoleColor.White;
            // The text is written a second time, below the box, in white.
            WriteText(Text);
            Console.ForegroundColor = fx;
            Console.WriteLine();
        }
        /// <summary>
        /// Indicate that the process was stopped
        /// </summary>
        /// <param name="TaskName"></param>
        public static void Stop(string TaskName)
        {
            if (Quiet) return;
            // Lowering first puts the DONE line at the same indent as its BEGIN line.
            indent--;
            ConsoleColor fx = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Green;
            Console.Write("[DONE   ]");
            Console.ForegroundColor = fx;
            Console.ForegroundColor = ConsoleColor.DarkGray;

            // Without a timer for this name, the line shows only the tag, with no name or time.
            if (_timers.ContainsKey(TaskName))
            {
                Console.Write(new string(' ', indent));
                Console.Write(TaskName);
                _timers[TaskName].Stop();
                // Elapsed uses TimeSpan's default format, hours:minutes:seconds with fractional
                // seconds.
                Console.Write(" [" + _timers[TaskName].Elapsed.ToString() + "]");
                _timers.Remove(TaskName);

            }
            Console.ForegroundColor = fx;
            Console.WriteLine();
        }

        /// <summary>
        /// Indicate that a process has failed
        /// </summary>
        /// <param name="TaskName"></param>
        public static void Fail(string TaskName)
        {
            if (Quiet) return;
            // Same indent and timer handling as Stop, differing only in tag and color.
            indent--;
            ConsoleColor fx = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.Write("[FAIL   ]");
            Console.ForegroundColor = fx;
            Console.ForegroundColor = ConsoleColor.DarkGray;

            if (_timers.ContainsKey(TaskName))
            {
                Console.Write(new string(' ', indent));
                Console.Write(TaskName);
                _timers[TaskName].Stop();
                Console.Write(" [" + _timers[TaskName].Elapsed.ToString() + "]");
                _timers.Remove(TaskName);

            }
            Console.ForegroundColor = fx;
            Console.WriteLine();
        }

        /// <summary>
        /// Indicate that a process was skipped
        /// </summary>
        /// <param name="TaskName"></param>
        public static void Skip(string TaskName)
        {
            // Unlike Stop and Fail, Skip leaves the indent unchanged.
            if (Quiet) return;
            ConsoleColor fx = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.Write("[SKIPPED]");
            Console.ForegroundColor = fx;
            Console.ForegroundColor = ConsoleColor.DarkGray;

            if (_timers.ContainsKey(TaskName))
            {
                Console.Write(new string(' ', indent));
                Console.Write(TaskName);
                _timers[TaskName].Stop();
                Console.Write(" [" + _timers[TaskName].Elapsed.ToString() + "]");
                _timers.Remove(TaskName);

            }
            Console.ForegroundColor = fx;
            Console.WriteLine();
        }
        /// <summary>
        /// Method to write text to the console
        /// </summary>
        /// <param name="Text"></param>
        /// <param name="Linebreak"></param>
        static void WriteText(String Text, Boolean Linebreak = true)
        {
            // Captured so unmarked spans print in the color current on entry and the console is
            // restored at the end.
            ConsoleColor fx = Console.ForegroundColor;

            List<String> Lines = new List<string>();
            String curLine = "";
            char? Highlight = null;

            // Splits Text into segments at the marker characters: quote, asterisk, (char)171 and
            // backtick. A marker opens a span that closes only at the same character, so other
            // markers inside a span are kept as text. Text must not be null, since Text.Length is
            // read.
            for (int i = 0; i != Text.Length; i++)
            {
                if ((Highlight != null && Highlight == Text[i]) || (Highlight == null && (Text[i] == '\'' || Text[i]=='*' || Text[i]==(char)171 || Text[i]=='`') ))
                {
                    if (Highlight != null)
                    {
                        String color = "{$highlight}";
                        if (Highlight == '*')
                            color = "{$em}";
                        if (Highlight == (char)171)
                            color = "{$yello}";
                        if (Highlight == '`')
                            color = "{$green}";
                        // The closed span gets a tag naming its color, which the write loop strips
                        // again.
                        Lines.Add(color + curLine);
                        curLine = "";
                        Highlight = null;
                    }
                    else
                    {
                        // The plain text before a marker is stored even when empty, which then
                        // writes nothing.
                        Lines.Add(curLine);
                        curLine = "";
                        Highlight = Text[i];
                    }
                }
                else
                    curLine += Text[i];

            }

            // Trailing text, including a span left unclosed, is added untagged and so prints in
            // the entry color; the opening marker itself is dropped.
            if (curLine != "")
                Lines.Add(curLine);

            // Write out array
            for (int i = 0; i != Lines.Count; i++)
            {
                // For example, "Copy 'a.js' now" gives segments "Copy ", "{$highlight}a.js" and "
                // now", printed in the entry color, magenta, and the entry color.
                string line = Lines[i];
                if (Lines[i].StartsWith("{$highlight}"))
                {
                    Console.ForegroundColor = ConsoleColor.Magenta;
                    // Substring lengths match the tag lengths: 12 for {$highlight}, 5 for {$em}, 8
                    // for {$yello} and {$green}; plain text that itself begins with one of these
                    // tags is colored the same way.
                    line = line.Substring(12);
                }
                else if (Lines[i].StartsWith("{$em}"))
                {
                    Console.ForegroundColor = ConsoleColor.Cyan;
                    line = line.Substring(5);
                }
                else if (Lines[i].StartsWith("{$yello}"))
                {
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    line = line.Substring(8);
                }
                else if (Lines[i].StartsWith("{$green}"))
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    line = line.Substring(8);
                }
                else
                {
                    // Plain segments reset to the entry color, undoing the previous span's color.
                    Console.ForegroundColor = fx;
                }
                Console.Write(line);
            }
            // Every caller here uses the default, ending the line.
            if (Linebreak)
                Console.WriteLine();
            Console.ForegroundColor = fx;


        }
    }

}
