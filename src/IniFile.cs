/*
 * Parses a settings file into sections, each a Dictionary of keys. Lines are trimmed, and lines
 * before the first header or without a key before '=' are skipped. A repeated section merges into
 * the earlier one, and a repeated key keeps the last value. Getters return the caller's default
 * for a missing section or key, or for a bool that doesn't parse; setters create sections as
 * needed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;

namespace CaveExplorer.persistence.ini {
    /// <summary>
    /// A settings file of [Section] headers and Key=Value lines, kept in memory in file order until
    /// writeIni saves it.
    /// </summary>
    public class IniFile {
        private String path;
        private OrderedDictionary sections = new OrderedDictionary();

        public IniFile(String path) {
            this.path = path;
            if (!File.Exists(path)) {
                return;
            }
            Dictionary<String, String> section = null;
            foreach (String rawLine in File.ReadAllLines(path)) {
                String line = rawLine.Trim();
                // Example: " Habitat = Forest, ,Alpine" gives key Habitat and value "Forest,
                // ,Alpine"; "=x" (equals 0) and text without '=' are dropped.
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) {
                    // The name inside the brackets is not trimmed, so "[ a ]" and "[a]" are
                    // different sections.
                    section = getSection(line.Substring(1, line.Length - 2));
                } else if (section != null && equals > 0) {
                    //Only the first '=' splits, values may hold more
                    section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        /// <summary>
        /// Creates on demand, so clearSection or a setter on an unknown name adds a section that
        /// writeIni prints as a header.
        /// </summary>
        private Dictionary<String, String> getSection(String name) {
            if (!sections.Contains(name)) {
                sections.Add(name, new Dictionary<String, String>());
            }
            return (Dictionary<String, String>)sections[name];
        }

        //A new list, so callers may remove sections while they loop over it
        public List<String> getSectionNames() {
            return sections.Keys.Cast<String>().ToList();
        }

        public String getStringValue(String section, String key, String defaultValue) {
            // The OrderedDictionary indexer gives null for an unknown section, which then falls to
            // the default.
            Dictionary<String, String> values = (Dictionary<String, String>)sections[section];
            String value;
            return values != null && values.TryGetValue(key, out value) ? value : defaultValue;
        }

        public bool getBoolValue(String section, String key, bool defaultValue) {
            bool value;
            // Boolean.TryParse ignores case and outer spaces; "1", "yes" or a missing key give the
            // default.
            return Boolean.TryParse(getStringValue(section, key, null), out value) ? value : defaultValue;
        }

        public void setStringValue(String section, String key, String value) {
            getSection(section)[key] = value;
        }

        public void setBoolValue(String section, String key, bool value) {
            setStringValue(section, key, value.ToString());
        }

        public void removeSection(String section) {
            sections.Remove(section);
        }

        public void clearSection(String section) {
            getSection(section).Clear();
        }

        public void writeIni() {
            StringBuilder text = new StringBuilder();
            foreach (DictionaryEntry section in sections) {
                text.Append('[').Append(section.Key).Append(']').AppendLine();
                foreach (KeyValuePair<String, String> pair in (Dictionary<String, String>)section.Value) {
                    text.Append(pair.Key).Append('=').Append(pair.Value).AppendLine();
                }
            }
            // Overwrites the file, so lines skipped on reading, such as comments, are gone.
            File.WriteAllText(path, text.ToString());
        }
    }
}
