/*
 * Checks crash reporting in two ways. In process, a LoggedCrashDumper is fed unhandled exceptions
 * while a capturing Serilog sink and RecordedMetrics record what it logs and counts. Out of
 * process, a small program is compiled that calls AppCore's non-public unhandled-exception
 * handler, and its exit code is compared with the ExitResult code expected for each kind of auth
 * failure.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Amazon.MCP.Common;
using Amazon.MCP.Common.Exceptions;
using MCP.AppCore;
using Microsoft.CSharp;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Tests.Download;
using Xunit;

namespace Tests.Core
{
    public class CrashTests
    {
        /// <summary>
        /// Keeps every event the logger emits, in order, so the test can read the properties
        /// attached to each one.
        /// </summary>
        private class RecordedEvents : ILogEventSink
        {
            public List<LogEvent> Events { get; } = new List<LogEvent>();
            public void Emit(LogEvent logEvent) => Events.Add(logEvent);
        }

        [Fact]
        public void UnhandledExceptionsAreReportedAndCountedOnce()
        {
            var events = new RecordedEvents();
            // Log.Logger is process-wide static state, so replacing it routes the dumper's logging
            // through the static logger into the recorder.
            Log.Logger = new LoggerConfiguration().WriteTo.Sink(events).CreateLogger();
            var metrics = new RecordedMetrics();
            var dumper = new LoggedCrashDumper(new string[0], "T", metrics, true, false, true, "Dumps");

            dumper.InvokeExternalUnhandledException(this, new InvalidOperationException("one"));
            // The crash report and the fatal entry; the log is then closed.
            Assert.Equal(new[] { "Appdomain", null }, events.Events.ConvertAll(e => e.Properties.TryGetValue("CrashType", out var t) ? ((ScalarValue)t).Value.ToString() : null));
            Assert.All(events.Events, e => Assert.Equal("one", e.Exception.Message));

            dumper.InvokeExternalUnhandledException(this, new InvalidOperationException("two"));
            // After two exceptions only three counters exist: the first adds UnhandledException
            // and Crash, the second only UnhandledException, so Crash is counted once.
            Assert.Equal(new[] { "UnhandledException", "Crash", "UnhandledException" }, metrics.Counters);
        }

        /// <summary>Runs the helper's handler for an exception nobody caught in a process of its own, and gives its exit code.</summary>
        private static int ExitCodeFor(string exception)
        {
            var folder = Path.GetDirectoryName(typeof(AppCore).Assembly.Location);
            var exe = Path.Combine(folder, "CrashProbe.exe");
            // The exception text is spliced in as constructor arguments of an AggregateException,
            // so a comma-separated list becomes several inner exceptions; doubled braces in the
            // interpolated string come out as single braces.
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters(new[] { "System.dll", typeof(AppCore).Assembly.Location, typeof(ExitResult).Assembly.Location }) { GenerateExecutable = true, OutputAssembly = exe },
                "class P { static void Main() { typeof(MCP.AppCore.AppCore).GetMethod(\"handleUnhandledException\", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)" +
                $".Invoke(new MCP.AppCore.DangerousAppCore(\"T\"), new object[] {{ \"test\", null, new System.AggregateException({exception}), false, true }}); }} }}");
            // Every call reuses the same probe path, so without this check a failed compile would
            // run an earlier probe and report its exit code.
            Assert.False(result.Errors.HasErrors);
            using (var process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false }))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void HelperExitsWithTheCodeOfTheAuthFailure()
        {
            // With both the not-logged-in and the invalid-refresh-token exception inside, the
            // expected code is FailedRequireRelogin. The not-logged-in exception alone expects
            // FailedNotLoggedIn, and a plain Exception expects the general code.
            Assert.Equal(new ExitResult(EAppResult.FailedRequireRelogin).ToExitCodeInt(),
                ExitCodeFor("new Amazon.MCP.Common.Exceptions.NotLoggedInTwitchAuthException(), new Amazon.MCP.Common.Exceptions.RefreshTokenInvalidTwitchAuthException()"));
            Assert.Equal(new ExitResult(EAppResult.FailedNotLoggedIn).ToExitCodeInt(), ExitCodeFor("new Amazon.MCP.Common.Exceptions.NotLoggedInTwitchAuthException()"));
            Assert.Equal(new ExitResult(EAppResult.FailedGeneralUnhandled).ToExitCodeInt(), ExitCodeFor("new System.Exception()"));
        }
    }
}
