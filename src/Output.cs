/*
 * Runs the server side of a file-output service that is driven by a COM application instance.
 * _RemotableClass attaches to a running CCMDW.MDW object, or creates one, and listens to its
 * events. When a test is recorded, updated or interpreted, it reloads preferences, picks which
 * outputs to write, and starts a background thread. That thread writes files one request at a time
 * under a static lock, raises the started, completed and error events to remote subscribers, and
 * then launches an optional program with the written files. Configuration reads and writes
 * Preferences in the registry, under machine or user scope, choosing the scope with the newer Seq
 * value.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Reflection;
using RenbeTor.IWS.FileLink.Properties;
using Microsoft.Win32;

namespace RenbeTor.IWS.FileLink
{
    /// <summary>
    /// The object served to IPC clients; it is hidden from COM and from editors, and clients see it
    /// through the proxy.
    /// </summary>
    [Serializable]
    [ComVisible(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    public class _RemotableClass : OutputFileWriters
    {
        #region MDW Stuff

        private const string APPLICATION_LOGNAME = "Application";
        /// <summary>
        /// Static, so the last selected patient and test are shared by every instance in the
        /// process.
        /// </summary>
        private static CcBase.IPatient m_Patient = null;
        private static CcBase.ITest m_Test = null;

        #endregion

        #region Instance Methods

        public event _InternalOnFileWriteStartedRemote FileWriteStarted;
        public event _InternalOnFileWriteErrorRemote FileWriteError;
        public event _InternalOnFileWriteCompletedRemote FileWriteCompleted;

        public _RemotableClass()
        {
            try
            {
                // The assembly name becomes the event-log source; if this fails, the source stays
                // as an empty string.
                source = Assembly.GetExecutingAssembly().GetName().Name;
            }
            catch
            {
            }

            MDWConnect();
        }

        /// <summary>
        /// Finalizer release for when MDWRelease never ran; once OnQuit has released the object,
        /// mdw is null and nothing happens here.
        /// </summary>
        ~_RemotableClass()
        {
            if (mdw != null)
            {
                Marshal.ReleaseComObject(mdw);
                mdw = null;
            }
        }

        /// <summary>
        /// Returning null gives the remoted object an infinite lease, so the remoting lifetime
        /// manager never disconnects it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// GetActiveObject attaches to an already-running instance registered under this ProgID and
        /// wraps it as MDWClass; if none is running it throws, and a new instance is created
        /// instead.
        /// </summary>
        private void MDWConnect()
        {
            try
            {
                mdw = Marshal.GetActiveObject("CCMDW.MDW");
                MDWClass = (CCMDW.MDWClass)Marshal.CreateWrapperOfType(mdw, typeof(CCMDW.MDWClass));
            }
            catch
            {
                MDWClass = new CCMDW.MDWClass();
            }

            // The delegates are kept in fields so that MDWRelease can remove exactly the same
            // instances it added.
            m_delegateOnQuit = new CCMDW._ApplicationEvents_OnQuitEventHandler(MDW_OnQuit);
            m_delegateOnSelectPatient = new CCMDW._ApplicationEvents_OnSelectPatientEventHandler(MDW_OnSelectPatient);
            m_delegateOnSelectTest = new CCMDW._ApplicationEvents_OnSelectTestEventHandler(MDW_OnSelectTest);
            m_delegateOnNewInterpretation = new CCMDW._ApplicationEvents_OnNewInterpretationEventHandler(MDW_OnNewInterpretation);
            m_delegateOnNewTest = new CCMDW._ApplicationEvents_OnNewTestEventHandler(MDW_OnNewTest);
            m_delegateOnUpdateTest = new CCMDW._ApplicationEvents_OnUpdateTestEventHandler(MDW_OnUpdateTest);

            MDWClass.OnQuit += m_delegateOnQuit;
            MDWClass.OnSelectPatient += m_delegateOnSelectPatient;
            MDWClass.OnSelectTest += m_delegateOnSelectTest;
            MDWClass.OnNewInterpretation += m_delegateOnNewInterpretation;
            MDWClass.OnNewTest += m_delegateOnNewTest;
            MDWClass.OnUpdateTest += m_delegateOnUpdateTest;
        }

        /// <summary>
        /// Called when the application quits; it unsubscribes all six handlers, then releases the
        /// COM reference and clears both fields.
        /// </summary>
        private void MDWRelease()
        {
            if (MDWClass != null)
            {
                MDWClass.OnQuit -= m_delegateOnQuit;
                MDWClass.OnSelectPatient -= m_delegateOnSelectPatient;
                MDWClass.OnSelectTest -= m_delegateOnSelectTest;
                MDWClass.OnNewInterpretation -= m_delegateOnNewInterpretation;
                MDWClass.OnNewTest -= m_delegateOnNewTest;
                MDWClass.OnUpdateTest -= m_delegateOnUpdateTest;
            }

            if (mdw != null)
            {
                Marshal.ReleaseComObject(mdw);
                mdw = null;
            }

            MDWClass = null;
        }

        #endregion

        #region Processing

        /// <summary>
        /// Writes the application's current test using the output flags as they stand now.
        /// </summary>
        public void WriteSelectedFiles()
        {
            CcBase.ITest Test = MDWClass.CurrentTest();
            WriteSelectedFiles(Test);
        }

        /// <summary>
        /// Selects the named test in the application before writing it; an unknown name throws
        /// synchronously to the caller instead of going through the error event.
        /// </summary>
        public void WriteSelectedFilesEx(string Test)
        {
            if (MDWClass.TestExists(Test))
            {
                MDWClass.SelectTest(Test);
                WriteSelectedFiles();
            }
            else
                throw new ApplicationException("Test does not exist.");
        }

        /// <summary>
        /// Each request runs on its own background thread, so the caller returns at once and the
        /// thread does not keep the process alive.
        /// </summary>
        private void WriteSelectedFiles(CcBase.ITest Test)
        {
            Thread WriterThread = new Thread(new ParameterizedThreadStart(WriteFilesEx));
            WriterThread.IsBackground = true;

            // The array order, test then image, TFL and XML flags, must match the casts in
            // WriteFilesEx.
            WriterThread.Start(new object[] { Test, m_bImage, m_bTFL, m_bXML });
            // After the current flags are captured, all three reset to true, so a later manual
            // request writes every output unless an event handler sets the flags again.
            m_bImage = m_bTFL = m_bXML = true;
        }

        /// <summary>
        /// Static, so write requests from all instances run one at a time; this also protects the
        /// shared output-name fields reset in the finally block.
        /// </summary>
        private static readonly object m_StateLock = new Object();

        private void WriteFilesEx(object State)
        {
            // Starts false and goes by reference to each error handler in turn, so each handler
            // sees the value set by the one before it.
            bool pass = false;
            object[] Request = (object[])State;

            lock (m_StateLock)
            {
                try
                {
                    if (FileWriteStarted != null)
                    {
                        Delegate[] eventHandlers = null;

                        try
                        {
                            //defend against an asynchronous unsubscription between this line and the next
                            eventHandlers = FileWriteStarted.GetInvocationList();
                        }
                        catch (MemberAccessException ex)
                        {
                            //the event delegate was invoked from outside the class (and it was not public)
                            //should never happen, but rethrow
                            throw ex;
                        }

                        if (eventHandlers != null)
                        {
                            _InternalOnFileWriteStartedRemote handlerInstance = null;

                            // Each subscriber is called separately; one whose call throws is
                            // unsubscribed, and the rest still run.
                            foreach (Delegate del in eventHandlers)
                            {
                                try
                                {
                                    handlerInstance = del as _InternalOnFileWriteStartedRemote;

                                    handlerInstance();
                                }
                                catch
                                {
                                    //remove the errant delegate and continue
                                    FileWriteStarted -= handlerInstance;
                                }
                            }
                        }
                    }

                    #region Processing
                    // The actual file writing; any exception from it skips the completed event and
                    // goes to the error handlers below.
                    WriteFiles((CcBase.ITest)Request[0], (bool)Request[1], (bool)Request[2], (bool)Request[3]);
                    #endregion

                    if (FileWriteCompleted != null)
                    {
                        Delegate[] eventHandlers = null;
                        try
                        {
                            //defend against an asynchronous unsubscription between this line and the next
                            eventHandlers = FileWriteCompleted.GetInvocationList();
                        }
                        catch (MemberAccessException ex)
                        {
                            //the event delegate was invoked from outside the class (and it was not public)
                            //should never happen, but rethrow
                            throw ex;
                        }

                        if (eventHandlers != null)
                        {
                            _InternalOnFileWriteCompletedRemote handlerInstance = null;

                            foreach (Delegate del in eventHandlers)
                            {
                                try
                                {
                                    handlerInstance = del as _InternalOnFileWriteCompletedRemote;

                                    // FileList is passed by reference, so subscribers receive the
                                    // list the write produced.
                                    handlerInstance(ref FileList);
                                }
                                catch
                                {
                                    //remove the errant delegate and continue
                                    FileWriteCompleted -= handlerInstance;
                                }
                            }
                        }
                    }
                }
                catch (ApplicationException ex)
                {
                    if (FileWriteError != null)
                    {
                        Delegate[] eventHandlers = null;
                        try
                        {
                            //defend against an asynchronous unsubscription between this line and the next
                            eventHandlers = FileWriteError.GetInvocationList();
                        }
                        catch (MemberAccessException ex1)
                        {
                            //the event delegate was invoked from outside the class (and it was not public)
                            //should never happen, but rethrow
                            throw ex1;
                        }

                        if (eventHandlers != null)
                        {
                            _InternalOnFileWriteErrorRemote handlerInstance = null;

                            foreach (Delegate del in eventHandlers)
                            {
                                try
                                {
                                    handlerInstance = del as _InternalOnFileWriteErrorRemote;

                                    // ErrorID is the HRESULT that the runtime associates with the
                                    // exception.
                                    handlerInstance(Marshal.GetHRForException(ex), ex.Message, ref pass);
                                }
                                catch
                                {
                                    //remove the errant delegate and continue
                                    FileWriteError -= handlerInstance;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (FileWriteError != null)
                    {
                        Delegate[] eventHandlers = null;
                        try
                        {
                            //defend against an asynchronous unsubscription between this line and the next
                            eventHandlers = FileWriteError.GetInvocationList();
                        }
                        catch (MemberAccessException)
                        {
                        }

                        if (eventHandlers != null)
                        {
                            _InternalOnFileWriteErrorRemote handlerInstance = null;

                            foreach (Delegate del in eventHandlers)
                            {
                                try
                                {
                                    handlerInstance = del as _InternalOnFileWriteErrorRemote;

                                    handlerInstance(Marshal.GetHRForException(ex), ex.Message, ref pass);
                                }
                                catch
                                {
                                    //remove the errant delegate and continue
                                    FileWriteError -= handlerInstance;
                                }
                            }
                        }
                    }

                    try
                    {
                        LogException(ex);
                    }
                    catch
                    {
                        // Should never get to here unless there are issues with the event log
                    }
                }
                finally
                {
                    //launch any app if present
                    LaunchRunAfterProgram(FileList);

                    //reset class variables
                    FileOutputDirectory = "";
                    // These names are cleared so the next request does not reuse the previous
                    // output location or file name.
                    FormattedFileName = "";
                }
            }
        }

        /// <summary>
        /// Reads RunAfterProgram from the machine-level Extensions subkey of the preferences key; a
        /// missing key or a read error leaves it empty, and then nothing is launched.
        /// </summary>
        void LaunchRunAfterProgram(string[] FileList)
        {
            RegistryKey regVal = null;
            string sRunAfterProgram = "";
            string FileName = "";

            try
            {
                regVal = Registry.LocalMachine.OpenSubKey(Resources.PreferencesSubKey + "\\Extensions");

                if (regVal != null)
                {
                    sRunAfterProgram = Convert.ToString(regVal.GetValue("RunAfterProgram", ""));
                    regVal.Close();
                }
            }
            catch (Exception)
            {
            }

            if (!string.IsNullOrEmpty(sRunAfterProgram))
            {
                try
                {
                    foreach (string file in FileList)
                    {
                        // Quotes each path and separates them with spaces, so a and b become "a"
                        // "b" once the trailing space is trimmed.
                        FileName = FileName + "\"" + file + "\" ";
                    }

                    // Launch failures are written to the event log and never reach the writer
                    // thread.
                    Process.Start(sRunAfterProgram, FileName.Trim());
                }
                catch (Exception ex)
                {
                    try
                    {
                        // If event log problem, ignore handling exception
                        LogException(ex);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Creates the event source under the Application log on first use; callers catch the
        /// failures this can throw, for example when the process may not create sources.
        /// </summary>
        void LogException(object ExceptionObject)
        {
            if (!EventLog.SourceExists(source))
            {
                EventLog.CreateEventSource(source, APPLICATION_LOGNAME);
            }

            EventLog eventLogItem = new EventLog();
            eventLogItem.Source = source;

            string message;
            Exception ex = ExceptionObject as Exception;
            if (ex != null)
            {
                message =
                    string.Format("Exception = {0}\r\nMessage = {1}\r\nFullText = {2}",
                        ex.GetType(), ex.Message, ex.ToString());
                // WriteEntry needs an event ID from 0 to 65535, so the cast keeps the low 16 bits
                // of the HRESULT; 0x80070002 becomes event ID 2.
                eventLogItem.WriteEntry(message, EventLogEntryType.Error, (int)(ushort)Marshal.GetHRForException(ex));
            }
            else
            {
                message =
                    string.Format("Exception = {0}\r\nFullText = {1}",
                        ExceptionObject.GetType(), ExceptionObject.ToString());
                // A non-Exception object has no HRESULT, so it is logged without an event ID.
                eventLogItem.WriteEntry(message, EventLogEntryType.Error);
            }

            eventLogItem.Dispose();
        }

        #endregion

        #region MDW Event Handlers

        private void MDW_OnSelectTest(CcBase.ITest Test)
        {
            m_Test = Test;
        }

        private void MDW_OnSelectPatient(CcBase.IPatient Patient)
        {
            m_Patient = Patient;
        }

        /// <summary>
        /// Preferences are reloaded on every event, so registry changes apply without a restart;
        /// nothing is written unless at least one of the three test-updated outputs is enabled.
        /// </summary>
        private void MDW_OnUpdateTest(CcBase.ITest Test)
        {
            this.Configuration.LoadPreferences();

            if (this.Configuration.Preferences.EXTTestUpdated || this.Configuration.Preferences.TFLTestUpdated || this.Configuration.Preferences.XMLTestUpdated)
            {
                m_bImage = this.Configuration.Preferences.EXTTestUpdated;
                m_bTFL = this.Configuration.Preferences.TFLTestUpdated;
                m_bXML = this.Configuration.Preferences.XMLTestUpdated;

                // Passes the test from the event instead of the current test, using the flags just
                // set.
                WriteSelectedFiles(Test);
            }
        }

        /// <summary>
        /// Besides releasing the COM object, it restores a default printer whose name was saved
        /// earlier and clears that name, so the restore happens only once.
        /// </summary>
        void MDW_OnQuit()
        {
            MDWRelease();

            if (!string.IsNullOrEmpty(Printers.OriginalPrinter))
            {
                Printers.SetAsDefaultPrinter(Printers.OriginalPrinter);
                Printers.OriginalPrinter = "";
            }
        }

        /// <summary>
        /// Same pattern as the update handler, but it uses the test-recorded settings.
        /// </summary>
        private void MDW_OnNewTest(CcBase.ITest Test)
        {
            this.Configuration.LoadPreferences();

            if (this.Configuration.Preferences.EXTTestRecorded || this.Configuration.Preferences.TFLTestRecorded || this.Configuration.Preferences.XMLTestRecorded)
            {
                m_bImage = this.Configuration.Preferences.EXTTestRecorded;
                m_bTFL = this.Configuration.Preferences.TFLTestRecorded;
                m_bXML = this.Configuration.Preferences.XMLTestRecorded;

                WriteSelectedFiles(Test);
            }
        }

        /// <summary>
        /// Same pattern again, driven by the interpretation-added settings.
        /// </summary>
        private void MDW_OnNewInterpretation(CcBase.ITest Test)
        {
            this.Configuration.LoadPreferences();

            if (this.Configuration.Preferences.EXTInterpAdded || this.Configuration.Preferences.TFLInterpAdded || this.Configuration.Preferences.XMLInterpAdded)
            {
                m_bImage = this.Configuration.Preferences.EXTInterpAdded;
                m_bTFL = this.Configuration.Preferences.TFLInterpAdded;
                m_bXML = this.Configuration.Preferences.XMLInterpAdded;

                WriteSelectedFiles(Test);
            }
        }

        #endregion

        private CCMDW._ApplicationEvents_OnNewInterpretationEventHandler m_delegateOnNewInterpretation;
        private CCMDW._ApplicationEvents_OnNewTestEventHandler m_delegateOnNewTest;
        private CCMDW._ApplicationEvents_OnQuitEventHandler m_delegateOnQuit;
        private CCMDW._ApplicationEvents_OnUpdateTestEventHandler m_delegateOnUpdateTest;
        private CCMDW._ApplicationEvents_OnSelectPatientEventHandler m_delegateOnSelectPatient;
        private CCMDW._ApplicationEvents_OnSelectTestEventHandler m_delegateOnSelectTest;
        /// <summary>
        /// The raw COM object from GetActiveObject; it is null when a new instance was created
        /// instead.
        /// </summary>
        private object mdw;
        private static string source = "";
    }

    #region Configuration
    /// <summary>
    /// COM-visible access to the stored preferences, with a user scope and a machine scope under
    /// the same subkey path.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("73DB8903-97C4-4bbf-AF2E-F4A660985493")]
    [ComVisible(true)]
    public class Configuration : IConfiguration
    {
        private IPreferences m_Preferences;
        private string m_PreferencesSubKey;

        public Configuration()
        {
            m_PreferencesSubKey = Properties.Resources.PreferencesSubKey;
        }

        /// <summary>
        /// Switches the current domain to Windows principals so CurrentPrincipal can be tested for
        /// the Administrators role; any failure counts as not elevated.
        /// </summary>
        private bool HasElevatedPrivileges()
        {
            bool isElevated = false;

            try
            {
                AppDomain currentDomain = Thread.GetDomain();
                currentDomain.SetPrincipalPolicy(System.Security.Principal.PrincipalPolicy.WindowsPrincipal);
                System.Security.Principal.WindowsPrincipal principal = (System.Security.Principal.WindowsPrincipal)System.Threading.Thread.CurrentPrincipal;

                isElevated = principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch { }

            return isElevated;
        }

        #region IConfiguration Members

        public IPreferences Preferences
        {
            get { return m_Preferences; }
            set { m_Preferences = value; }
        }

        /// <summary>
        /// Seq works as a save timestamp: the scope saved last wins, and a missing key or value
        /// counts as 0. With machine Seq 100 and user Seq 200, user preferences load; on a tie,
        /// including 0 and 0, global ones load, which throws if the machine key does not exist.
        /// </summary>
        public void LoadPreferences()
        {
            RegistryKey keyLM = Registry.LocalMachine.OpenSubKey(m_PreferencesSubKey);
            RegistryKey keyCU = Registry.CurrentUser.OpenSubKey(m_PreferencesSubKey);
            int seqLM = 0;
            int seqCU = 0;

            if (keyLM != null)
            {
                seqLM = Convert.ToInt32(keyLM.GetValue("Seq", 0));
                keyLM.Close();
            }

            if (keyCU != null)
            {
                seqCU = Convert.ToInt32(keyCU.GetValue("Seq", 0));
                keyCU.Close();
            }

            if (seqLM >= seqCU)
            {
                LoadPreferencesByType(PreferenceType.Global);
            }
            else
            {
                LoadPreferencesByType(PreferenceType.CurrentUser);
            }
        }

        /// <summary>
        /// Builds a fresh Preferences and assigns it only after every value is read, so a failed
        /// read leaves the previous Preferences in place.
        /// </summary>
        public void LoadPreferencesByType(PreferenceType PreferenceType)
        {
            Preferences Prefs = new Preferences();

            RegistryKey regKey;
            if (PreferenceType == PreferenceType.CurrentUser)
            {
                regKey = Registry.CurrentUser.OpenSubKey(m_PreferencesSubKey);
            }
            else
            {
                regKey = Registry.LocalMachine.OpenSubKey(m_PreferencesSubKey);
            }

            if (regKey == null)
            {
                throw new Exception("Unable to open the registry key");
            }
            try
            {
                Prefs.Seq = Convert.ToInt32(regKey.GetValue("Seq", 0));
                Prefs.EXTFileExtension = Convert.ToString(regKey.GetValue("EXTFileExtension", ""));
                // Flags are stored as DWORD values; any nonzero value reads as true, and a missing
                // value reads as false.
                Prefs.EXTInterpAdded = Convert.ToBoolean(regKey.GetValue("EXTInterpAdded", 0));
                Prefs.EXTTestRecorded = Convert.ToBoolean(regKey.GetValue("EXTTestRecorded", 0));
                Prefs.EXTTestUpdated = Convert.ToBoolean(regKey.GetValue("EXTTestUpdated", 0));
                Prefs.FileOutputPattern = Convert.ToString(regKey.GetValue("FileOutputPattern", ""));
                // Environment variables such as %TEMP% stay unexpanded, so saving the value back
                // as ExpandString keeps it as it was.
                Prefs.FileOutputDirectory = Convert.ToString(regKey.GetValue("FileOutputDirectory", "", RegistryValueOptions.DoNotExpandEnvironmentNames));
                Prefs.FileOutputDateFormat = Convert.ToString(regKey.GetValue("FileOutputDateFormat", "yyyyMMddHHmmss"));
                Prefs.FileOutputDelimiter = Convert.ToString(regKey.GetValue("FileOutputDelimiter", ""));
                Prefs.TFLInterpAdded = Convert.ToBoolean(regKey.GetValue("TFLInterpAdded", 0));
                Prefs.TFLTestRecorded = Convert.ToBoolean(regKey.GetValue("TFLTestRecorded", 0));
                Prefs.TFLTestUpdated = Convert.ToBoolean(regKey.GetValue("TFLTestUpdated", 0));
                Prefs.XMLInterpAdded = Convert.ToBoolean(regKey.GetValue("XMLInterpAdded", 0));
                Prefs.XMLTestRecorded = Convert.ToBoolean(regKey.GetValue("XMLTestRecorded", 0));
                Prefs.XMLTestUpdated = Convert.ToBoolean(regKey.GetValue("XMLTestUpdated", 0));

                this.Preferences = Prefs;

                regKey.Close();
            }
            catch (Exception ex)
            {
                regKey.Close();
                throw new Exception("Unable to get value(s) from the registry", ex);
            }
        }

        /// <summary>
        /// The user scope can always be written; the machine scope needs Administrator membership,
        /// otherwise a SecurityException is thrown and wrapped like every other failure below.
        /// </summary>
        public void SavePreferences(PreferenceType PreferenceType)
        {
            try
            {
                RegistryKey regKey;

                if (PreferenceType == PreferenceType.CurrentUser)
                {
                    regKey = Registry.CurrentUser.CreateSubKey(m_PreferencesSubKey);
                }
                else if (HasElevatedPrivileges())
                {
                    regKey = Registry.LocalMachine.CreateSubKey(m_PreferencesSubKey);
                }
                else
                {
                    throw new System.Security.SecurityException("Access is denied");
                }

                if (regKey == null)
                {
                    throw new Exception("Unable to create the registry key");
                }

                DateTime currDateTime = DateTime.Now;
                DateTime epoch = new DateTime(1970, 1, 1);
                TimeSpan diff = currDateTime - epoch;

                // Seq becomes whole seconds since 1970 by the local clock, so this save outranks
                // any earlier save in either scope; 90 seconds past the epoch would give a Seq of
                // 90.
                this.Preferences.Seq = (int)diff.TotalSeconds;
                regKey.SetValue("Seq", this.Preferences.Seq, RegistryValueKind.DWord);
                regKey.SetValue("EXTFileExtension", this.Preferences.EXTFileExtension, RegistryValueKind.String);
                // Booleans are written as DWORD 1 or 0, which LoadPreferencesByType turns back
                // into true or false.
                regKey.SetValue("EXTInterpAdded", this.Preferences.EXTInterpAdded, RegistryValueKind.DWord);
                regKey.SetValue("EXTTestRecorded", this.Preferences.EXTTestRecorded, RegistryValueKind.DWord);
                regKey.SetValue("EXTTestUpdated", this.Preferences.EXTTestUpdated, RegistryValueKind.DWord);
                regKey.SetValue("FileOutputPattern", this.Preferences.FileOutputPattern, RegistryValueKind.String);
                regKey.SetValue("FileOutputDirectory", this.Preferences.FileOutputDirectory, RegistryValueKind.ExpandString);
                regKey.SetValue("FileOutputDateFormat", this.Preferences.FileOutputDateFormat, RegistryValueKind.String);
                regKey.SetValue("FileOutputDelimiter", this.Preferences.FileOutputDelimiter, RegistryValueKind.String);
                regKey.SetValue("TFLInterpAdded", this.Preferences.TFLInterpAdded, RegistryValueKind.DWord);
                regKey.SetValue("TFLTestRecorded", this.Preferences.TFLTestRecorded, RegistryValueKind.DWord);
                regKey.SetValue("TFLTestUpdated", this.Preferences.TFLTestUpdated, RegistryValueKind.DWord);
                regKey.SetValue("XMLInterpAdded", this.Preferences.XMLInterpAdded, RegistryValueKind.DWord);
                regKey.SetValue("XMLTestRecorded", this.Preferences.XMLTestRecorded, RegistryValueKind.DWord);
                regKey.SetValue("XMLTestUpdated", this.Preferences.XMLTestUpdated, RegistryValueKind.DWord);
                regKey.Close();
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to save value(s) to the registry", ex);
            }
        }
        #endregion
    }
    #endregion

    #region Preferences
    /// <summary>
    /// A plain COM-visible holder for the preference values; only the output directory is changed
    /// as it is stored.
    /// </summary>
    [Guid("A06AFB42-82BB-4b98-A475-24FF57FAD115")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class Preferences : IPreferences
    {
        private int m_Seq;
        private string m_FileOutputDirectory;
        private string m_FileOutputPattern;
        private string m_FileOutputDateFormat;
        private string m_FileOutputDelimiter;
        private bool m_TFLTestRecorded;
        private bool m_TFLInterpAdded;
        private bool m_TFLTestUpdated;
        private bool m_XMLTestRecorded;
        private bool m_XMLInterpAdded;
        private bool m_XMLTestUpdated;
        private bool m_EXTTestRecorded;
        private bool m_EXTInterpAdded;
        private bool m_EXTTestUpdated;
        private string m_EXTFileExtension;

        #region IPreferences Members

        public string EXTFileExtension
        {
            get { return m_EXTFileExtension; }
            set { m_EXTFileExtension = value; }
        }

        public bool EXTTestUpdated
        {
            get { return m_EXTTestUpdated; }
            set { m_EXTTestUpdated = value; }
        }

        public bool EXTInterpAdded
        {
            get { return m_EXTInterpAdded; }
            set { m_EXTInterpAdded = value; }
        }

        public bool EXTTestRecorded
        {
            get { return m_EXTTestRecorded; }
            set { m_EXTTestRecorded = value; }
        }

        public bool XMLTestUpdated
        {
            get { return m_XMLTestUpdated; }
            set { m_XMLTestUpdated = value; }
        }

        public bool XMLInterpAdded
        {
            get { return m_XMLInterpAdded; }
            set { m_XMLInterpAdded = value; }
        }

        public bool XMLTestRecorded
        {
            get { return m_XMLTestRecorded; }
            set { m_XMLTestRecorded = value; }
        }

        public bool TFLTestUpdated
        {
            get { return m_TFLTestUpdated; }
            set { m_TFLTestUpdated = value; }
        }

        public bool TFLInterpAdded
        {
            get { return m_TFLInterpAdded; }
            set { m_TFLInterpAdded = value; }
        }

        public bool TFLTestRecorded
        {
            get { return m_TFLTestRecorded; }
            set { m_TFLTestRecorded = value; }
        }

        public string FileOutputDateFormat
        {
            get { return m_FileOutputDateFormat; }
            set { m_FileOutputDateFormat = value; }
        }

        public string FileOutputPattern
        {
            get { return m_FileOutputPattern; }
            set { m_FileOutputPattern = value; }
        }

        public string FileOutputDelimiter
        {
            get { return m_FileOutputDelimiter; }
            set { m_FileOutputDelimiter = value; }
        }

        /// <summary>
        /// Never returns null, and never returns a trailing backslash.
        /// </summary>
        public string FileOutputDirectory
        {
            get
            {
                if (string.IsNullOrEmpty(m_FileOutputDirectory))
                {
                    return "";
                }
                else
                {
                    return m_FileOutputDirectory.TrimEnd('\\');
                }
            }
            // Null or empty becomes "", and trailing backslashes are removed, so C:\Out\\ is
            // stored as C:\Out and callers can add their own separator.
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    m_FileOutputDirectory = "";
                }
                else
                {
                    m_FileOutputDirectory = value.TrimEnd('\\');
                }
            }
        }

        public int Seq
        {
            get { return m_Seq; }
            set { m_Seq = value; }
        }
        #endregion
    }
    #endregion
}
