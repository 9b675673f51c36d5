/*
 * xUnit tests that share one Rig for the whole class, so the workstation's tests, the current test
 * and the stored preferences carry over from one test to the next. For that reason each test first
 * saves the preferences it needs. The tests cover choosing between the global and user preference
 * sets, writes by current test or by ID, writes started by workstation events, errors reaching the
 * caller, the program run after a write, and restoring the default printer.
 */
using System;
using System.IO;
using System.Runtime.Remoting;
using System.Threading;
using CcBase;
using Microsoft.Win32;
using RenbeTor.IWS.FileLink;
using Xunit;

namespace Tests
{
    public class JobTests : IClassFixture<Rig>
    {
        private readonly Rig rig;

        public JobTests(Rig rig)
        {
            this.rig = rig;
        }

        private string BasePath(ITest test)
        {
            // This follows Rig's pattern and date format, so an ECG test gives the output folder
            // joined with "ECG_12345_" followed by eight date digits.
            return Path.Combine(rig.Dir, test.TestType + "_12345_" + test.DateTime.ToString("yyyyMMdd"));
        }

        [Fact]
        public void PreferencesAreSavedAndTheNewerSetIsLoaded()
        {
            rig.SavePreferences(p => { p.TFLTestRecorded = true; p.FileOutputDelimiter = ";"; });
            Configuration configuration = new Configuration();
            configuration.LoadPreferences();
            Assert.True(configuration.Preferences.TFLTestRecorded);
            Assert.False(configuration.Preferences.XMLTestRecorded);
            Assert.Equal(";", configuration.Preferences.FileOutputDelimiter);
            // The directory comes back unexpanded, because it is expanded only when a write runs.
            Assert.Equal("%FILELINK_TEST_OUT%", configuration.Preferences.FileOutputDirectory);

            int seqCU = configuration.Preferences.Seq;
            configuration.Preferences.FileOutputDelimiter = ",";
            configuration.SavePreferences(PreferenceType.Global);
            try
            {
                // The LocalMachine Seq is set once above and once below the user's. With seqCU 5,
                // a value of 6 is expected to load the global "," and a value of 4 the user's ";".
                foreach (int seqLM in new[] { seqCU + 1, seqCU - 1 })
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Rig.SubKey, true))
                        key.SetValue("Seq", seqLM);
                    configuration.LoadPreferences();
                    Assert.Equal(seqLM > seqCU ? "," : ";", configuration.Preferences.FileOutputDelimiter);
                }
            }
            finally
            {
                // The global key is removed in finally so that later tests never load it. After
                // that, loading the global set is expected to fail.
                Registry.LocalMachine.DeleteSubKeyTree(Rig.SubKey);
            }
            // Assert.Throws requires exactly Exception, not a subclass of it.
            Exception missing = Assert.Throws<Exception>(() => configuration.LoadPreferencesByType(PreferenceType.Global));
            Assert.Equal("Unable to open the registry key", missing.Message);
        }

        [Fact]
        public void ManualWriteGivesTheNamedFiles()
        {
            // This resets to Rig's defaults, which set no event flags, so the Interpret call below
            // starts no write of its own.
            rig.SavePreferences(p => { });
            ITest test = rig.Workstation.CurrentTest;
            rig.Workstation.Interpret("Sinus rhythm");
            Caller caller = new Caller();
            caller.Handler.WriteSelectedFiles();

            string path = BasePath(test);
            // The files come in slot order image, tfl, xml. The PDF holds the workstation's
            // plain-text report, so a substring check is enough.
            Assert.Equal(new[] { path + ".pdf", path + ".tfl", path + ".xml" }, caller.Wait().Files);
            Assert.Equal(new[] { "started", "completed" }, caller.Events);
            Assert.Contains("Patient: 12345 Doe, John", File.ReadAllText(path + ".pdf"));
            string date = test.DateTime.ToString("yyyyMMdd");
            Assert.Equal(new[] { "PatientID|LastName|FirstName|TestType|TestDate|Interpretation", "12345|Doe|John|" + test.TestType + "|" + date + "|Sinus rhythm" },
                File.ReadAllLines(path + ".tfl"));
            using (StreamReader reader = new StreamReader(path + ".xml"))
            {
                TestFile data = (TestFile)new System.Xml.Serialization.XmlSerializer(typeof(TestFile)).Deserialize(reader);
                Assert.Equal(new[] { "12345", "Doe", "John", test.TestType, date, "Sinus rhythm" },
                    new[] { data.PatientID, data.LastName, data.FirstName, data.TestType, data.TestDate, data.Interpretation });
            }
        }

        [Fact]
        public void WriteByIdWritesThatTestOrRefusesAnUnknownOne()
        {
            // An empty image extension skips the image, so Files[0] is the .tfl file.
            rig.SavePreferences(p => p.EXTFileExtension = "");
            rig.Workstation.Record("EEG");
            ITest first = rig.Workstation.CurrentTest;
            // Recording HOLTER makes it the current test, so writing by the EEG test's ID must
            // first select that test, which the next assertion checks.
            rig.Workstation.Record("HOLTER");
            Caller caller = new Caller();
            caller.Handler.WriteSelectedFilesEx(first.ID);
            Assert.Equal(BasePath(first) + ".tfl", caller.Wait().Files[0]);
            Assert.Equal(first.ID, rig.Workstation.CurrentTest.ID);

            // An unknown ID throws from the call itself, before any event.
            ApplicationException unknown = Assert.Throws<ApplicationException>(() => caller.Handler.WriteSelectedFilesEx("T999"));
            Assert.Equal("Test does not exist.", unknown.Message);
        }

        [Fact]
        public void EachEventWritesOnlyTheFormatsItsFlagsSet()
        {
            // Each event gets one flag: TFL on a recorded test, XML on an added interpretation and
            // the image on an updated test. Each Caller is created before its action so that it is
            // subscribed before the write starts.
            rig.SavePreferences(p => { p.TFLTestRecorded = true; p.XMLInterpAdded = true; p.EXTTestUpdated = true; });
            Caller caller = new Caller();
            rig.Workstation.Record("ECG");
            Assert.Equal(new[] { ".tfl" }, caller.Extensions());
            caller = new Caller();
            rig.Workstation.Interpret("Normal");
            Assert.Equal(new[] { ".xml" }, caller.Extensions());
            caller = new Caller();
            rig.Workstation.Update();
            Assert.Equal(new[] { ".pdf" }, caller.Extensions());

            rig.SavePreferences(p => { });
            caller = new Caller();
            rig.Workstation.Record("ECG");
            rig.Workstation.Interpret("Normal");
            rig.Workstation.Update();
            // With all flags cleared, no event is expected within one second.
            Assert.False(caller.Done.WaitOne(1000));
            Assert.Empty(caller.Events);
        }

        [Fact]
        public void ErrorsReachTheCaller()
        {
            string missing = Path.Combine(rig.Dir, "missing");
            // Each change pairs with the message at the same index. The last, empty change keeps
            // the defaults, so it fails only because of the deleted PDF printer entry.
            Action<IPreferences>[] changes = {
                p => p.FileOutputDirectory = missing,
                p => p.FileOutputPattern = "",
                p => p.EXTFileExtension = "bmp",
                p => { },
            };
            string[] messages = {
                "Output directory '" + missing + "' does not exist.",
                "No file name pattern is set.",
                "Unsupported image file extension 'bmp'.",
                "Printer 'FileLink PDF Printer' is not installed.",
            };
            using (RegistryKey devices = Registry.CurrentUser.OpenSubKey(Rig.PrintersKey + "Devices", true))
            {
                object pdfPrinter = devices.GetValue("FileLink PDF Printer");
                // The printer entry stays deleted for all four cases, but only the last one gets
                // as far as switching printers; "bmp" fails on the extension first.
                devices.DeleteValue("FileLink PDF Printer");
                try
                {
                    for (int i = 0; i < changes.Length; i++)
                    {
                        rig.SavePreferences(changes[i]);
                        Caller caller = new Caller();
                        caller.Handler.WriteSelectedFiles();
                        Assert.Equal(messages[i], caller.Wait().Error);
                        Assert.Equal(new[] { "started", "error" }, caller.Events);
                    }
                }
                finally
                {
                    devices.SetValue("FileLink PDF Printer", pdfPrinter);
                }
            }
            // After all the failures, the default printer must still be the one Rig set up.
            Assert.Equal("Office Printer", Printers.GetDefaultPrinter());
        }

        [Fact]
        public void RunAfterProgramGetsTheQuotedFiles()
        {
            string script = Path.Combine(rig.Dir, "after.sh");
            // The script writes each argument on its own line, so one line per file appears only
            // if every path, including the space in the folder name, is passed as a single
            // argument. The test needs /bin/sh and chmod.
            File.WriteAllText(script, "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$0.out\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Rig.SubKey + @"\Extensions"))
                key.SetValue("RunAfterProgram", script);
            try
            {
                rig.SavePreferences(p => p.EXTFileExtension = "");
                Caller caller = new Caller();
                caller.Handler.WriteSelectedFiles();
                string[] files = caller.Wait().Files;
                string output = script + ".out";
                // The program runs after the completion event, so the test polls for up to 10
                // seconds until the output has one line per file.
                for (int i = 0; i < 100 && !(File.Exists(output) && File.ReadAllLines(output).Length == files.Length); i++)
                    Thread.Sleep(100);
                Assert.Equal(files, File.ReadAllLines(output));
            }
            finally
            {
                // Removing the key keeps later tests from running the script.
                Registry.LocalMachine.DeleteSubKeyTree(Rig.SubKey);
            }
        }

        [Fact]
        public void TheDefaultPrinterIsPutBack()
        {
            // The uppercase "TIF" checks both the case-insensitive printer choice and the
            // lowercase ".tif" file name.
            rig.SavePreferences(p => p.EXTFileExtension = "TIF");
            Caller caller = new Caller();
            caller.Handler.WriteSelectedFiles();
            Assert.Equal(BasePath(rig.Workstation.CurrentTest) + ".tif", caller.Wait().Files[0]);
            Assert.Equal("Office Printer", Printers.GetDefaultPrinter());

            // the workstation quits while FileLink's printer is the default
            Printers.OriginalPrinter = "Office Printer";
            Printers.SetAsDefaultPrinter("FileLink TIF Printer");
            rig.Workstation.Quit();
            Assert.Equal("Office Printer", Printers.GetDefaultPrinter());
            Assert.Equal("", Printers.OriginalPrinter);

            // The served object is replaced under the same URI, so later tests in this fixture
            // reach a new server object instead of the one that handled the quit.
            RemotingServices.Disconnect(rig.Server);
            rig.Server = new _RemotableClass();
            RemotingServices.Marshal(rig.Server, "RemotableType");
        }
    }
}
