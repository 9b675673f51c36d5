// Stand-in for the MDW workstation's CcBase types: the patient and the test that it hands to its callers.
using System;

namespace CcBase
{
    public interface IPatient
    {
        string Number { get; }
        string Last { get; }
        string First { get; }
    }

    public interface ITest
    {
        string ID { get; }
        string TestType { get; }
        DateTime DateTime { get; }
        string Interpretation { get; }
    }

    [Serializable]
    public class Patient : IPatient
    {
        public string Number { get; set; }
        public string Last { get; set; }
        public string First { get; set; }
    }

    [Serializable]
    public class Test : ITest
    {
        public string ID { get; set; }
        public string TestType { get; set; }
        public DateTime DateTime { get; set; }
        public string Interpretation { get; set; }
        public Patient Patient { get; set; }
    }
}
