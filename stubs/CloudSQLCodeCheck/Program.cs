// Stand-in for CloudCodeCheck.exe, the SQL checker that NotebookLinter runs, which can't be had here.
// Usage: CloudCodeCheck.exe "<sql file>" "<config>". It applies each rule of the JSON config (a regular
// expression and its message) to every line of the SQL file, and prints "Line N: Warning: <message>" per finding.
using System;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace CloudCodeCheck
{
    class Program
    {
        static void Main(string[] args)
        {
            JToken rules = JObject.Parse(File.ReadAllText(args[1]))["rules"];
            string[] lines = File.ReadAllLines(args[0]);
            for (int i = 0; i < lines.Length; i++)
            {
                foreach (JToken rule in rules)
                {
                    if (Regex.IsMatch(lines[i], (string)rule["pattern"], RegexOptions.IgnoreCase))
                    {
                        Console.WriteLine($"Line {i + 1}: Warning: {rule["message"]}");
                    }
                }
            }
        }
    }
}
