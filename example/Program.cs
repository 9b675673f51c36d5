// Example caller of FileLink's COM classes, as a button in the workstation, an EMR or a settings dialog would call them.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using RenbeTor.IWS.FileLink;

static class Program
{
    /// <summary>
    /// The first argument picks the mode: "prefs" with an optional "global" and Name=Value pairs,
    /// or "write" with an optional test ID. Anything else prints the usage and returns 2, and the
    /// other paths return 0 on success and 1 on failure.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "prefs")
            return Prefs(args.Skip(1).ToArray());
        if (args.Length > 0 && args[0] == "write")
            return Write(args.Length > 1 ? args[1] : null);
        Console.WriteLine("usage: example.exe prefs [global] [Name=Value ...] | example.exe write [testId]");
        return 2;
    }

    static int Prefs(string[] args)
    {
        Configuration configuration = new Configuration();
        try
        {
            // With no further arguments the preferences are only loaded and printed; a failing
            // load reaches the outer catch and gives exit code 1.
            if (args.Length == 0)
            {
                configuration.LoadPreferences();
            }
            else
            {
                try
                {
                    configuration.LoadPreferences();
                }
                catch (Exception)
                {
                    // When preferences are being set, a failed load starts from a new Preferences
                    // object, so a first save still works.
                    configuration.Preferences = new Preferences();
                }

                bool global = args[0] == "global";
                foreach (string arg in args.Skip(global ? 1 : 0))
                {
                    // The split stops at the first '=', so "FileOutputPattern=a=b" sets
                    // FileOutputPattern to "a=b". The name must match an IPreferences property
                    // exactly, and the value is converted to that property's type, for example
                    // "true" for a bool.
                    string[] pair = arg.Split(new[] { '=' }, 2);
                    PropertyInfo property = typeof(IPreferences).GetProperty(pair[0]);
                    if (property == null || pair.Length < 2)
                        throw new ArgumentException("Not a preference: " + arg);
                    property.SetValue(configuration.Preferences, Convert.ChangeType(pair[1], property.PropertyType));
                }
                // The "global" keyword saves under PreferenceType.Global; without it the
                // preferences are saved for the current user.
                configuration.SavePreferences(global ? PreferenceType.Global : PreferenceType.CurrentUser);
            }

            foreach (PropertyInfo property in typeof(IPreferences).GetProperties())
                Console.WriteLine(property.Name + "=" + property.GetValue(configuration.Preferences));
            return 0;
        }
        catch (Exception ex)
        {
            // A setter exception that comes through PropertyInfo.SetValue arrives wrapped in a
            // TargetInvocationException, so the inner message is appended to show the real cause.
            Console.WriteLine(ex.Message + (ex.InnerException == null ? "" : ": " + ex.InnerException.Message));
            return 1;
        }
    }

    static int Write(string testId)
    {
        MDWClassHandler handler = new MDWClassHandler();
        // The write ends asynchronously through the events below. Completion and error both set
        // this event, and only completion sets completed.
        ManualResetEvent done = new ManualResetEvent(false);
        bool completed = false;

        handler.FileWriteStarted += () => Console.WriteLine("FileWriteStarted");
        handler.FileWriteCompleted += (ref string[] FileList) =>
        {
            foreach (string file in FileList)
                Console.WriteLine("FileWriteCompleted: " + file);
            completed = true;
            done.Set();
        };
        handler.FileWriteError += (int ErrorID, string Msg, ref bool Handled) =>
        {
            Console.WriteLine("FileWriteError " + ErrorID + ": " + Msg);
            done.Set();
        };

        try
        {
            // A null testId writes the workstation's current test. An exception thrown by the call
            // itself, for example an unknown test ID, is reported here and no event follows.
            if (testId == null)
                handler.WriteSelectedFiles();
            else
                handler.WriteSelectedFilesEx(testId);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
            return 1;
        }

        // A write that has not ended within a minute, or that ended in FileWriteError, gives exit
        // code 1.
        done.WaitOne(TimeSpan.FromMinutes(1));
        return completed ? 0 : 1;
    }
}
