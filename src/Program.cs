/*
 * Adds or removes an Explorer context-menu entry for all files and for folders. When run with a
 * path, it copies a generalized form of that path to the clipboard. Main reads the raw command
 * line through ReadCommandLine, then either edits HKEY_CLASSES_ROOT or loads settings through
 * Config. In auto mode, the path's leading part is replaced by the name of an environment variable
 * whose value matches it. Otherwise, a fixed number of leading segments is swapped for a
 * configured prefix.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ReverseEnvVar
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            try
            {
                CommandLineArgs args = ReadCommandLine();
                // ReadCommandLine leaves Path unset whenever either flag is set, so each run does
                // only one job.
                if (args.Install)
                {
                    // "*" covers every file type and "Directory" covers folders; each gets its own
                    // entry.
                    RegisterExtension("*");
                    RegisterExtension("Directory");
                }
                else if (args.Unistall)
                {
                    UnRegisterExtension("*");
                    UnRegisterExtension("Directory");
                }
                if (!string.IsNullOrWhiteSpace(args.Path))
                {
                    ConfigData data = Config.LoadConfig();

                    if (data.AutoMode)
                    {
                        string path = args.Path;

                        // The first variable in enumeration order whose value prefixes the path up
                        // to a separator wins, and that order is not sorted.
                        var dict = System.Environment.GetEnvironmentVariables();
                        foreach (System.Collections.DictionaryEntry item in dict)
                        {
                            string pv = item.Value.ToString();
                            // Values of three characters or fewer never match, so a bare drive
                            // root such as C:\ is not used.
                            if (pv.Length > 3)
                            {
                                // The value must be strictly shorter so the character after the
                                // prefix can be indexed.
                                if (pv.Length < args.Path.Length)
                                {
                                    // This is a case-insensitive prefix test that also needs a
                                    // segment boundary. With USERPROFILE=C:\Users\ab,
                                    // C:\Users\ab\x matches but C:\Users\abc does not, since index
                                    // 11 is 'c'.
                                    if (args.Path.Substring(0, pv.Length).ToLower() == pv.ToLower()
                                        && (args.Path[pv.Length] == Path.DirectorySeparatorChar || pv.EndsWith(Path.DirectorySeparatorChar.ToString())))
                                    {
                                        // The remainder keeps its leading separator, giving for
                                        // example %USERPROFILE%\x.
                                        path = "%" + item.Key + "%" + args.Path.Substring(pv.Length);
                                        break;
                                    }
                                }
                            }
                        }
                        if (data.ShowMessagebox) MessageBox.Show(path);
                        // Clipboard access needs the single-threaded apartment that STAThread
                        // gives Main.
                        Clipboard.SetText(path);
                    }
                    else
                    {
                        // A trailing separator yields an empty last element.
                        var pathElements = args.Path.Split(Path.DirectorySeparatorChar).ToList();

                        string path = "";

                        for (int i = 0; i < pathElements.Count; i++)
                        {
                            // Only elements at index ReplaceFirstPathElements and above are kept;
                            // zero or less keeps them all.
                            if (i > data.ReplaceFirstPathElements - 1)
                            {
                                path = Path.Combine(path, pathElements[i]);
                            }
                        }
                        // The prefix and separator are added even when nothing remains, so
                        // C:\Users\name gives %userprofile%\ with the defaults.
                        path = data.ReplaceWith + Path.DirectorySeparatorChar + path;

                        if (data.ShowMessagebox) MessageBox.Show(path);
                        Clipboard.SetText(path);
                    }
                }
            }
            catch (Exception ex)
            {
                // The full exception text, including the stack trace, is shown, covering registry
                // and clipboard failures alike.
                System.Windows.Forms.MessageBox.Show("Fehler " + ex?.ToString());
            }
        }

        /// <summary>
        /// Creates shell\ReverseEnvVar under the given root key, with a label, an optional icon,
        /// and a command. OpenSubKey asks for write access, so lacking rights to change this hive
        /// ends in Main's handler.
        /// </summary>
        private static void RegisterExtension(string baseSubKey)
        {
            RegistryKey classesRoot = Registry.ClassesRoot.OpenSubKey(baseSubKey, true);
            RegistryKey extensionsKey = classesRoot.CreateSubKey("shell");
            RegistryKey connectionKey = extensionsKey.CreateSubKey("ReverseEnvVar");
            connectionKey.SetValue("", "Universellen Pfad kopieren");

            // The icon is looked up in the current working directory and copied under local
            // application data, so the registry keeps an absolute path.
            if (File.Exists("belsavel-logo.ico"))
            {
                var dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), @"telrotro\ReverseEnvVar");
                var iconFile = "belsavel-logo.ico";

                Directory.CreateDirectory(dir);
                File.Copy(iconFile, Path.Combine(dir, iconFile), true);

                connectionKey.SetValue("Icon", Path.Combine(dir, iconFile));
            }

            RegistryKey commandKey = connectionKey.CreateSubKey("command");
            // Quotes around %1 keep a path with spaces as one argument; ReadCommandLine strips
            // them later.
            string commandString = "\"" + Assembly.GetEntryAssembly().Location + "\" \"%1\"";
            commandKey.SetValue("", commandString);
        }

        private static void UnRegisterExtension(string baseSubKey)
        {
            // CreateSubKey opens shell if it exists. DeleteSubKeyTree throws when the entry is
            // absent, and Main reports that.
            RegistryKey classesRoot = Registry.ClassesRoot.OpenSubKey(baseSubKey, true);
            RegistryKey extensionsKey = classesRoot.CreateSubKey("shell");
            extensionsKey.DeleteSubKeyTree("ReverseEnvVar");
        }

        /// <summary>
        /// Parses Environment.CommandLine itself, so everything after the executable stays one
        /// string, even with spaces.
        /// </summary>
        private static CommandLineArgs ReadCommandLine()
        {
            CommandLineArgs ps = new CommandLineArgs();
            const string pattern = @"
            ^ #anchor match to start of string
                (?<exe> #capture the executable name; can be dquote-delimited or not
                    (\x22[^\x22]+\x22) #case: dquote-delimited
                    | #or
                    ([^\s]+) #case: no dquotes
                )
                \s* #chomp zero or more whitespace chars, after <exe>
                (?<args>.*) #capture the remainder of the command line
            $ #match all the way to end of string
            ";
            var re = new System.Text.RegularExpressions.Regex(pattern,
                System.Text.RegularExpressions.RegexOptions.ExplicitCapture |
                System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
            var m = re.Match(Environment.CommandLine);
            if (!m.Success)
                throw new ApplicationException("Failed to extract command line.");

            var args = m.Groups["args"].Value;

            // Every double quote is removed, and the comparison below uses the whole remainder, so
            // -i counts only when it is the sole argument.
            var unquotedArgs = args.Replace("\"", "");

            ps.Install = unquotedArgs == "-i" || unquotedArgs == "/i";
            ps.Unistall = unquotedArgs == "-u" || unquotedArgs == "/u";

            if (!ps.Install && !ps.Unistall)
            {
                // Anything else, including an empty string when no argument is given, becomes the
                // path; Main skips a blank one.
                ps.Path = unquotedArgs;
            }

            return ps;
        }
    }
}
