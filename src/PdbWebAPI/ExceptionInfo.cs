/*
 * Turns an exception into a string dictionary and back, so its details can travel as plain
 * key/value data; RemoteException reads the same five fixed keys that the ExceptionInfo
 * constructor writes.
 */
using System;
using System.Collections.Generic;

namespace PdbWebAPI
{
    public class ExceptionInfo : Dictionary<string, string>
    {
        public ExceptionInfo() { }

        /// <summary>
        /// Capacity is the Data entry count plus the five fixed keys; Data is copied first, so a
        /// Data key such as "Message" is overwritten by the fixed value.
        /// </summary>
        public ExceptionInfo(Exception ex) : base(ex.Data.Count + 5)
        {
            foreach (var key in ex.Data.Keys)
                this[key.ToString()] = ex.Data[key]?.ToString();
            this["HelpLink"] = ex.HelpLink;
            this["HResult"] = ex.HResult.ToString();
            this["Message"] = ex.Message;
            this["Source"] = ex.Source;
            this["StackTrace"] = ex.StackTrace;
        }
    }

    public class RemoteException : Exception
    {
        protected ExceptionInfo m_Data;

        public RemoteException(ExceptionInfo data)
        {
            m_Data = data;
            HelpLink = m_Data["HelpLink"];
            // The dictionary indexer throws KeyNotFoundException when a key is absent, and
            // int.Parse throws on a non-numeric HResult.
            HResult = int.Parse(m_Data["HResult"]);
            Source = m_Data["Source"];
        }
        public override System.Collections.IDictionary Data => m_Data;
        public override string Message => m_Data["Message"];
        public override string StackTrace => m_Data["StackTrace"];
    }
}
