/*
 * Rewrites a config file named on the command line, replacing the first line that mentions the
 * given key with an add element carrying the new value; the exit code reports the outcome.
 */
using System;
using System.IO;

namespace ServerConfigModifier {
    class Program {

        const string CONFIG_ENTRY_FORMAT = "<add key=\"{0}\" value=\"{1}\"/>";

        static int Main(string[] args) {

            // Exit code 1 is returned unless exactly file, key and value are given.
            if (args.Length != 3) {
                return 1;
            }

            string filepath = args[0];
            string key = args[1];
            string value = args[2];

            if (!File.Exists(filepath)) {
                return 2;
            }
            
            var lines = File.ReadAllLines(filepath);
            bool wasWritten = false;

            for (long i = 0; i < lines.Length; i++) {
                // Substring match ignoring case, so text anywhere on the line counts; the whole
                // line, including its indentation, is replaced.
                if (lines[i].IndexOf(key, StringComparison.CurrentCultureIgnoreCase) >= 0) {
                    lines[i] = string.Format(CONFIG_ENTRY_FORMAT, key, value);
                    wasWritten = true;
                    break;
                }
            }
            
            
            // Exit code 3 means no line matched and the file is left untouched.
            if (wasWritten) {
                File.WriteAllLines(filepath, lines);
                return 0;
            }

            return 3;

        }
    }
}
