// Stand-in for the phone itself, the part of it that the app's code reaches: who answers a message
// box, the record of what the phone did for the app, the frame on screen, and how the app ended.
// The stand-in phone program (stubs/Phone) sets and reads these.
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Phone.Controls;

namespace StandIn
{
    public static class PhoneHost
    {
        /// <summary>Answers a message box: caption, text and buttons in, the button chosen out.</summary>
        public static Func<string, string, MessageBoxButton, MessageBoxResult> MessageBoxHandler;

        /// <summary>What the phone did for the app (calls dialled, mails composed...), oldest first.</summary>
        public static readonly List<string> Records = new List<string>();

        public static PhoneApplicationFrame Frame { get; internal set; }

        /// <summary>The exception that ended the app, when one went unhandled.</summary>
        public static Exception EndedBy { get; internal set; }

        internal static MessageBoxResult AnswerMessageBox(string caption, string text, MessageBoxButton button)
        {
            return MessageBoxHandler == null ? MessageBoxResult.OK : MessageBoxHandler(caption, text, button);
        }

        internal static void Record(string what)
        {
            lock (Records)
            {
                Records.Add(what);
            }
        }
    }
}
