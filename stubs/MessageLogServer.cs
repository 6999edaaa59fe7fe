// Stand-in for Quabetro.Elneto.MessageLogServer.CommonLibrary, the client of the maker's message
// log server, which cannot be had here: each line goes to Trace and to standard error instead.
using System;
using System.Diagnostics;

namespace Quabetro.Elneto.MessageLogServer.CommonLibrary
{
    public enum MLSMessageTypes { Error, Diag }

    public static class ManageAndExecute
    {
        public static void WriteDebugTextToMlsAndToTrace(string application, string method, string text, MLSMessageTypes messageType = MLSMessageTypes.Error)
        {
            string line = string.Format("{0} {1}.{2}: {3}", messageType, application, method, text);
            Trace.WriteLine(line);
            Console.Error.WriteLine(line);
        }
    }
}
