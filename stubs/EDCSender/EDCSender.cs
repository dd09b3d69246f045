// Plain stand-in for the host application's EDCSender assembly: it keeps the properties that the
// plug-in reads and writes, and prints the progress and the errors that the host would show.
using System;
using System.Collections.Generic;

namespace EDCSender
{
    public class CEDCSender
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public static readonly Guid GUID_EDCPBase = new Guid("6c1f3f0e-0b8e-4c52-9d3e-0e3c5b1a7d21");
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public int Read(string key, ref object value, IntPtr reserved)
        {
            lock (m_values)
            {
                object stored;
                if (!m_values.TryGetValue(key, out stored))
                    return S_FALSE;
                value = stored;
                return S_OK;
            }
        }

        public int Write(string key, ref object value)
        {
            lock (m_values)
            {
                m_values[key] = value;
            }
            return S_OK;
        }

        public int OnChange(Guid guid, string key, ref object value)
        {
            Write(key, ref value);
            Console.WriteLine("host: {0} = {1}", key, value);
            return S_OK;
        }

        public void Refresh()
        {
            Console.WriteLine("host: refresh");
        }
    }

    public class ErrorHandler
    {
        public void ReportError(object sender, Exception ex)
        {
            Console.WriteLine("host error: {0}", ex.Message);
        }

        public void ReportError(object sender, string message)
        {
            Console.WriteLine("host error: {0}", message);
        }

        public void ReportError(object sender, int errorCode)
        {
            Console.WriteLine("host error code: {0}", errorCode);
        }
    }
}
