/*
 * Static helpers shared by the driver: a session whose id under the fixed tag serves as MainId, a
 * mutex, an optional log that callers null-check, a polling wait and a version comparison.
 */
using System;
using System.Linq;
using Crestron.PeldevioAPI;
using Crestron.SimplSharp.CrestronSockets;
using Crestron.SimplSharp;
using System.Text.RegularExpressions;

namespace PeldevioDriverSIMPLSharp
{
	public static class Tools
	{	
		public const string MainTag = "crestron";
		public static Session session = new Session();
		public static string MainId{ get { return session.GetId(MainTag); } }
		public static CMutex moduleRegisterMutex = new CMutex();
		public static Log log;

		/// <summary>
		/// Polls every 10 ms while flag is true and returns false after more than timeoutMs/10
		/// polls: 100 allows 11 sleeps, and anything under 10 gives up after one.
		/// </summary>
		public static bool Await(ref bool flag, int timeoutMs)
		{
			var timeout = 0;

			while (flag)
			{
				CrestronEnvironment.Sleep(10);
				timeout++;
				if (timeout > (timeoutMs/10))
					return false;
			}
			return true;
		}

		public static int CompareVersion(string Version1, string Version2)
		{
			// Compares digit runs as numbers up to the shorter length, so 1.10 beats 1.9 and 1.2
			// equals 1.2.1.
			Regex word = new Regex(@"([\d]+)");
			MatchCollection Version1_m = word.Matches(Version1);
			MatchCollection Version2_m = word.Matches(Version2);
			int loop = Math.Min(Version1_m.Count, Version2_m.Count);

			for (int i=0; i<loop; i++)
			{
				// compare increment
				if (Convert.ToInt32(Version1_m[i].Value) > Convert.ToInt32(Version2_m[i].Value))
					return 1;
				else if (Convert.ToInt32(Version1_m[i].Value) < Convert.ToInt32(Version2_m[i].Value))
					return -1;
			}
			return 0;
		}
	}
}
