using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Windows.Foundation.Diagnostics;

namespace Sydevex.Microsoft.SDK
{
	/// <summary>
	/// A logger that appends lines to a file named after it in the local application data folder.
	/// </summary>
	public sealed class SydevexFileLogger
	{
		private static readonly Dictionary<string, SydevexFileLogger> _Instances = new Dictionary<string, SydevexFileLogger>();

		private readonly object _Lock = new object();
		private readonly string _FilePath;
		private StreamWriter _Writer;

		private SydevexFileLogger(string name)
		{
			string folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
			_FilePath = Path.Combine(folder, name + ".log");
		}

		/// <summary>
		/// The one logger of this name.
		/// </summary>
		public static SydevexFileLogger GetInstance(string name)
		{
			lock (_Instances)
			{
				SydevexFileLogger logger;
				if (!_Instances.TryGetValue(name, out logger))
				{
					logger = new SydevexFileLogger(name);
					_Instances.Add(name, logger);
				}
				return logger;
			}
		}

		public bool IsLoggingEnabled
		{
			get { lock (_Lock) { return _Writer != null; } }
		}

		/// <summary>
		/// Opens the log file for appending.
		/// </summary>
		public void StartLogging()
		{
			lock (_Lock)
			{
				if (_Writer == null)
				{
					_Writer = new StreamWriter(_FilePath, true);
				}
			}
		}

		/// <summary>
		/// Appends a line with the level and the message, while logging is enabled.
		/// </summary>
		public void LogMessage(string message, LoggingLevel level)
		{
			lock (_Lock)
			{
				if (_Writer != null)
				{
					_Writer.WriteLine("{0}: {1}", level, message);
				}
			}
		}

		/// <summary>
		/// Flushes the lines logged so far to the file.
		/// </summary>
		public Task PrepareToSuspendAsync()
		{
			lock (_Lock)
			{
				if (_Writer != null)
				{
					_Writer.Flush();
				}
			}
			return Task.CompletedTask;
		}
	}
}
