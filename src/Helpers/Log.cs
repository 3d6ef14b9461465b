/*
 * Appends timestamped lines to one of three text files (errors, run trace, events) in a per-day
 * Logs folder beside the executable. The folder is created on demand, and all three writers share
 * one lock so lines from different threads do not interleave. Each entry reads "time : uuid :
 * method -> message", and the method part is dropped when it is blank.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace UpdaterV2.Helpers
{
    public static class Log
    {

		private static readonly object logLock = new object();
		/// <summary>
		/// The date is fixed once, at type initialization, from the current culture's short date. A
		/// process running past midnight keeps writing to the earlier day's folder.
		/// </summary>
		public static string logYolu = $"{Path.GetDirectoryName(Application.ExecutablePath)}\\Logs\\update-{DateTime.Now.ToShortDateString()}\\";


		/// <summary>
		/// This check runs outside the lock. CreateDirectory does not fail when another thread has
		/// already made the folder.
		/// </summary>
		private static void LogKlasoruKontrol()
		{
			if (!Directory.Exists(logYolu))
				Directory.CreateDirectory(logYolu);
		}

		public static void HataLoguYaz(string mesaj, string method = "", string uuid = "")
		{
			LogKlasoruKontrol();
			lock (logLock)
			{
				using (StreamWriter sw = File.AppendText(logYolu + "LogError.txt"))
				{
					if (!string.IsNullOrWhiteSpace(method))
					{
						sw.WriteLine($"{DateTime.Now.ToString()} : {uuid} : {method} -> {mesaj}");
					}
					else
					{
						sw.WriteLine($"{DateTime.Now.ToString()} : {uuid} : {mesaj}");
					}
					sw.Close();
				}
			}

		}

		public static void CalismaLogu(string mesaj, string method = "", string uuid = "")
		{
			LogKlasoruKontrol();
			lock (logLock)
			{
				using (StreamWriter sw = File.AppendText(logYolu + "LogCalisma.txt"))
				{
					if (!string.IsNullOrWhiteSpace(method))
					{
						sw.WriteLine($"{DateTime.Now.ToString()} : {uuid} : {method} -> {mesaj}");
					}
					else
					{
						sw.WriteLine($"{DateTime.Now.ToString()} : {uuid} : {mesaj}");
					}
					sw.Close();
				}
			}

		}
		public static void EventLogu(string mesaj, string method = "", string uuid = "")
		{
			LogKlasoruKontrol();
			lock (logLock)
			{
				using (StreamWriter sw = File.AppendText(logYolu + "Event.txt"))
				{
					if (!string.IsNullOrWhiteSpace(method))
					{
						sw.WriteLine($"{DateTime.Now.ToString()} : {uuid} : {method} -> {mesaj}");
					}
					else
					{
						sw.WriteLine($"{DateTime.Now.ToString()} : {uuid} : {mesaj}");
					}
					sw.Close();
				}
			}

		}

	}
}
