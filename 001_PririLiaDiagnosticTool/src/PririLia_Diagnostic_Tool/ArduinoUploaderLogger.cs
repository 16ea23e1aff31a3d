/*
 * Appends each Info message to the log file given at construction, as one line starting with the
 * local time in "yyyy-MM-dd HH:mm:ss" form.
 */
using System;
using System.IO;
using ArduinoUploader;

namespace Serial_Communication_WPF
{
	public class ArduinoUploaderLogger : IArduinoUploaderLogger
	{
		private readonly string logFile;

		public ArduinoUploaderLogger(string logFile)
		{
			this.logFile = logFile;
		}

		public void Info(string message)
		{
			File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
		}
	}
}
