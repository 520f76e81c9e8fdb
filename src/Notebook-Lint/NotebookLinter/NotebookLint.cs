/*
 * Splits a notebook source file into separate SQL, Python and Scala files, runs an external
 * checker on each, and tallies and merges what they report. Lint drives the whole path. It fills
 * three line-aligned buffers from the notebook, writes them into a per-notebook folder, and calls
 * the Scala, Python and SQL runners in turn. It then counts the findings in their logs and
 * concatenates those logs into one file beside the folder before deleting the folder. The runners
 * and helpers communicate only through files in that folder, which each helper finds by matching
 * substrings of their paths. Counters and FileStatus are instance state, so one instance
 * accumulates totals across successive Lint calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Text;
using System.Threading;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace NotebookLinter
{
    public class NotebookLint
    {
        #region [GlobalVariable]
        /// <summary>
        /// Running totals across every Lint call on this instance; each call adds its per-notebook
        /// counts near its end.
        /// </summary>
        public int ScalaCounter = 0;
        public int PythonCounter = 0;
        public int CloudSqlCounter = 0;
        /// <summary>
        /// Per-notebook counts, zeroed at the start of CountErrorsAndWarning and added into the
        /// running totals once the logs have been counted.
        /// </summary>
        public int tempScalaCounter = 0;
        public int tempPythonCounter = 0;
        public int tempCloudSqlCounter = 0;
        /// <summary>
        /// Text naming the current stage, overwritten as each step starts and set to "Completed"
        /// only when Lint reaches its end without an exception.
        /// </summary>
        public string FileStatus = "";
        /// <summary>
        /// Ends in "/", so the Java runtime, bundled Python, checker configs and SQL checker can
        /// all be named by simple concatenation.
        /// </summary>
        string path = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "/";// Path of Dependent files needed to lint the file.
        #endregion

        #region [Linting pipeline]

        #region [Scala Tool]
        /// <summary>
        /// Runs the bundled Java against the style jar with its XML config; the tool writes its own
        /// XML report to &lt;fileName&gt;_scalaLog.xml, which CountErrorsAndWarning parses and
        /// GetAggregates later merges. WaitForExit blocks until the tool ends, so the report exists
        /// before counting begins.
        /// </summary>
        private void RunScalaTool(string filePath, string outputFolderPath, string fileName)
        {
            FileStatus = "Analyzing Scala code";
            string ScalaStylejar = $"{path}ScalaStyle/scalastyle_2.12-1.0.0-batch.jar";
            string javaExePath = $"{path}java/bin/java.exe";
            string ConfigPath = $"{path}ScalaStyle/scalastyle_config.xml";
            string xmlResultFilePath = outputFolderPath + fileName + "_scalaLog.xml";

            var procStartInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                FileName = javaExePath,
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                Arguments = $"-jar \"{ScalaStylejar}\" \"{filePath}\" -c \"{ConfigPath}\" -v true --xmlOutput \"{xmlResultFilePath}\"",
            };

            // A failure to start the process is printed and swallowed, so Lint goes on to the next
            // tool with no Scala log in the folder.
            try
            {
                Process process = Process.Start(procStartInfo);
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                Console.Write(ex.InnerException);
            }
        }

        #endregion

        #region [Python Tool]
        /// <summary>
        /// Runs pylint through the bundled interpreter with JSON output and no score, reading its
        /// report from standard output rather than a file, then writes the adjusted JSON to
        /// &lt;fileName&gt;_pythonLog.txt.
        /// </summary>
        private void RunPythonTool(string filePath, string outputFolderPath, string fileName)
        {
            FileStatus = "Analyzing Python code";
            string configPath = $"{path}PyLint/RCFileUpdated.txt";
            string logPath = outputFolderPath + fileName + "_pythonLog.txt";
            string pyPath = path + "Python/python";
            string result = "";
            var procStartInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                FileName = pyPath,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "-m pylint \"" + filePath + "\" --rcfile=\"" + configPath + "\" --output-format=json --score=n --reports=yes",
                RedirectStandardOutput = true,
            };

            try
            {
                using (Process process = Process.Start(procStartInfo))
                {
                    using (StreamReader streamOutput = process.StandardOutput)
                    {
                        // ReadToEnd returns only when pylint closes its output, so the whole
                        // report is in hand before it is parsed.
                        result = streamOutput.ReadToEnd();

                        #region [Shift Pylint results back past the main() header]
                        // The python code is wrapped in a main function with a 4 line header, this part shifts the line numbers back and drops results on the header
                        List<PyLintResult> PyLintReportList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<PyLintResult>>(result);

                        PyLintReportList = PyLintReportList.Select(c => { c.line = c.line - 4; return c; }).ToList();
                        PyLintReportList.RemoveAll(s => s.line < 1);
                        result = Newtonsoft.Json.JsonConvert.SerializeObject(PyLintReportList, Newtonsoft.Json.Formatting.Indented);
                        #endregion
                    }

                    // StreamWriter overwrites any earlier log of the same name, and what it writes
                    // is the filtered, re-indented report rather than pylint's raw output.
                    using (StreamWriter writer = new StreamWriter(logPath))
                    {
                        writer.Write(result.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.InnerException);
            }
        }
        #endregion


        #region [SparkSQL Tool]
        /// <summary>
        /// Runs the SQL checker with the SQL file and its config as arguments and stores its
        /// standard output verbatim in &lt;fileName&gt;_CloudSQLLog.txt. After lower-casing,
        /// "cloudsqllog" in that name is what CountErrorsAndWarning looks for and "sqllog" is what
        /// GetAggregates looks for.
        /// </summary>
        private void RunSparkSQLTool(string FilePath, string outputFolderPath, string fileName)
        {
            FileStatus = "Analyzing SQL code";
            string jsonPath = path + "CloudSQLCodeCheck/CloudCodeCheck.config";
            string logPath = outputFolderPath + fileName + "_CloudSQLLog.txt";
            string EXEFilePath = path + "CloudSQLCodeCheck/CloudCodeCheck.exe";


            string result = "";
            var procStartInfo = new ProcessStartInfo
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                FileName = EXEFilePath,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = $"\"{FilePath}\" \"{jsonPath}\"",
                RedirectStandardOutput = true,
            };

            // As with the other runners, exceptions are printed and not rethrown.
            try
            {
                using (Process process = Process.Start(procStartInfo))
                {
                    using (StreamReader streamOutput = process.StandardOutput)
                    {
                        result = streamOutput.ReadToEnd();
                    }

                    using (StreamWriter writer = new StreamWriter(logPath))
                    {
                        writer.Write(result.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Write(ex.InnerException);
            }
        }
        #endregion            

        #region [Supporting Functions]

        private void DeleteFile(string FilePath)
        {
            if (System.IO.File.Exists(FilePath))
            {
                System.IO.File.Delete(FilePath);
            }
        }

        /// <summary>
        /// Concatenates every tool log in the folder into one file and deletes each log once
        /// copied, so it must run after CountErrorsAndWarning, which reads those logs.
        /// </summary>
        private void GetAggregates(string FolderPath)
        {

            FileStatus = "Combining result";
            // FolderPath ends in "/", so dropping the last character and adding a suffix places
            // the merged file next to the folder: "out/report/" gives "out/report_Log.txt". That
            // location keeps it out of the recursive delete that ends Lint.
            string UnifiedFile = FolderPath.Substring(0, FolderPath.Length - 1) + "_Log.txt";
            string[] filePaths = Directory.GetFiles(FolderPath);
            // File.Create truncates an existing merged log, so linting the same notebook again
            // replaces its earlier result instead of appending.
            using (FileStream fs = File.Create(UnifiedFile))
            {
                foreach (string file in filePaths)
                {
                    // Matching is on the lower-cased full path; "cloudsqllog" contains "sqllog",
                    // so the SQL log is picked up, while the _sql.txt, _py.txt and .scala inputs
                    // are not.
                    if (file.ToLower().Contains("pythonlog") || file.ToLower().Contains("scalalog") || file.ToLower().Contains("sqllog"))
                    {
                        using (FileStream fp = File.OpenRead(file))
                        {
                            string header = "";
                            if (file.ToLower().Contains("pythonlog"))
                            {
                                header = "\n********************* Below are the python warnings detected *********************" + System.Environment.NewLine;
                            }
                            else if (file.ToLower().Contains("scalalog"))
                            {
                                header = "\n********************* Below are the scala warnings detected *********************" + System.Environment.NewLine;
                            }
                            else if (file.ToLower().Contains("sqllog"))
                            {
                                header = "\n********************* Below are the sql warnings detected *********************" + System.Environment.NewLine;
                            }
                            // GetBytes encodes only the header text without a byte-order mark, so
                            // each section is just the header followed by the copied log bytes.
                            byte[] bytes = new UTF8Encoding(true).GetBytes(header);
                            fs.Write(bytes, 0, bytes.Length);
                            fp.CopyTo(fs);
                        }
                        // Removing each log right after copying leaves only the temporary inputs
                        // for Lint's final folder delete.
                        DeleteFile(file);
                    }
                }
            }
        }

        private void CountErrorsAndWarning(string FolderPath)
        {
            FileStatus = "Counting Errors and Warnings";
            // Zeroing here makes the temp counters describe only the current notebook.
            tempCloudSqlCounter = tempPythonCounter = tempScalaCounter = 0;

            string[] filePaths = Directory.GetFiles(FolderPath);
            foreach (string file in filePaths)
            {
                if (file.ToLower().Contains("scalalog"))
                {
                    XDocument doc = XDocument.Load(file);
                    // A report with no child elements leaves the Scala count unchanged; otherwise
                    // only error elements under the first file element are counted, and the folder
                    // holds a single Scala input.
                    if (doc.Root.Elements().Any())
                    {
                        tempScalaCounter += doc.Root.Element("file").Elements("error").Count();
                    }
                }
                else if (file.ToLower().Contains("pythonlog"))
                {
                    using (StreamReader sr = File.OpenText(file))
                    {
                        var json = sr.ReadToEnd();
                        // The log holds the filtered array written by RunPythonTool, so each
                        // element is one message that fell on a notebook line; a null result adds
                        // nothing.
                        JArray messages = Newtonsoft.Json.JsonConvert.DeserializeObject<JArray>(json);
                        if(messages!=null)
                        tempPythonCounter+=messages.Count;
                    }
                }
                else if (file.ToLower().Contains("cloudsqllog"))
                {
                    using (StreamReader reader = new StreamReader(file))
                    {
                        while (!reader.EndOfStream)
                        {
                            // Each line is split on single spaces and the count of the exact token
                            // "Warning:" is added: "Warning: a Warning: b" adds 2, while
                            // "warning:" or "Warning:x" add 0. GroupBy yields unique keys, so
                            // SingleOrDefault finds at most one entry.
                            var wordsGrped = reader.ReadLine().Split(' ').GroupBy(s => s).Select(g => new { Word = g.Key, Count = g.Count() });
                            var item = wordsGrped.SingleOrDefault(c => c.Word == "Warning:");
                            tempCloudSqlCounter += item == null ? 0 : item.Count;
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Lints one notebook: extracts its code per language, runs the three tools, adds the
        /// per-file counts to the totals, prints them and removes the working folder. Cancellation
        /// is checked only before extraction and again before the tools run, so a tool that has
        /// started is not interrupted.
        /// </summary>
        public void Lint(FileInfo flInfo, string outputFolderPath, CancellationToken token)
        {
            try
            {
                if (token.IsCancellationRequested)
                {
                    token.ThrowIfCancellationRequested();
                }

                #region [Preparing files to feed to tools]

                string fileName, sqlFile, pyFile, scalaFile = "";
                // A line containing this, a COMMAND separator or the notebook source header starts
                // extraction; every line above the first such line, and that line itself, yields
                // no code.
                string acceptedMagic = "%run /Tools/ApplicationInsightsSetup";
                int isSourceStarted = 0;
                // The file's own extension, without the dot, is the language given to lines
                // outside any magic cell.
                string ext = flInfo.Extension.Replace(".", "");
                StringBuilder sqlCode = new StringBuilder();
                StringBuilder pythonCode = new StringBuilder();
                StringBuilder scalaCode = new StringBuilder();

                string tempFileName = flInfo.Name;
                fileName = Path.GetFileNameWithoutExtension(tempFileName);
                string tempExt = ext;
                // The working folder uses the original file name, while the temp and log names
                // below use the lower-cased form with underscores for spaces; the trailing "/" is
                // what GetAggregates strips.
                string logfolder = outputFolderPath + "/" + fileName + "/";
                System.IO.Directory.CreateDirectory(logfolder);
                fileName = fileName.Replace(" ", "_").ToLower();
                sqlFile = logfolder + fileName + "_sql.txt";
                pyFile = logfolder + fileName + "_py.txt";
                scalaFile = logfolder + fileName + "_scala.scala";

                FileStatus = "Decoupling code";

                using (System.IO.StreamReader sf = new System.IO.StreamReader(flInfo.DirectoryName + "/" + tempFileName))
                {
                    string line = "";
                    while ((line = sf.ReadLine()) != null)
                    {
                        string spark = "", python = "", scala = "";
                        // isSourceStarted flips once and never returns to 0, so later separator or
                        // header lines fall through to the next branch.
                        if ((line.Contains(acceptedMagic) || line.Contains("COMMAND") || line.Contains("Databricks notebook source")) && isSourceStarted == 0)
                        {
                            isSourceStarted = 1;
                        }
                        else if (isSourceStarted == 1 && line.Trim() != "")
                        {
                            // Blank lines are skipped. A COMMAND separator restores the default
                            // language, so a language set by a magic line holds for every
                            // following line until the next separator.
                            if (line.Contains("COMMAND"))
                            {
                                tempExt = ext;
                            }
                            else if (line.Contains("DBTITLE"))
                            {
                                //Ignoring line
                            }
                            else if (line.Contains("MAGIC %md"))
                            {
                                // Markdown lines match none of the three languages below, so they
                                // add only empty lines to every buffer.
                                tempExt = "md"; //Reset to default in next line
                            }
                            else if (line.Contains("MAGIC %python"))
                            {
                                tempExt = "py"; //Reset to default in next line
                            }
                            else if (line.Contains("MAGIC %scala"))
                            {
                                tempExt = "scala"; //Reset to default in next line
                            }
                            else if (line.Contains("MAGIC %sql"))
                            {
                                tempExt = "sql"; //Reset to default in next line
                            }
                            else
                            {
                                // Inside a magic cell the text up to and including "MAGIC " is cut
                                // off: "# MAGIC SELECT 1" gives "SELECT 1", and a bare "# MAGIC"
                                // gives "" because Math.Min caps the start at the line length.
                                // Lines in the default language are kept whole.
                                line = tempExt != ext ? line.Substring(Math.Min(line.IndexOf("MAGIC") + "MAGIC".Length + 1, line.Length)) : line;

                                // Python is indented four spaces to sit inside the generated
                                // main() body; empty results stay empty rather than becoming
                                // whitespace.
                                python = (tempExt == "py" && line != "" ? "    " + line : "");
                                spark = (tempExt == "sql" ? line : "");
                                scala = (tempExt == "scala" ? line : "");
                            }
                        }

                        // Every source line appends exactly one line to each buffer, often empty,
                        // so line N of each generated file is line N of the notebook; the Python
                        // line shift and the tools' line numbers depend on this.
                        pythonCode.AppendLine(python);
                        sqlCode.AppendLine(spark);
                        scalaCode.AppendLine(scala);

                    }
                }
                FileStatus = "Creating Temp Files";


                // The SQL and Scala files are always created but left empty when their buffer
                // holds only whitespace, and the tools still run on them.
                using (System.IO.StreamWriter sqlWriter = new System.IO.StreamWriter(sqlFile))
                {
                    if (sqlCode.ToString().Trim().Length > 0)
                    {
                        sqlWriter.Write(sqlCode.AppendLine("").ToString());
                    }
                }

                using (System.IO.StreamWriter pyWriter = new System.IO.StreamWriter(pyFile))
                {
                    var pythonText = pythonCode.AppendLine("").ToString();
                    if (pythonText.Trim().Length != 0)
                    {
                        // The header adds four lines before the first code line, the count
                        // RunPythonTool subtracts; the wrapper also gives the four-space indented
                        // code a body to belong to.
                        pythonText = "def main():" + "\n"
                        + "    \"\"\"" + "\n"
                        + "    Main test function" + "\n"
                        + "    \"\"\"" + "\n"
                        + pythonText
                        + "if __name__ == \"__main__\":" + "\n"
                        + "    main()" + "\n";
                    }
                    // With no Python code, the whitespace-only buffer is written without the
                    // wrapper.
                    pyWriter.Write(pythonText);
                }

                using (System.IO.StreamWriter scalaWriter = new System.IO.StreamWriter(scalaFile))
                {
                    if (scalaCode.ToString().Trim().Length > 0)
                    {
                        scalaWriter.Write(scalaCode.AppendLine("").ToString());
                    }
                }
                #endregion

                #region [Running tools on files]
                if (token.IsCancellationRequested)
                {
                    token.ThrowIfCancellationRequested();
                }

                // Counting reads the logs these tools produce, and GetAggregates then merges and
                // deletes them, so those last two calls must stay in this order.
                RunScalaTool(scalaFile, logfolder, fileName);
                RunPythonTool(pyFile, logfolder, fileName);
                RunSparkSQLTool(sqlFile, logfolder, fileName);
                #endregion
                CountErrorsAndWarning(logfolder);
                GetAggregates(logfolder);
                Console.WriteLine("Process completed for " + fileName);
                this.ScalaCounter += tempScalaCounter;
                this.PythonCounter += tempPythonCounter;
                this.CloudSqlCounter += tempCloudSqlCounter;
                Console.WriteLine($"\nScala Warnings found:" + tempScalaCounter.ToString());
                Console.WriteLine("Python Warnings found:" + tempPythonCounter.ToString());
                Console.WriteLine("Spark SQL Warnings found:" + tempCloudSqlCounter.ToString());

                // Recursively deletes the folder with the temporary inputs; the merged log
                // survives because GetAggregates wrote it beside the folder.
                System.IO.Directory.Delete(logfolder, true);
                FileStatus = "Completed";
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #endregion
    }
}
