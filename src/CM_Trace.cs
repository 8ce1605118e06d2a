/*
 * Records one traced command with its arguments, source, message and the local time of
 * construction, and renders them as one fixed-width line.
 */
using System;

namespace IXVEVO.ClientManagement
{
    public class CM_Trace
    {
        public string Cmd { get; }
        public string Args { get; }
        public string Source { get; }
        public string Message { get; }
        private DateTime Timestamp { get; }
        private const string Level = "TRACE";
        public override string ToString()
        {
            // Columns are left-aligned and padded to 20, 15, 15, 15 and 30 characters; longer
            // values are not cut and push later columns to the right.
            return string.Format("{0,-20} {1,-15} {2,-15} {3,-15} {4,-30} {5}", 
                Timestamp.ToString(), Level, Cmd, Args, Source, Message);
        }

        public CM_Trace(string cmd, string args, string src, string msg)
        {
            Cmd = cmd;
            Args = args;
            Source = src;
            Message = msg;
            Timestamp = DateTime.Now;
        }
    }
}
