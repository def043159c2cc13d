// Stand-in for the SharpConfig package: reads and writes INI files ([section], key=value, ';' or '#' comments).
// Only the members galriRio's CallOcr uses: Configuration.LoadFromFile/SaveToFile, enumerating sections,
// Section.Name, section[key] (made when missing) and Setting.StringValue. Comment and blank lines are kept in place.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SharpConfig
{
    public class Configuration : IEnumerable<Section>
    {
        readonly List<Section> sections = new List<Section>();

        public static Configuration LoadFromFile(string filename, Encoding encoding)
        {
            var config = new Configuration();
            var section = new Section("");
            var pending = new List<string>();
            foreach (string raw in File.ReadAllLines(filename, encoding))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == ';' || line[0] == '#')
                {
                    pending.Add(raw);
                }
                else if (line[0] == '[' && line.EndsWith("]"))
                {
                    if (section.Name.Length > 0 || section.Settings.Count > 0 || section.Comments.Count > 0) config.sections.Add(section);
                    section = new Section(line.Substring(1, line.Length - 2).Trim()) { Comments = pending };
                    pending = new List<string>();
                }
                else
                {
                    int eq = line.IndexOf('=');
                    // A ';' or '#' after the value stays in the value here, while SharpConfig
                    // splits it off as the setting's inline comment.
                    var setting = eq < 0 ? new Setting(line, "") : new Setting(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
                    setting.Comments = pending;
                    pending = new List<string>();
                    section.Settings.Add(setting);
                }
            }
            section.Trailing = pending;
            if (section.Name.Length > 0 || section.Settings.Count > 0 || pending.Count > 0) config.sections.Add(section);
            return config;
        }

        public void SaveToFile(string filename, Encoding encoding)
        {
            var sb = new StringBuilder();
            foreach (var section in sections)
            {
                foreach (var c in section.Comments) sb.AppendLine(c);
                if (section.Name.Length > 0) sb.AppendLine("[" + section.Name + "]");
                foreach (var setting in section.Settings)
                {
                    foreach (var c in setting.Comments) sb.AppendLine(c);
                    sb.AppendLine(setting.Name + "=" + setting.StringValue);
                }
                foreach (var c in section.Trailing) sb.AppendLine(c);
            }
            File.WriteAllText(filename, sb.ToString(), encoding);
        }

        public IEnumerator<Section> GetEnumerator() => sections.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Section
    {
        internal List<Setting> Settings = new List<Setting>();
        internal List<string> Comments = new List<string>();
        internal List<string> Trailing = new List<string>();

        internal Section(string name) { Name = name; }

        public string Name { get; }

        /// <summary>The setting with this name (case-insensitive); a missing one is added empty.</summary>
        public Setting this[string name]
        {
            get
            {
                var setting = Settings.FirstOrDefault(s => string.Equals(s.Name, name, System.StringComparison.OrdinalIgnoreCase));
                if (setting == null) Settings.Add(setting = new Setting(name, ""));
                return setting;
            }
        }
    }

    public class Setting
    {
        internal List<string> Comments = new List<string>();

        internal Setting(string name, string value) { Name = name; StringValue = value; }

        public string Name { get; }
        public string StringValue { get; set; }
    }
}
