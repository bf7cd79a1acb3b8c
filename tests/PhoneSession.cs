using System;
using System.Collections.Generic;
using System.IO;
using _0800_Wizard;
using _0800_Wizard.Models;
using StandIn;

namespace Wizard.Tests
{
    /// <summary>
    /// The app on the stand-in phone, as a user drives it: a new install (isolated storage
    /// cleared), optionally with the API server stand-in on a free loopback port; without it the
    /// app's API address points at a closed local port.
    /// </summary>
    internal sealed class PhoneSession : IDisposable
    {
        private readonly StringWriter output = new StringWriter();
        private readonly Queue<string> answers = new Queue<string>();
        private readonly StringWriter serverLog = new StringWriter();

        public PhoneSession(bool server = true, bool tutorialShown = true)
        {
            Phone.ClearStorage();
            if (server)
            {
                Server = new ApiServer.Server(Path.Combine(AppContext.BaseDirectory, "sample-data.json"), TextWriter.Synchronized(serverLog));
                Server.Start(0);
            }
            Environment.SetEnvironmentVariable("WIZARD_API_URL", server ? Server.ApiUrl : "http://127.0.0.1:1/API/");
            if (tutorialShown)
            {
                StorageHelper.GetInstance().SaveApplicationSettings(new ApplicationSettings { HasShownTutorial = true });
            }
            Start = Launch();
        }

        public ApiServer.Server Server { get; }

        /// <summary>The server's log: a line for each request and each mail it would send.</summary>
        public string ServerLog
        {
            get { return serverLog.ToString(); }
        }

        /// <summary>What the phone showed when the app started.</summary>
        public string Start { get; private set; }

        public bool Ended
        {
            get { return phone.Ended; }
        }

        private Phone phone;

        /// <summary>Starts the app again on the same phone (its storage kept).</summary>
        public string Launch()
        {
            phone = new Phone(output, () => answers.Count > 0 ? answers.Dequeue() : null);
            int from = output.GetStringBuilder().Length;
            phone.Start();
            return output.ToString().Substring(from);
        }

        /// <summary>Carries out the commands; an OK/Cancel message box takes the next answer given.</summary>
        public string Do(string commands, params string[] boxAnswers)
        {
            foreach (string answer in boxAnswers)
            {
                answers.Enqueue(answer);
            }
            int from = output.GetStringBuilder().Length;
            foreach (string command in commands.Split('\n'))
            {
                phone.Execute(command);
            }
            return output.ToString().Substring(from);
        }

        /// <summary>Taps each digit of the number on the keypad.</summary>
        public string Dial(string number)
        {
            return Do(String.Join("\n", Array.ConvertAll(number.ToCharArray(), c => "tap " + c)));
        }

        /// <summary>The last screen that the output shows.</summary>
        public static string LastScreen(string shown)
        {
            return shown.Substring(Math.Max(0, shown.LastIndexOf("=== ", StringComparison.Ordinal)));
        }

        public void Dispose()
        {
            Server?.Dispose();
            Environment.SetEnvironmentVariable("PHONE_CONTACTS", null);
        }
    }
}
