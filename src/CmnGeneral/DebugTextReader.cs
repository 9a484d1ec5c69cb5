namespace CmnGeneral
{
    using System;
    using System.IO;

    /// <summary>
    /// Simple text reader that logs text read from a real reader.
    /// </summary>
    public class DebugTextReader : TextReader
    {
        /// <summary>
        /// If true, the <see cref="Dispose(bool)"/> method will call
        /// <see cref="TextReader.Close()"/> on the sub-reader.
        /// </summary>
        public bool AutoClose { get; set; }
        private static readonly log4net.ILog log = log4net.LogManager.
            GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        protected TextReader m_Reader;

        /// <summary>
        /// Initialize a DebugTextReader.
        /// </summary>
        /// <param name="reader">Source of the data read by this
        /// reader.</param>
        public DebugTextReader(TextReader reader) {
            // A null reader is not rejected here; it fails at the first read, peek or close.
            m_Reader = reader;
            AutoClose = true;
        }

        /// <summary>
        /// IDisposable interface. Also see the AutoClose property.
        /// </summary>
        /// <param name="disposing">true from Dispose, false from destructor.</param>
        protected override void Dispose(bool disposing) {
            if (disposing && AutoClose) {
                // Only on the Dispose path; the finalizer path leaves the sub-reader alone.
                m_Reader.Close();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// See TextReader.Peek()
        /// </summary>
        /// <returns>Character reported by m_Reader.</returns>
        public override int Peek() {
            // Not logged, because Peek consumes nothing.
            return m_Reader.Peek();
        }

        /// <summary>
        /// See TextReader.Read()
        /// </summary>
        /// <returns>Character reported by m_Reader.</returns>
        public override int Read() {
            int result = m_Reader.Read();
            // At end of stream result is -1; the value is logged as an integer code, not as a
            // character.
            log.DebugFormat("Read a single character ({0})", result);
            return result;
        }

        /// <summary>
        /// See TextReader.Read(char[],int,int)
        /// </summary>
        /// <param name="buffer"> Destination buffer.</param>
        /// <param name="index">First character index in buffer to write data to.</param>
        /// <param name="count">Maximum number of characters to read.</param>
        /// <returns>Actual number of characters read.</returns>
        public override int Read(char[] buffer, int index, int count) {
            int result = m_Reader.Read(buffer, index, count);
            // Only the first result characters after index are logged, so the text matches exactly
            // what the call filled in. At end of stream result is 0 and an empty string is logged.
            // The string is built on every call, whether or not debug logging is enabled.
            log.DebugFormat("Read {0} characters: \"{1}\"", result,
                new String(buffer, index, result));
            return result;
        }

        /// <summary>
        /// See TextReader.ReadBlock(char[],int,int)
        /// </summary>
        /// <param name="buffer"> Destination buffer.</param>
        /// <param name="index">First character index in buffer to write data to.</param>
        /// <param name="count">Maximum number of characters to read.</param>
        /// <returns>Actual number of characters read.</returns>
        public override int ReadBlock(char[] buffer, int index, int count) {
            int result = m_Reader.ReadBlock(buffer, index, count);
            log.DebugFormat("Read {0} characters: \"{1}\"", result,
                new String(buffer, index, result));
            return result;
        }
    }
}
