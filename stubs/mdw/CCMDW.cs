// Stand-in for the MDW workstation's COM class: connects to the running workstation stand-in over IPC,
// raises the workstation's events and passes its calls on.
using System;
using System.Reflection;

namespace CCMDW
{
    public delegate void _ApplicationEvents_OnQuitEventHandler();
    public delegate void _ApplicationEvents_OnSelectPatientEventHandler(CcBase.IPatient Patient);
    public delegate void _ApplicationEvents_OnSelectTestEventHandler(CcBase.ITest Test);
    public delegate void _ApplicationEvents_OnNewInterpretationEventHandler(CcBase.ITest Test);
    public delegate void _ApplicationEvents_OnNewTestEventHandler(CcBase.ITest Test);
    public delegate void _ApplicationEvents_OnUpdateTestEventHandler(CcBase.ITest Test);

#pragma warning disable 67 // raised through Raise
    public class MDWClass : MarshalByRefObject
    {
        public event _ApplicationEvents_OnQuitEventHandler OnQuit;
        public event _ApplicationEvents_OnSelectPatientEventHandler OnSelectPatient;
        public event _ApplicationEvents_OnSelectTestEventHandler OnSelectTest;
        public event _ApplicationEvents_OnNewInterpretationEventHandler OnNewInterpretation;
        public event _ApplicationEvents_OnNewTestEventHandler OnNewTest;
        public event _ApplicationEvents_OnUpdateTestEventHandler OnUpdateTest;

        private readonly Workstation workstation = (Workstation)Activator.GetObject(typeof(Workstation), "ipc://MDW/Workstation");

        public MDWClass()
        {
            workstation.Connect(this);
        }

        public CcBase.IPatient Patient
        {
            get { return workstation.Patient; }
        }

        public CcBase.ITest CurrentTest()
        {
            return workstation.CurrentTest;
        }

        public bool TestExists(string ID)
        {
            return workstation.TestExists(ID);
        }

        public void SelectTest(string ID)
        {
            workstation.SelectTest(ID);
        }

        public void Print()
        {
            workstation.Print();
        }

        // Called by the workstation: raises the event of that name with its argument.
        public void Raise(string EventName, object Argument)
        {
            Delegate handlers = (Delegate)GetType().GetField(EventName, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(this);
            if (handlers != null)
            {
                handlers.DynamicInvoke(Argument == null ? new object[0] : new object[] { Argument });
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
