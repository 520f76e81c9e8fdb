/*
 * Runs the built linter under mono against notebooks written into a temporary folder, then checks
 * its exit code, its console text and the per-notebook logs it writes to an out folder. Each test
 * writes its inputs with Write, launches the tool with Run, and reads results through Section,
 * which cuts one tool's block out of a log; Counts, LinesOf and PythonMessages parse those pieces.
 * xUnit makes a new instance for each test, so each test gets its own folder, made in the
 * constructor and removed in Dispose. Expected line numbers count from the notebook file's first
 * line, header included.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NotebookLinter.Tests
{
    // Starts the built NotebookLinter.exe with mono, as its users do, on notebooks written to a temporary folder.
    public class LintTests : IDisposable
    {
        /// <summary>
        /// Resolved from the test output folder by climbing four levels, so it only works while the
        /// linter project sits beside this test project and has been built in Debug for net48.
        /// </summary>
        static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../NotebookLinter/bin/Debug/net48/NotebookLinter.exe"));
        /// <summary>
        /// A random name per instance keeps tests that run at the same time from sharing files.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string In => Path.Combine(dir, "in");
        string Out => Path.Combine(dir, "out");

        public LintTests()
        {
            // Only the input folder is made here; tests expect the linter to create the out folder
            // itself.
            Directory.CreateDirectory(In);
        }

        public void Dispose()
        {
            // Recursive, so the logs written under out are removed with the inputs.
            Directory.Delete(dir, true);
        }

        void Write(string name, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(In, name), lines);
        }

        (int code, string output) Run(string input, params string[] args)
        {
            // Each argument is wrapped in quotes, so paths with spaces such as "first notebook.py"
            // reach the tool as one argument.
            var info = new ProcessStartInfo("mono", $"\"{Exe}\" " + string.Join(" ", args.Select(a => $"\"{a}\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(info))
            {
                // Closing stdin after writing means a prompt for input sees end of stream instead
                // of waiting for ever.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Standard output is read to the end before WaitForExit, so a full pipe buffer
                // cannot block the child while the test waits for it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        // The part of OUT/<name>_Log.txt that follows the header of the given tool.
        string Section(string name, string tool)
        {
            string log = File.ReadAllText(Path.Combine(Out, name + "_Log.txt"));
            string header = $"Below are the {tool} warnings detected *********************";
            int start = log.IndexOf(header);
            // Passing the whole log as the message shows what was written when the header is
            // absent.
            Assert.True(start >= 0, log);
            string rest = log.Substring(start + header.Length);
            // A section ends where the next asterisk banner starts on a new line; the last section
            // runs to the end of the file.
            int end = rest.IndexOf("\n*********************");
            return end < 0 ? rest : rest.Substring(0, end);
        }

        // The Scala, Python and Spark SQL warning counts that the console gives for a notebook.
        string Counts(string output, string name)
        {
            Match m = Regex.Match(output, $"Process completed for {name}\\s+Scala Warnings found:(\\d+)\\s+"
                + "Python Warnings found:(\\d+)\\s+Spark SQL Warnings found:(\\d+)");
            // With no match the groups are empty and the result is two spaces, which fails any
            // expected count.
            return $"{m.Groups[1]} {m.Groups[2]} {m.Groups[3]}";
        }

        // The line numbers, joined by commas, that a section of the log gives in group 1 of the pattern.
        string LinesOf(string section, string pattern)
        {
            return string.Join(",", Regex.Matches(section, pattern).Cast<Match>().Select(m => m.Groups[1]));
        }

        JArray PythonMessages(string name)
        {
            return JArray.Parse(Section(name, "python"));
        }

        [Fact]
        public void LintsEachNotebookOfTheFolder()
        {
            Write("first notebook.py", "# Databricks notebook source", "print(1)");
            Write("query.sql", "-- Databricks notebook source", "SELECT 1", "-- COMMAND ----------", "-- MAGIC %python", "-- MAGIC import sys");
            Write("readme.txt", "import os");

            var (code, output) = Run("", In, Out);

            Assert.Equal(1, code);
            Assert.Contains("Process completed for first_notebook", output);
            Assert.Contains("Process completed for query", output);
            Assert.Equal(new[] { "first notebook_Log.txt", "query_Log.txt" },
                Directory.GetFileSystemEntries(Out).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(5, PythonMessages("query").Single(m => (string)m["symbol"] == "unused-import")["line"]);
        }

        [Fact]
        public void PythonLogGivesNotebookLines()
        {
            Write("job.py", "# Databricks notebook source", "", "import os");

            var (_, output) = Run("", In, Out);

            JArray messages = PythonMessages("job");
            Assert.Equal("unused-import 3", string.Join(",", messages.Select(m => $"{m["symbol"]} {m["line"]}")));
            // The Python count on the console must equal the number of JSON messages in the log.
            Assert.Equal($"0 {messages.Count} 0", Counts(output, "job"));
        }

        [Fact]
        public void SplitsCellsByMagicAndCommand()
        {
            Write("cells.py",
                "import os",
                "# Databricks notebook source",
                "# MAGIC %md",
                "# MAGIC import json",
                "# COMMAND ----------",
                "# DBTITLE 1,Imports",
                "import sys",
                "# MAGIC %sql",
                "# MAGIC SELECT 1",
                "# COMMAND ----------",
                "import re");
            Write("magic.sql", "-- Databricks notebook source", "-- MAGIC %python", "-- MAGIC import os", "-- MAGIC", "-- MAGIC import sys");

            Run("", In, Out);

            Assert.Equal("7,11", string.Join(",", PythonMessages("cells").Select(m => m["line"])));
            Assert.Equal("3,5", string.Join(",", PythonMessages("magic").Select(m => m["line"])));
        }

        [Fact]
        public void SqlLogGivesNotebookLines()
        {
            Write("query.sql", "-- Databricks notebook source", "SELECT * FROM sales", "SELECT id FROM sales", "SELECT id FROM sales ORDER BY 1");
            Write("job.py", "# Databricks notebook source", "# MAGIC %sql", "# MAGIC select * from t");

            var (_, output) = Run("", In, Out);

            Assert.Equal("2,4", LinesOf(Section("query", "sql"), @"Line (\d+): Warning:"));
            Assert.Equal("0 0 2", Counts(output, "query"));
            Assert.Equal("3", LinesOf(Section("job", "sql"), @"Line (\d+): Warning:"));
            Assert.Equal("0 0 1", Counts(output, "job"));
        }

        [Fact]
        public void ScalaLogGivesNotebookLines()
        {
            Write("app.scala", "// Databricks notebook source", "var x = 1", "val y = 2", "println(x + y)");
            Write("job.py", "# Databricks notebook source", "# MAGIC %scala", "# MAGIC var z = 0");

            var (_, output) = Run("", In, Out);

            Assert.Equal("2,4", LinesOf(Section("app", "scala"), "<error line=\"(\\d+)\""));
            Assert.Equal("2 0 0", Counts(output, "app"));
            Assert.Equal("3", LinesOf(Section("job", "scala"), "<error line=\"(\\d+)\""));
            Assert.Equal("1 0 0", Counts(output, "job"));
        }

        [Fact]
        public void AsksForTheFoldersWithoutTwoArguments()
        {
            Write("job.py", "# Databricks notebook source", "print(1)");

            // With one argument the tool must ask for both folders; they are fed on stdin, each
            // ending in a newline.
            var (_, output) = Run(In + "\n" + Out + "\n", In);

            Assert.Contains("Please provide 2 inputs", output);
            Assert.Contains("Process completed for job", output);
        }

        [Fact]
        public void ReportsAFolderWithNothingToLint()
        {
            Write("notes.txt", "import os");
            // Exit code 1 and this exact console text when the folder has no .sql, .py or .scala
            // file.
            Assert.Equal((1, "No supported file found (.sql, .py, .scala)\n"), Run("", In, Out));

            // A folder that does not exist gives exit code 2 and a message naming it.
            var (code, output) = Run("", Path.Combine(dir, "missing"), Out);
            Assert.Equal(2, code);
            Assert.Contains("missing", output);
        }
    }
}
