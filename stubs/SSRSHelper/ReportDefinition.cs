// Stands in for a report kept on the SSRS report server: reads one report definition file.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SSRSHelper
{
    // File format: header lines "Name: ...", "Description: ...",
    // "Parameter: Name|Prompt|DataType|flags|defaults|validvalues", then a blank line, then the SQL query.
    internal class ReportDefinition
    {
        public string Name;
        public string Description = "";
        public List<ReportParameter> Parameters = new List<ReportParameter>();
        public string Sql;

        public static ReportDefinition Load(string file)
        {
            var definition = new ReportDefinition();
            definition.Name = Path.GetFileNameWithoutExtension(file);
            string[] lines = File.ReadAllLines(file);
            int i = 0;
            for (; i < lines.Length && lines[i].Trim().Length > 0; i++)
            {
                int colon = lines[i].IndexOf(':');
                string key = colon < 0 ? lines[i].Trim() : lines[i].Substring(0, colon).Trim();
                string value = colon < 0 ? "" : lines[i].Substring(colon + 1).Trim();
                if (key == "Name")
                    definition.Name = value;
                else if (key == "Description")
                    definition.Description = value;
                else if (key == "Parameter")
                    definition.Parameters.Add(ParseParameter(value));
                else
                    throw new InvalidDataException("Unknown header line in " + file + ": " + lines[i]);
            }
            definition.Sql = string.Join("\n", lines.Skip(i)).Trim();
            return definition;
        }

        // flags: comma-separated hidden, multivalue, allowblank, nullable; defaults: comma-separated;
        // validvalues: semicolon-separated key=label (label defaults to key; an empty key is the null value, e.g. "=Any").
        private static ReportParameter ParseParameter(string value)
        {
            string[] fields = value.Split('|').Select(f => f.Trim()).ToArray();
            if (fields.Length < 6)
                fields = fields.Concat(Enumerable.Repeat("", 6 - fields.Length)).ToArray();
            string[] flags = fields[3].Split(',').Select(f => f.Trim().ToLowerInvariant()).ToArray();

            var parameter = new ReportParameter();
            parameter.Name = fields[0];
            parameter.Prompt = fields[1];
            parameter.DataType = fields[2].Length > 0 ? fields[2] : "String";
            parameter.PromptUser = !flags.Contains("hidden");
            parameter.MultiValue = flags.Contains("multivalue");
            parameter.AllowBlank = flags.Contains("allowblank");
            parameter.Nullable = flags.Contains("nullable");
            if (fields[4].Length > 0)
                parameter.DefaultValues = fields[4].Split(',').Select(d => d.Trim()).ToArray();
            if (fields[5].Length > 0)
            {
                parameter.ValidValues = fields[5].Split(';')
                    .Select(v => v.Split(new[] { '=' }, 2))
                    .Select(kv => new KeyValuePair<string, string>(kv[0].Trim().Length > 0 ? kv[0].Trim() : null, kv.Length > 1 ? kv[1].Trim() : kv[0].Trim()))
                    .ToArray();
            }
            return parameter;
        }
    }
}
