using Crestron.SimplSharp;                         	// For Basic SIMPL# Classes

namespace Crestron.PeldevioAPI
{
    /// <summary>
    /// Writes to the controller console with a fixed prefix so output from each feature can be told
    /// apart.
    /// </summary>
    public class Log
    {
        private string prefix;

        public Log()
        {
            this.prefix = "[PeldevioAPI] ";
        }
        /// <summary>
        /// For feature "LpecClient" the prefix is "[PeldevioAPI/LpecClient] ".
        /// </summary>
        public Log(string feature)
        {
            this.prefix = "[PeldevioAPI/" + feature + "] ";
        }

        public void Print(string message)
        {
            CrestronConsole.PrintLine(this.prefix + message);
        }
    }
}
