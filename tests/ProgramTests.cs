/*
 * Runs the built program as a child process inside a pseudo-terminal, feeds it keystrokes and
 * checks its cleaned output. Each test first writes registry keys as folders under its own
 * temporary directory through AddKey, then calls Run, and for the checking runs uses Split to
 * separate the 32-bit report from the 64-bit one. Dispose removes that directory afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CheckDebugger.Tests
{
    /// <summary>
    /// Starts the built CheckDebugger.exe under mono in a pseudo-terminal, reading a registry laid
    /// out in a temporary folder through MONO_REGISTRY_PATH.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string ComObjectKey = @"CLSID\{87BC18DB-C8B3-11D5-AE96-00B0D0E93CC1}\InprocServer32";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh, empty registry
        /// folder.
        /// </summary>
        private readonly string registry = Directory.CreateTempSubdirectory("checkdebugger").FullName;

        public void Dispose()
        {
            // The delete is recursive so that the key folders, values.xml files and dummy DLLs are
            // removed too.
            Directory.Delete(registry, true);
        }

        [Fact]
        public void DeclineEndsWithoutChecking()
        {
            string output = Run("nx");

            Assert.Contains("Kind regards,", output);
            Assert.DoesNotContain("Start checking...", output);
            Assert.DoesNotContain("CHECKED", output);
        }

        [Fact]
        public void Check32ReadsWow6432Node()
        {
            string missingFile = Path.Combine(registry, "missing.dll");
            // Only the WOW6432Node copies exist, so the 64-bit section must report nothing as
            // CHECKED.
            AddKey(@"WOW6432Node\" + InterfaceKey('B'), "IHostDebugDebuggerInstance");
            AddKey(@"WOW6432Node\" + ComObjectKey, missingFile);

            var (x32, x64) = Split(Run("\rx"));

            Assert.Contains("Value 'IHostDebugDebuggerInstance' CHECKED", x32);
            Assert.Contains("File '" + missingFile + "' not found.", x32);
            Assert.DoesNotContain("CHECKED", x64);
        }

        [Fact]
        public void Check64ReportsEachEntry()
        {
            string comFile = Path.Combine(registry, "debugger.dll");
            // An empty file is enough, because only the file's existence is reported.
            File.WriteAllText(comFile, "");
            AddKey(InterfaceKey('B'), "IHostDebugDebuggerInstance");
            AddKey(InterfaceKey('C'), "Wrong");
            // A null value creates the key folder without values.xml, so the key is found but its
            // value is reported missing.
            AddKey(InterfaceKey('D'), null);
            AddKey(ComObjectKey, comFile);

            var (x32, x64) = Split(Run("\rx"));

            Assert.Contains("Value 'IHostDebugDebuggerInstance' CHECKED", x64);
            Assert.Contains("Expected value IHostDebugServerInstance but found 'Wrong'", x64);
            Assert.Contains(@"Registry value 'HKEY_CLASSES_ROOT\" + InterfaceKey('D') + @"\IHostDebugEvent' not found.", x64);
            // Key 'E' is never created, which exercises the missing-key message.
            Assert.Contains(@"Registry key 'HKEY_CLASSES_ROOT\" + InterfaceKey('E') + "' not found.", x64);
            Assert.Contains("COM object is registered", x64);
            Assert.Contains("File path : '" + comFile + "'.", x64);
            Assert.DoesNotContain("CHECKED", x32);
        }

        private static string InterfaceKey(char digit)
        {
            // For example, 'B' gives Interface\{87BC18DB-C8B3-11D5-AE96-00B0D0E93CC1}.
            return @"Interface\{87BC18D" + digit + "-C8B3-11D5-AE96-00B0D0E93CC1}";
        }

        /// <summary>
        /// Creates the key's folder as Mono's registry names it, with the default value when one
        /// is given.
        /// </summary>
        private void AddKey(string key, string defaultValue)
        {
            // For example, Interface\{87BC18DB-...} becomes ClassesRoot/interface/{87bc18db-...}
            // under the registry folder.
            string folder = Path.Combine(registry, "ClassesRoot", key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(folder);
            if (defaultValue != null)
            {
                // The empty name attribute marks the key's default value.
                File.WriteAllText(Path.Combine(folder, "values.xml"),
                    "<values><value name=\"\" type=\"string\">" + defaultValue + "</value></values>");
            }
        }

        private static (string x32, string x64) Split(string output)
        {
            int x64 = output.IndexOf("Checking x64 register...", StringComparison.Ordinal);
            // Requiring a position above zero also rules out an empty 32-bit part, and a failure
            // prints the whole output.
            Assert.True(x64 > 0, output);
            return (output.Substring(0, x64), output.Substring(x64));
        }

        /// <summary>
        /// Runs the program with the given keys on its terminal and returns what it printed,
        /// without the terminal's escape sequences.
        /// </summary>
        private string Run(string keys)
        {
            // The folder above the test's output folder is taken as the build configuration, for
            // example Debug.
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            string exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
                "../../../../src/bin", configuration, "net48/CheckDebugger.exe"));

            // script gives mono a terminal: -q hides its banners, -f flushes at once, -e returns
            // the child's exit code and -c runs the command. The typescript goes to /dev/null, so
            // only stdout is read.
            var start = new ProcessStartInfo("script", new[] { "-qfec", "mono \"" + exe + "\"", "/dev/null" })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.Environment["MONO_REGISTRY_PATH"] = registry;
            start.Environment["TERM"] = "xterm";

            using (var process = Process.Start(start))
            {
                process.StandardInput.Write(keys);
                // Closing stdin sends end-of-file once all the keys are written.
                process.StandardInput.Close();
                // Reading starts before the wait, so a full output pipe cannot block the child.
                var output = process.StandardOutput.ReadToEndAsync();
                if (!process.WaitForExit(60000))
                {
                    // Kill(true) ends the whole tree, including mono under script.
                    process.Kill(true);
                    throw new TimeoutException("CheckDebugger did not exit: " + output.Result);
                }
                // The pattern removes CSI sequences, OSC sequences ended by BEL, ESC= and ESC>,
                // and every carriage return added by the terminal's line endings.
                return Regex.Replace(output.Result, @"\x1b(\[[0-9;?]*[A-Za-z]|\][^\a]*\a|[=>])|\r", "");
            }
        }
    }
}
