using System;

namespace PeldevioDriverSIMPLSharp
{
    /// <summary>
    /// All overloads write straight to the controller console, and each call ends in a newline.
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Prints message to the console with custom tag
        /// and newline at the end
        /// </summary>
        /// <param name="message">message</param>
        public void Print(string message)
        {
            Crestron.SimplSharp.CrestronConsole.PrintLine("[PeldevioDriver] " + message);
        }

        /// <summary>
        /// Overloaded Print with source
        /// </summary>
        /// <param name="source">source</param>
        /// <param name="message">message</param>
        public void Print(string source, string message)
        {
            Crestron.SimplSharp.CrestronConsole.PrintLine("[PeldevioDriver/" + source + "] " + message);
        }

        /// <summary>
        /// Tags the message with the type's short name, without its namespace, so source must not
        /// be null.
        /// </summary>
        public void Print(Type source, string message)
        {
            Crestron.SimplSharp.CrestronConsole.PrintLine("[PeldevioDriver/" + source.Name + "] " + message);
        }

        public void PrintCP(string cpId, string message)
        {
            Crestron.SimplSharp.CrestronConsole.PrintLine("[PeldevioDriver/CP: " + cpId + "] " + message);
        }

        public void PrintCP(string cpId, string message, Type source)
        {
            // The tag puts the type name before the CP id, with no space after "CP:", unlike the
            // other PrintCP overloads.
            Crestron.SimplSharp.CrestronConsole.PrintLine("[PeldevioDriver/" + source.Name + "/CP:" + cpId + "] " + message);
        }

        public void PrintCP(string cpId, string source, string message)
        {
            Crestron.SimplSharp.CrestronConsole.PrintLine("[PeldevioDriver/" + source + "/CP: " + cpId + "] " + message);
        }

        /// <summary>
        /// Prints message to the console with no custom tag
        /// (message is still appended with a newline)
        /// </summary>
        /// <param name="message">message</param>
        public void PrintRaw(string message)
        {
            Crestron.SimplSharp.CrestronConsole.PrintLine(message);
        }

        /// <summary>
        /// Prints an empty console line
        /// </summary>
        public void WhiteSpace()
        {
            // PrintLine appends its own line end after the CRLF, so this emits more than one blank
            // line on the console.
            Crestron.SimplSharp.CrestronConsole.PrintLine("\r\n");
        }
    }
}
