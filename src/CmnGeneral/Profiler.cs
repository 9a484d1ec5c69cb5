using System;
using System.Diagnostics;
using System.Reflection;
using log4net;

namespace CmnGeneral
{
    /// <summary>
    /// Times the block of a using statement, and logs a warning naming the description when the
    /// block took longer than maxTimeMs.
    /// </summary>
    public class Profiler : IDisposable
    {
        protected string m_Description;
        protected int m_MaxTimeMs;
        protected Stopwatch m_Stopwatch;

        public Profiler(string description, int maxTimeMs)
        {
            m_Description = description;
            m_MaxTimeMs = maxTimeMs;
            m_Stopwatch = Stopwatch.StartNew();
        }

        public void Dispose()
        {
            m_Stopwatch.Stop();
            if (m_Stopwatch.ElapsedMilliseconds > m_MaxTimeMs)
                log.WarnFormat("{0} took {1} ms (more than {2} ms)", m_Description, m_Stopwatch.ElapsedMilliseconds, m_MaxTimeMs);
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
