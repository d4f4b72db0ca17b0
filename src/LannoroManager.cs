/*
 * Runs a console synchronization: it hooks Sync's events to print the scenario lists and each
 * finished file, starts the sync with two console questions, then polls Tick every 100 ms until
 * the result is no longer SyncInProgress. The exit code is 0 for Ok and 1 for every other result.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Lannoro.Client
{
    // the program: runs one synchronization with the scenario server and prints how it went
    sealed class LannoroManager
    {
        // asks the user about the scenarios of these names
        public delegate SyncAnswer SyncUpdateCallback(List<string> names);

        static int Main(string[] args)
        {
            var sync = new Sync();
            sync.OnWhitelistUpdated += (sender, e) =>
            {
                PrintScenarios("In use", e.used);
                PrintScenarios("To download", e.removed);
            };
            // A task with an empty taskName, such as the acknowledgement task, is shown by its url
            // instead.
            sync.OnFileDownloaded += (sender, e) =>
                Console.WriteLine("Finished {0}: {1}", e.result.task.taskName != "" ? e.result.task.taskName : e.result.task.task.url, e.result.result);

            // The first callback asks with "Update" and the second with "Download"; each blocks
            // while it reads the console.
            sync.Start(names => Ask("Update", names), names => Ask("Download", names));

            string shown = null;
            while (true)
            {
                int progress;
                string currentFile;
                List<string> failedScenarios;
                Result result = sync.Tick(out progress, out currentFile, out failedScenarios);
                if (result != Result.SyncInProgress)
                {
                    Console.WriteLine("Result: " + result);
                    foreach (var name in failedScenarios)
                        Console.WriteLine("Failed: " + name);
                    return result == Result.Ok ? 0 : 1;
                }
                string line = String.Format("Progress {0}% {1}", progress, currentFile);
                // A line is printed only when the progress or file name has changed since the last
                // one, so the 100 ms polling does not repeat identical lines.
                if (line != shown)
                    Console.WriteLine(shown = line);
                Thread.Sleep(100);
            }
        }

        static void PrintScenarios(string title, List<BasicScenarioInfo> scenarios)
        {
            Console.WriteLine(title + ":" + (scenarios == null ? " none" : ""));
            if (scenarios != null)
                foreach (var s in scenarios)
                    Console.WriteLine("  {0} {1}", s.scenarioName, s.expireInfo);
        }

        // y is Confirm, n is Deny, anything else or the end of input is Cancel
        static SyncAnswer Ask(string question, List<string> names)
        {
            Console.WriteLine("{0} {1}? [y/n]", question, String.Join(", ", names));
            string answer = Console.ReadLine();
            // Only an exact lower-case y or n counts; "Y", " y", or the null that ReadLine returns
            // at the end of input all give Cancel.
            if (answer == "y")
                return SyncAnswer.Confirm;
            if (answer == "n")
                return SyncAnswer.Deny;
            return SyncAnswer.Cancel;
        }
    }
}
