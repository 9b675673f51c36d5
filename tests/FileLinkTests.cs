/*
 * Shared test fixture and helper. Rig clears the registry keys used by FileLink and by the printer
 * setup, saves a full set of preferences, starts both servers, selects a patient and records an
 * ECG test; Dispose puts the saved keys back and deletes the output folder. Caller subscribes to a
 * new MDWClassHandler's events, records their order and lets a test wait until a write ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CCMDW;
using Microsoft.Win32;
using RenbeTor.IWS.FileLink;
using Xunit;

namespace Tests
{
    // The workstation stand-in and FileLinkServer in this process, on registry keys that are put back afterwards.
    public class Rig : IDisposable
    {
        public const string SubKey = @"Software\RenbeTor\IWS\FileLink";
        public const string PrintersKey = @"Software\Microsoft\Windows NT\CurrentVersion\";
        /// <summary>
        /// The Guid keeps each Rig's folder separate, and the space in the name means any path
        /// passed to another program must be quoted.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "filelink tests " + Guid.NewGuid());
        public readonly Workstation Workstation;
        public _RemotableClass Server;
        private readonly List<Action> restore = new List<Action>();

        public Rig()
        {
            // The Extensions subkey is kept before its parent because restores run in reverse. The
            // parent's restore deletes its whole tree, so the child must be put back after the
            // parent.
            Keep(Registry.LocalMachine, SubKey + @"\Extensions");
            Keep(Registry.LocalMachine, SubKey);
            Keep(Registry.CurrentUser, SubKey);
            Keep(Registry.CurrentUser, PrintersKey + "Devices");
            Keep(Registry.CurrentUser, PrintersKey + "Windows");
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("FILELINK_TEST_OUT", Dir);
            // An empty change stores the default test preferences, so the first test starts from a
            // known set.
            SavePreferences(p => { });

            Workstation = Workstation.Start();
            Server = FileLinkServer.Start();
            // Every test starts with patient 12345 Doe, John and test T1 (ECG) as the current
            // test; JobTests.BasePath relies on the number 12345.
            Workstation.SelectPatient("12345", "Doe", "John");
            Workstation.Record("ECG");
        }

        private void Keep(RegistryKey root, string path)
        {
            // Values are read with DoNotExpandEnvironmentNames and with their kinds, so expandable
            // strings come back unexpanded and with the same kind. A null array means the key did
            // not exist, and the restore then leaves it deleted.
            Tuple<string, object, RegistryValueKind>[] values = null;
            using (RegistryKey key = root.OpenSubKey(path))
            {
                if (key != null)
                    values = key.GetValueNames().Select(n => Tuple.Create(n, key.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames), key.GetValueKind(n))).ToArray();
            }
            // Passing false means a missing key raises no error. Removing the key gives each run
            // an empty starting point.
            root.DeleteSubKeyTree(path, false);
            restore.Add(() =>
            {
                root.DeleteSubKeyTree(path, false);
                if (values != null)
                    using (RegistryKey key = root.CreateSubKey(path))
                        foreach (var value in values)
                            key.SetValue(value.Item1, value.Item2, value.Item3);
            });
        }

        // Stores the current user's preferences: every output of the test set, then what the test changes.
        public Configuration SavePreferences(Action<IPreferences> change)
        {
            Configuration configuration = new Configuration();
            configuration.Preferences = new Preferences
            {
                FileOutputDirectory = "%FILELINK_TEST_OUT%",
                FileOutputPattern = "%TESTTYPE%_%PATIENTID%_%TESTDATE%",
                FileOutputDateFormat = "yyyyMMdd",
                FileOutputDelimiter = "|",
                EXTFileExtension = "pdf",
            };
            // The change is applied after the defaults, so a test sets only the fields it cares
            // about.
            change(configuration.Preferences);
            configuration.SavePreferences(PreferenceType.CurrentUser);
            return configuration;
        }

        public void Dispose()
        {
            // Reversing the list runs the restores in the opposite order from the Keep calls; the
            // constructor's ordering depends on this.
            restore.Reverse();
            restore.ForEach(action => action());
            Directory.Delete(Dir, true);
        }
    }

    // What a COM caller of MDWClassHandler sees of one write.
    public class Caller
    {
        public readonly MDWClassHandler Handler = new MDWClassHandler();
        public readonly List<string> Events = new List<string>();
        /// <summary>
        /// Done is set by completion or by an error, never by FileWriteStarted.
        /// </summary>
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        public string[] Files;
        public string Error;

        public Caller()
        {
            Handler.FileWriteStarted += () => Events.Add("started");
            Handler.FileWriteCompleted += (ref string[] FileList) => { Files = FileList; Events.Add("completed"); Done.Set(); };
            Handler.FileWriteError += (int ErrorID, string Msg, ref bool Handled) => { Error = Msg; Events.Add("error"); Done.Set(); };
        }

        public Caller Wait()
        {
            // Forty seconds is longer than WriteImage's 30-second wait for the printer, so a
            // printer timeout still arrives as an error event rather than a failed wait.
            Assert.True(Done.WaitOne(TimeSpan.FromSeconds(40)), "no write ended");
            return this;
        }

        public string[] Extensions()
        {
            // For example, a write of only the .tfl file gives a single ".tfl".
            return Wait().Files.Select(Path.GetExtension).ToArray();
        }
    }
}
