/*
 * Sends the client's bug reports to the bug-report service: crash reports, automatic reports of
 * errors the client survived, reports the user writes, and the front end's crash dumps. Each
 * report carries the client's version and its latest log lines. The Safely… methods log a failure
 * to send instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dratavo.Common.Extensions;
using Dratavo.Logging;
using Dratavo.Logging.Writers;
using Dratavo.Radium.Desktop;
using Dratavo.Radium.Html;
using Dratavo.ServiceClients;
using Dratavo.ServiceClients.Contracts;

namespace Dratavo.Radium.BugReporting
{
    /// <summary>What led to a report.</summary>
    public enum EBugReason
    {
        ClientStartupUnexpected,
        ClientManualStart
    }

    public static class BugReportingHelper
    {
        private static readonly LogCategory Logger = new LogCategory("BugReportingHelper");
        private static readonly BugReportClient Client = new BugReportClient();

        /// <summary>The front end's crash dumps not yet sent, one exception each.</summary>
        public static IList<ElectronException> ElectronDumpExceptions => ElectronDumps().Select(dump => new ElectronException(dump)).ToList();

        public static void SubmitCrashReport(Exception exception, string contact, string description)
        {
            Submit(BugReportType.Crash, contact, description, exception);
        }

        public static void SubmitUserReport(string description, BugReportType type, string contact)
        {
            Submit(type, contact, description, null);
        }

        public static void SafelySubmitAutoReport(Exception exception, string message)
        {
            Safely(() => Submit(BugReportType.Automatic, StartupSettings.Username, message, exception));
        }

        public static void SafelySubmitAutoCrashReport(Exception exception, string message)
        {
            Safely(() => Submit(BugReportType.Crash, StartupSettings.Username, message, exception));
        }

        /// <summary>Sends each of the front end's crash dumps, then removes it.</summary>
        public static void SafelySubmitElectronCrashReport()
        {
            foreach (var dump in ElectronDumps())
            {
                Safely(() =>
                {
                    var attachments = new Dictionary<string, string> { [Path.GetFileName(dump)] = Convert.ToBase64String(File.ReadAllBytes(dump)) };
                    Submit(BugReportType.Crash, StartupSettings.Username, "The front end crashed.", new ElectronException(dump), attachments);
                    File.Delete(dump);
                });
            }
        }

        private static IEnumerable<string> ElectronDumps()
        {
            return Directory.Exists(HtmlManager.CrashDumpPath) ? Directory.GetFiles(HtmlManager.CrashDumpPath, "*.dmp") : new string[0];
        }

        private static void Submit(BugReportType type, string contact, string description, Exception exception, IDictionary<string, string> attachments = null)
        {
            Client.Submit(new BugReport
            {
                Type = type,
                Contact = contact,
                Description = description,
                Exception = exception?.CompleteDetails(),
                ClientVersion = RadiumApp.ApplicationVersion.ToString(),
                Created = DateTime.UtcNow,
                Log = ReportingLogWriter.RecentLines,
                Attachments = attachments
            });
            Logger.Info("Bug report sent", new { type });
        }

        private static void Safely(Action submit)
        {
            try
            {
                submit();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Bug report not sent.");
            }
        }
    }
}
