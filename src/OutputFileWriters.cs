/*
 * Writes one workstation test as up to three files: an image printed through a virtual printer, a
 * delimited .tfl text file and an .xml file, all named from a preference pattern. WriteFiles loads
 * the preferences, checks the output directory and the pattern, and copies the patient and test
 * fields into a TestFile. It then builds one base path and writes each format that was asked for,
 * leaving the written names in FileList. For the image, WriteImage makes a virtual printer the
 * default through Printers, has MDWClass print, waits for the file, and then restores the old
 * default printer. MDWClass is not set in this class, so it must be assigned before WriteFiles
 * runs.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Serialization;
using RenbeTor.IWS.FileLink.Properties;

namespace RenbeTor.IWS.FileLink
{
    [ComVisible(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class OutputFileWriters : MarshalByRefObject
    {
        protected CCMDW.MDWClass MDWClass;
        protected Configuration Configuration;
        protected string[] FileList;
        protected string FileOutputDirectory = "";
        protected string FormattedFileName = "";
        protected bool m_bImage = true;
        protected bool m_bTFL = true;
        protected bool m_bXML = true;

        public OutputFileWriters()
        {
            Configuration = new Configuration();
        }

        protected void WriteFiles(CcBase.ITest Test, bool Image, bool TFL, bool XML)
        {
            // FileList is cleared first, so a write that fails leaves an empty list rather than
            // the previous write's files.
            FileList = new string[0];

            if (Test == null)
            {
                throw new ApplicationException("No test is selected.");
            }

            Configuration.LoadPreferences();
            IPreferences Prefs = Configuration.Preferences;

            // Environment variables are expanded, so "%FILELINK_TEST_OUT%" becomes that variable's
            // value. A variable that is not defined stays as written and then fails the Exists
            // check.
            FileOutputDirectory = Environment.ExpandEnvironmentVariables(Prefs.FileOutputDirectory);
            if (!Directory.Exists(FileOutputDirectory))
            {
                throw new ApplicationException("Output directory '" + FileOutputDirectory + "' does not exist.");
            }

            if (string.IsNullOrEmpty(Prefs.FileOutputPattern))
            {
                throw new ApplicationException("No file name pattern is set.");
            }

            CcBase.IPatient Patient = MDWClass.Patient;
            TestFile Data = new TestFile();
            Data.PatientID = Patient.Number;
            Data.LastName = Patient.Last;
            Data.FirstName = Patient.First;
            Data.TestType = Test.TestType;
            // The date is formatted with the preference's format string and is used both in the
            // file name and in the file contents.
            Data.TestDate = Test.DateTime.ToString(Prefs.FileOutputDateFormat);
            Data.Interpretation = Test.Interpretation;

            // The placeholders are replaced case-sensitively. For example, the pattern
            // "%TESTTYPE%_%PATIENTID%_%TESTDATE%" for an ECG test of patient 12345 gives
            // "ECG_12345_" followed by the formatted date.
            FormattedFileName = Prefs.FileOutputPattern.Replace("%PATIENTID%", Data.PatientID).Replace("%TESTTYPE%", Data.TestType).Replace("%TESTDATE%", Data.TestDate);
            string BasePath = Path.Combine(FileOutputDirectory, FormattedFileName);
            // The slots hold the image, .tfl and .xml paths in that fixed order. Unused slots stay
            // null and are dropped at the end, so writing only TFL and XML gives a list of the
            // .tfl path then the .xml path.
            string[] Written = new string[3];

            // An empty extension preference skips the image without any error, even when an image
            // is requested.
            if (Image && !string.IsNullOrEmpty(Prefs.EXTFileExtension))
            {
                // The extension is lowercased in the path, so "TIF" gives ".tif", which is the
                // name WriteImage waits for.
                Written[0] = BasePath + "." + Prefs.EXTFileExtension.ToLowerInvariant();
                WriteImage(Prefs.EXTFileExtension, Written[0]);
            }

            if (TFL)
            {
                Written[1] = BasePath + ".tfl";
                string Delimiter = Prefs.FileOutputDelimiter;
                // The file has two lines, a header and the values, both in the same field order
                // and joined with the preference's delimiter.
                File.WriteAllLines(Written[1], new string[] {
                    string.Join(Delimiter, "PatientID", "LastName", "FirstName", "TestType", "TestDate", "Interpretation"),
                    string.Join(Delimiter, Data.PatientID, Data.LastName, Data.FirstName, Data.TestType, Data.TestDate, Data.Interpretation) });
            }

            if (XML)
            {
                Written[2] = BasePath + ".xml";
                using (StreamWriter Writer = new StreamWriter(Written[2]))
                {
                    new XmlSerializer(typeof(TestFile)).Serialize(Writer, Data);
                }
            }

            FileList = Array.FindAll(Written, Name => Name != null);
        }

        private void WriteImage(string Extension, string ImagePath)
        {
            string Printer;
            // The extension is matched case-insensitively. Anything other than pdf or tif throws
            // here, before the default printer is touched.
            switch (Extension.ToLowerInvariant())
            {
                case "pdf":
                    Printer = Resources.PDFPrinterName;
                    break;
                case "tif":
                    Printer = Resources.TIFPrinterName;
                    break;
                default:
                    throw new ApplicationException("Unsupported image file extension '" + Extension + "'.");
            }

            // This script tells the virtual printer which folder and base name to save to. The
            // printer is expected to add its own extension, which gives the ImagePath polled
            // below.
            File.WriteAllLines(Path.Combine(Path.GetTempPath(), Resources.TIFPrinterScriptFile), new string[] {
                "[Save]", "Folder=" + FileOutputDirectory, "BaseFileName=" + FormattedFileName });

            try
            {
                // The current default printer is saved before the switch so that the finally block
                // can put it back. If the switch throws because the printer is not installed, the
                // unchanged default is simply written back.
                Printers.OriginalPrinter = Printers.GetDefaultPrinter();
                Printers.SetAsDefaultPrinter(Printer);
                MDWClass.Print();

                // Print can return before the printer has written the file, so the code polls
                // every 100 ms for up to 30 seconds.
                DateTime Deadline = DateTime.Now.AddSeconds(30);
                while (!File.Exists(ImagePath))
                {
                    if (DateTime.Now > Deadline)
                    {
                        throw new EXTException("The image printer did not create '" + ImagePath + "'.");
                    }
                    Thread.Sleep(100);
                }
            }
            finally
            {
                // OriginalPrinter is static and shared across the process; "" means no switch is
                // pending, so clearing it marks the default as restored.
                if (!string.IsNullOrEmpty(Printers.OriginalPrinter))
                {
                    Printers.SetAsDefaultPrinter(Printers.OriginalPrinter);
                    Printers.OriginalPrinter = "";
                }
            }
        }
    }

    /// <summary>
    /// The fields of a test's .tfl and .xml files.
    /// </summary>
    public class TestFile
    {
        public string PatientID;
        public string LastName;
        public string FirstName;
        public string TestType;
        public string TestDate;
        public string Interpretation;
    }
}
