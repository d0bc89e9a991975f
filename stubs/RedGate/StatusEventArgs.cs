// Part of the comparison engine's plain stand-in (the engine itself is not to be had here).
using System;

namespace RedGate.Shared.Utils
{
    /// <summary>
    /// Handles a status report from the engine.
    /// </summary>
    public delegate void StatusEventHandler(object sender, StatusEventArgs e);

    /// <summary>
    /// A status report: a message and how far the work has come, from 0 to 100.
    /// </summary>
    public class StatusEventArgs : EventArgs
    {
        private string m_Message;
        private int m_Percentage;

        public StatusEventArgs(string message, int percentage)
        {
            m_Message = message;
            m_Percentage = percentage;
        }

        public string Message
        {
            get { return m_Message; }
        }

        public int Percentage
        {
            get { return m_Percentage; }
        }
    }
}
