// Stand-in for the Crestron SIMPL# SDK (Crestron.SimplSharp.Net): HTML encoding handed on to
// System.Net.WebUtility.
namespace Crestron.SimplSharp.Net
{
    public static class HttpUtility
    {
        public static string HtmlEncode(string text)
        {
            return System.Net.WebUtility.HtmlEncode(text);
        }
    }
}
