/*
 * Gives the device session one shared logger, Instance, whose SessionLog methods put the level in
 * front of each message and pass it to TuningFactory.LogError. Error adds the exception's full
 * text after " Error: " only when one is given, so Error("Upload failed") logs "ERROR Upload
 * failed" alone.
 */
using System;
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF.Common
{
    /// <summary>
    /// The device session's logger. It writes into the program's one log, TuningFactory.LogError's.
    /// </summary>
    public class DeviceSessionLogger
    {
        public static DeviceSessionLogger Instance { get; } = new DeviceSessionLogger();

        public SessionLog Logger { get; } = new SessionLog();

        public class SessionLog
        {
            public void Debug(string message)
            {
                TuningFactory.LogError("DEBUG " + message);
            }

            public void Info(string message)
            {
                TuningFactory.LogError("INFO " + message);
            }

            public void Error(string message, Exception ex = null)
            {
                TuningFactory.LogError("ERROR " + message + (ex == null ? "" : " Error: " + ex));
            }
        }
    }
}
