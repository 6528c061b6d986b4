/*
 * Stand-in for the WMI query that Mono lacks (System.Management's ManagementObjectSearcher.Get):
 * answers the one query FuelPump asks, "SELECT ParentProcessId FROM Win32_Process WHERE
 * ProcessId = N", from the process table in /proc. Any other query finds nothing.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex PARENT_QUERY =
            new Regex(@"^SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = (\d+)$", RegexOptions.IgnoreCase);

        private readonly string _query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var match = PARENT_QUERY.Match(_query);
            var stat = match.Success ? "/proc/" + match.Groups[1].Value + "/stat" : null;
            if (stat == null || !File.Exists(stat))
                return new ManagementObjectCollection(null);
            // "pid (name) state ppid ...": the name may hold spaces, so count from its closing parenthesis.
            var text = File.ReadAllText(stat);
            var fields = text.Substring(text.LastIndexOf(')') + 2).Split(' ');
            return new ManagementObjectCollection(new ManagementBaseObject(UInt32.Parse(fields[1])));
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IDisposable
    {
        private readonly ManagementBaseObject _row;

        internal ManagementObjectCollection(ManagementBaseObject row) { _row = row; }

        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(_row);

        public void Dispose() { }

        public class ManagementObjectEnumerator : IDisposable
        {
            private ManagementBaseObject _row;

            internal ManagementObjectEnumerator(ManagementBaseObject row) { _row = row; }

            public ManagementBaseObject Current { get; private set; }

            public bool MoveNext()
            {
                Current = _row;
                _row = null;
                return Current != null;
            }

            public void Dispose() { }
        }
    }

    public class ManagementBaseObject
    {
        private readonly UInt32 _parentProcessId;

        internal ManagementBaseObject(UInt32 parentProcessId) { _parentProcessId = parentProcessId; }

        public object this[string propertyName] =>
            propertyName == "ParentProcessId" ? (object)_parentProcessId : throw new ArgumentException(propertyName);
    }
}
