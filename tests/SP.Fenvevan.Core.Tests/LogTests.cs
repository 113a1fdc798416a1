/*
 * Tests the console output of LogManager and LogBlock by pointing Console.Out at a StringWriter.
 * Each line is a tag padded inside brackets, then spaces for the current depth, then the text.
 * Quiet, DebugLogging and the depth are static state shared by every test, so Capture resets the
 * flags after each run.
 */
using System;
using System.IO;
using Xunit;

namespace SP.Fenvevan.Core.Tests
{
    public class LogTests
    {
        /// <summary>
        /// The finally puts the real console back and clears Quiet and DebugLogging even if the
        /// action throws, so no later test inherits them. Empty lines are dropped from the result.
        /// </summary>
        static string[] Capture(Action log)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try { log(); }
            finally { Console.SetOut(console); LogManager.Quiet = false; LogManager.DebugLogging = false; }
            return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void LogBlock_prints_begin_and_done_at_one_depth_with_its_lines_one_deeper()
        {
            var lines = Capture(() => { using (var block = new LogBlock("Deploy")) block.Info("step"); });
            int depth = LogManager.indent;
            Assert.Equal("[BEGIN  ]" + new string(' ', depth) + "Deploy", lines[0]);
            Assert.Equal("[INFO   ]" + new string(' ', depth + 1) + "step", lines[1]);
            Assert.StartsWith("[DONE   ]" + new string(' ', depth) + "Deploy [", lines[2]);
        }

        [Fact]
        public void LogBlock_ends_FAIL_on_an_error()
        {
            var lines = string.Join("\n", Capture(() => { using (var block = new LogBlock("Deploy")) block.Error(new InvalidOperationException("boom")); }));
            Assert.Contains("boom", lines);
            Assert.Contains("[FAIL   ] Deploy [", lines);
            Assert.DoesNotContain("[DONE", lines);
        }

        [Fact]
        public void Quiet_prints_only_errors_and_a_debug_block_prints_only_with_DebugLogging()
        {
            // The predicate filters out a line of asterisks, so the error may come with such a
            // line. With Quiet set, the block's BEGIN, INFO and DONE lines vanish.
            Assert.Equal("[ERROR  ] bad", Assert.Single(Capture(() =>
            {
                LogManager.Quiet = true;
                using (var block = new LogBlock("Deploy")) block.Info("step");
                LogManager.Error("bad");
            }), l => l != "***************************"));
            Assert.Empty(Capture(() => { using (var block = new LogBlock("Debug", true)) block.Info("step"); }));
            // With DebugLogging on, a debug block prints its BEGIN, its INFO line and its DONE,
            // which makes three lines.
            Assert.Equal(3, Capture(() => { LogManager.DebugLogging = true; using (var block = new LogBlock("Debug", true)) block.Info("step"); }).Length);
        }

        [Fact]
        public void Highlight_marks_are_taken_out_of_the_text()
        {
            // Single quotes, stars, backticks and the « marks are stripped from the printed text.
            Assert.Equal(new[] { "[INFO   ] a b c d e" }, Capture(() => LogManager.Info("a 'b' *c* `d` \u00abe\u00ab")));
        }
    }
}
