/*
 * Tests rules of the desktop host that run without WPF: how ignored exceptions match, how the
 * startup retry timer grows and stops, and how the voice manager orders its mute events and ends a
 * call. Each test calls the code under test directly, reaching the retry countdown through
 * reflection because it is not public. The voice test works on the process-wide
 * VoiceManager.Instance, so it removes its handlers and hangs up in a finally block to leave that
 * singleton as it found it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Dratavo.Common;
using Dratavo.Radium.Enumerations;
using Dratavo.Radium.Voice;
using Dratavo.Radium.Windows.Helpers;
using Dratavo.Radium.Windows.Startup;
using Xunit;

namespace Tests.Host
{
    /// <summary>The rules of the desktop client host (Twitch.exe) that run without WPF.</summary>
    public class HostTests
    {
        /// <summary>
        /// Runs the action and hands back what it threw, or null when it returned normally, so a
        /// real exception with a real stack trace can be built for matching.
        /// </summary>
        private static Exception Thrown(Action action)
        {
            try
            {
                action();
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }

        /// <summary>
        /// The inner exception comes from reading a file in a folder that does not exist, and the
        /// outer one only wraps it, so a match on the outer exception must look down the
        /// InnerException chain.
        /// </summary>
        [Fact]
        public void KnownExceptionsMatchByTypeAnywhereInsideAndByAnyStackTraceHint()
        {
            var inner = Thrown(() => File.ReadAllText("/no/such/folder/file"));
            var outer = new InvalidOperationException("outer", inner);
            var byType = new IgnoredException { Type = inner.GetType() };
            // The second hint is this test's own method name, which appears in the inner
            // exception's stack trace because the lambda that threw runs inside this method; the
            // first hint matches nothing.
            var byHint = new IgnoredException { Type = inner.GetType(), StackTraceHints = new[] { "Nothing.Like.This", nameof(KnownExceptionsMatchByTypeAnywhereInsideAndByAnyStackTraceHint) } };

            Assert.True(byType.IsMatch(outer));
            Assert.True(byHint.IsMatch(outer));
            // A hint list whose only entry matches nothing rejects the exception even though its
            // type matches.
            Assert.False(new IgnoredException { Type = inner.GetType(), StackTraceHints = new[] { "Nothing.Like.This" } }.IsMatch(outer));
            // An empty hint array matches nothing, while leaving StackTraceHints unset matches by
            // type alone.
            Assert.False(new IgnoredException { Type = inner.GetType(), StackTraceHints = new string[0] }.IsMatch(outer));
            // Only that exact type counts, not a base of it.
            Assert.False(new IgnoredException { Type = typeof(IOException) }.IsMatch(outer));
        }

        [Fact]
        public void StartupRetriesWaitFifteenSecondsMoreEachTimeUpToFiveMinutesAndStopAfterAHundred()
        {
            // The countdown is private, so it is fetched by reflection and invoked once per
            // simulated failed start.
            var countdown = typeof(StartupProcess).GetMethod("StartRetryTimerCountdown", BindingFlags.NonPublic | BindingFlags.Instance);
            var process = new StartupProcess(ELaunchMode.Normal, false);
            try
            {
                var waits = new List<int>();
                var started = new List<bool>();
                // 101 calls: enough to pass the cap of 100 starts by one.
                for (var i = 0; i < 101; i++)
                {
                    // Each call reports whether it started another retry; the interval is read
                    // after it, so waits[i] is the wait set by call i+1.
                    started.Add((bool)countdown.Invoke(process, null));
                    waits.Add(process.RetryTimerInterval);
                }

                Assert.Equal(new[] { 15, 30, 45 }, waits.GetRange(0, 3));
                // The interval grows by 15 each call, so the 20th call (index 19) reaches 20 × 15
                // = 300, the five-minute ceiling.
                Assert.Equal(300, waits[19]);
                // The 25th call would give 375 without the ceiling; it stays at 300.
                Assert.Equal(300, waits[24]);
                Assert.True(started.GetRange(0, 100).TrueForAll(s => s));
                Assert.False(started[100]);
            }
            finally
            {
                process.Dispose();
            }
        }

        [Fact]
        public void MutingTheCallMutesTheMicrophoneTooAndEachRequestIsAnnouncedBeforeItTakesEffect()
        {
            var voice = VoiceManager.Instance;
            var announced = new List<string>();
            // Each handler records the state at the moment the event fires, so "mic True was
            // False" means the request to mute arrived while the microphone was still unmuted.
            EventHandler<CEventArgs<VoiceUser, bool>> onMuteUser = (s, e) => announced.Add($"mic {e.Value2} was {voice.IsMuted}");
            EventHandler onMuteSpeaker = (s, e) => announced.Add($"sound was {voice.PlaybackMuted}");
            var ended = new List<VoiceManagerState>();
            EventHandler<CEventArgs<VoiceManagerState>> disconnected = (s, e) => ended.Add(e.Value);
            voice.OnMuteUser += onMuteUser;
            voice.OnMuteSpeaker += onMuteSpeaker;
            voice.Disconnected += disconnected;
            try
            {
                // A two-person call with the current user in it, so there is a microphone and
                // playback to mute.
                voice.Join("session", CallContactType.Friend, new[] { new VoiceUser { DisplayName = "me", IsCurrentUser = true }, new VoiceUser { DisplayName = "friend" } });
                // MuteMic and MuteSpeaker are called here only when already muted, so both start
                // unmuted before the events are cleared.
                if (voice.IsMuted)
                    voice.MuteMic();
                if (voice.PlaybackMuted)
                    voice.MuteSpeaker();
                announced.Clear();

                // The first MuteCall mutes both; the second unmutes both, giving the four events
                // in the order asserted below.
                voice.MuteCall();
                Assert.True(voice.IsMuted && voice.PlaybackMuted);
                voice.MuteCall();
                Assert.False(voice.IsMuted || voice.PlaybackMuted);
                Assert.Equal(new[] { "mic True was False", "sound was False", "mic False was True", "sound was True" }, announced);

                // Hangup(true) must clear the users and raise Disconnected exactly once, with
                // Timeout as its state.
                voice.Hangup(true);
                Assert.False(voice.IsConnected);
                Assert.Empty(voice.Users);
                Assert.Equal(VoiceManagerState.Timeout, Assert.Single(ended));
            }
            finally
            {
                voice.OnMuteUser -= onMuteUser;
                voice.OnMuteSpeaker -= onMuteSpeaker;
                voice.Disconnected -= disconnected;
                // Hangs up again even if an assertion failed, so later tests see the shared
                // manager disconnected.
                voice.Hangup();
            }
        }
    }
}
