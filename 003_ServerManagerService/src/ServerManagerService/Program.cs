using System;
using System.Collections.Generic;
using XPlatformServer;
using ServerManagerLibrary;
using SERVICE = ServerManagerService;
using ServerManagerWindowsLibrary;

namespace ServerManagerService
{
	/// <summary>
	/// Starts the XPlatformServer.Program manager class that includes a listener
	/// that spin up new threads in XPlatformServer.Pool to handle clients
	/// connect to the server.
	/// </summary>
	public class Program : System.ServiceProcess.ServiceBase
	{
		#region Properties

		/// <summary>
		/// Holds the time the server started
		/// </summary>
		public static DateTime StartedAt = DateTime.Now;

		/// <summary>
		/// The running server host, which tells the executables whether the service is stopping.
		/// </summary>
		public static XPlatformServer.Program Instance => XPlatformServer.Program.Instance;

		#endregion Properties

		#region Methods

		/// <summary>Starts the XPlatformServer.Program manager class.</summary>
		/// <param name="args">Arguments passed in.</param>
		private static void Main(string[] args)
		{
			try
			{
				// Create the commandline arguments.
				var cla = new List<string>
				{
					"Server Manager 2022",
					AboutViewModel.ProductName
				};

				// Paths are set from the fixed name before any other setup.
				CBPath.Initialize(cla[0]);

				// Caller arguments go after the two fixed entries, which the server host expects
				// first.
				if (args != null)
					cla.AddRange(args);

				// Start the base server as an emulated service if not running as a service.

				CryptographyCommands.LegacyDecrypt = Decrypt;
				// Set before the host starts so stored values can be read and written through
				// these helpers.
				CryptographyCommands.Encrypt = EncryptEx;
				CryptographyCommands.Decrypt = DecryptEx;

				new XPlatformServer.Program(cla.ToArray());
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				// Keeps the console window open so a startup error can be read.
				Console.ReadKey();
			}
		}


		public static string Decrypt(object value)
		{
			// A non-string value becomes null through the "as" cast before it reaches the helper.
			return CryptographyHelper.LegacyDecrypt(value as string);
		}

		public static string EncryptEx(object value)
		{
			return CryptographyHelper.Encrypt(value as string);
		}

		public static string DecryptEx(object value)
		{
			return CryptographyHelper.Decrypt(value as string);
		}


		#endregion Methods
	}
}
