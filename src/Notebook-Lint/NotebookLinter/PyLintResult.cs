/*
 * Holds one pylint JSON message, with property names following the JSON keys and message-id mapped
 * explicitly, so RunPythonTool can shift line and re-serialize.
 */
using Newtonsoft.Json;

namespace NotebookLinter
{
    public class PyLintResult
    {
        public string type { get; set; }
        public string module { get; set; }
        public string obj { get; set; }
        public int line { get; set; }
        public int column { get; set; }
        public string path { get; set; }
        public string symbol { get; set; }
        public string message { get; set; }
        [JsonProperty(PropertyName = "message-id")]
        public string messageid { get; set; }
    }
}
