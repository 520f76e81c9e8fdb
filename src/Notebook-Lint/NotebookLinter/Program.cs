/*
 * Console entry point that takes an input and an output folder and lints each .sql, .py and .scala
 * file directly inside the input folder. It uses one shared NotebookLint, so its totals accumulate
 * across files.
 */
using System;
using System.Linq;
using System.IO;
using System.Threading;

namespace NotebookLinter
{
    class Program
    {
        static int Main(string[] args)
        {
            int result;
            try
            {
                //1. input folder path
                //2. Output log
                if (args.Length != 2)
                {
                    // Any argument count other than two is discarded, and both paths are read from
                    // the next two console lines.
                    args = new string[2];
                    Console.WriteLine("Please provide 2 inputs in following format:\n\t1. Input Folder Path\n\t2. Output Folder Path");
                    args[0] = Console.ReadLine();
                    args[1] = Console.ReadLine();
                }

                // Trailing backslashes are stripped because Lint appends "/" to the output path
                // itself.
                string inputFolderPath = args[0].TrimEnd('\\'); //Getting inputs from console application
                string outputFolderPath = args[1].TrimEnd('\\');

                string[] ext = { ".sql", ".py", ".scala" };

                DirectoryInfo dir = new DirectoryInfo(inputFolderPath);

                // GetFiles lists only the folder's top level; extensions are compared lower-cased,
                // so ".PY" is accepted.
                FileInfo[] files = dir.GetFiles()
                                    .Where(f => ext.Contains(f.Extension.ToLower()))
                                    .ToArray();

                if (files.Length == 0)
                {
                    Console.WriteLine("No supported file found (.sql, .py, .scala)");
                    result = 1;
                }
                else
                {
                    NotebookLint nbLint = new NotebookLint();
                    foreach (FileInfo file in files)
                    {
                        // An exception from any file ends the loop, skips the remaining files,
                        // prints its message and returns 2.
                        nbLint.Lint(file, outputFolderPath, CancellationToken.None);
                    }
                    // Both the no-file path and the completed path return 1; only an exception
                    // returns 2.
                    result = 1;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                result = 2;
            }
            return result;
        }
    }
}
