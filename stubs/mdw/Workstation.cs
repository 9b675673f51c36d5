// Stand-in for the MDW workstation and its printers: serves IPC port "MDW", keeps patients and tests in
// memory, takes one command a line on standard input and raises the workstation's events to its clients.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using CcBase;
using Microsoft.Win32;

namespace CCMDW
{
    public class Workstation : MarshalByRefObject
    {
        private const string PrintersKey = @"Software\Microsoft\Windows NT\CurrentVersion\";
        private static readonly string[] VirtualPrinters = { "FileLink PDF Printer", "FileLink TIF Printer" };
        private static readonly string[] VirtualExtensions = { ".pdf", ".tif" };

        private readonly Dictionary<string, Patient> patients = new Dictionary<string, Patient>();
        private readonly List<Test> tests = new List<Test>();
        private readonly List<MDWClass> clients = new List<MDWClass>();
        private Patient patient;
        private Test test;

        public static Workstation Start()
        {
            Hashtable props = new Hashtable();
            props.Add("name", "MDW");
            props.Add("portName", "MDW");
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            serverProvider.TypeFilterLevel = TypeFilterLevel.Full;
            ChannelServices.RegisterChannel(new IpcChannel(props, new BinaryClientFormatterSinkProvider(), serverProvider), false);

            using (RegistryKey devices = Registry.CurrentUser.CreateSubKey(PrintersKey + "Devices"))
            using (RegistryKey windows = Registry.CurrentUser.CreateSubKey(PrintersKey + "Windows"))
            {
                foreach (string printer in VirtualPrinters)
                    devices.SetValue(printer, "winspool,FILE:");
                if (windows.GetValue("Device") == null)
                {
                    devices.SetValue("Office Printer", "winspool,LPT1:");
                    windows.SetValue("Device", "Office Printer,winspool,LPT1:");
                }
            }

            Workstation workstation = new Workstation();
            RemotingServices.Marshal(workstation, "Workstation");
            return workstation;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Connect(MDWClass client)
        {
            clients.Add(client);
        }

        private void Raise(string EventName, object Argument)
        {
            foreach (MDWClass client in clients.ToArray())
            {
                try
                {
                    client.Raise(EventName, Argument);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("A client failed and is dropped: " + ex.GetBaseException().Message);
                    clients.Remove(client);
                }
            }
        }

        public IPatient Patient
        {
            get { return patient; }
        }

        public ITest CurrentTest
        {
            get { return test; }
        }

        public bool TestExists(string ID)
        {
            return tests.Any(t => t.ID == ID);
        }

        public string SelectPatient(string Number, string Last, string First)
        {
            if (!patients.TryGetValue(Number, out patient))
                patients[Number] = patient = new Patient { Number = Number, Last = Last, First = First };
            Raise("OnSelectPatient", patient);
            return "Patient " + Number + " " + patient.Last + ", " + patient.First + " is selected.";
        }

        public string Record(string TestType)
        {
            if (patient == null)
                return "No patient is selected.";
            test = new Test { ID = "T" + (tests.Count + 1), TestType = TestType, DateTime = DateTime.Now, Interpretation = "", Patient = patient };
            tests.Add(test);
            Raise("OnNewTest", test);
            return "Test " + test.ID + " (" + TestType + ") is recorded for patient " + patient.Number + ".";
        }

        public string Interpret(string Text)
        {
            if (test == null)
                return "No test is selected.";
            test.Interpretation = Text;
            Raise("OnNewInterpretation", test);
            return "Test " + test.ID + " is interpreted.";
        }

        public string Update()
        {
            if (test == null)
                return "No test is selected.";
            Raise("OnUpdateTest", test);
            return "Test " + test.ID + " is updated.";
        }

        public string SelectTest(string ID)
        {
            Test found = tests.FirstOrDefault(t => t.ID == ID);
            if (found == null)
                return "No test " + ID + ".";
            test = found;
            patient = found.Patient;
            Raise("OnSelectTest", test);
            return "Test " + ID + " of patient " + patient.Number + " is selected.";
        }

        public string Quit()
        {
            Raise("OnQuit", null);
            return "The workstation quits.";
        }

        // Prints the current test's report on the default printer; a virtual printer saves it as its printer script says.
        public string Print()
        {
            if (test == null)
                return Say("No test is selected.");
            string report = "Patient: " + test.Patient.Number + " " + test.Patient.Last + ", " + test.Patient.First + "\r\nTest: " + test.TestType
                + "\r\nDate: " + test.DateTime + "\r\nInterpretation: " + test.Interpretation + "\r\n";
            string printer = "";
            using (RegistryKey windows = Registry.CurrentUser.OpenSubKey(PrintersKey + "Windows"))
            {
                if (windows != null)
                    printer = Convert.ToString(windows.GetValue("Device", "")).Split(',')[0];
            }
            int index = Array.IndexOf(VirtualPrinters, printer);
            if (index < 0)
                return Say("Printed test " + test.ID + " on " + printer + ".");

            string folder = "", baseFileName = "", section = "";
            foreach (string line in File.ReadAllLines(Path.Combine(Path.GetTempPath(), "FileLinkPrinter.ini")))
            {
                if (line.StartsWith("["))
                    section = line.Trim();
                else if (section == "[Save]" && line.StartsWith("Folder="))
                    folder = line.Substring(7);
                else if (section == "[Save]" && line.StartsWith("BaseFileName="))
                    baseFileName = line.Substring(13);
            }
            string path = Path.Combine(folder, baseFileName + VirtualExtensions[index]);
            File.WriteAllText(path, report);
            return Say("Printed test " + test.ID + " to " + path + ".");
        }

        private static string Say(string Text)
        {
            Console.WriteLine(Text);
            return Text;
        }

        public string Command(string Line)
        {
            string[] words = Line.Trim().Split(new[] { ' ' }, 2);
            string rest = words.Length > 1 ? words[1].Trim() : "";
            string[] args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "patient":
                    return args.Length == 3 ? SelectPatient(args[0], args[1], args[2]) : "Usage: patient <number> <last> <first>";
                case "record":
                    return args.Length == 1 ? Record(args[0]) : "Usage: record <type>";
                case "interpret":
                    return Interpret(rest);
                case "update":
                    return Update();
                case "select":
                    return SelectTest(rest);
                case "quit":
                    return Quit();
                default:
                    return "Unknown command '" + words[0] + "'; commands: patient, record, interpret, update, select, quit.";
            }
        }

        static void Main()
        {
            Workstation workstation = Start();
            Console.WriteLine("The MDW workstation stand-in is ready.");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;
                Console.WriteLine(workstation.Command(line));
                if (line.Trim() == "quit")
                    return;
            }
            Console.WriteLine(workstation.Quit());
        }
    }
}
