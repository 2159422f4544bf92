/*
 * Checks syncing against the test's own server from Ui.Serve: a manual sync, a failed connection,
 * a format that does not fit the reply, and timed syncing started and then stopped.
 */
using System;
using Xunit;

namespace mTimeSync.Tests
{
    public class SyncTests
    {
        [Fact]
        public void SyncNowSetsTheClockFromTheServer()
        {
            Ui.Install("127.0.0.1", Ui.Format, 5, 60, 3);
            using (frmMain main = Ui.Main())
            {
                var server = Ui.Serve(Ui.Reply);
                string message = Ui.MessageOf(() => Ui.Call(main, "btnSyncNow_Click"));
                server.Stop();

                // A good sync shows no message box, sets the status to Waiting... and replaces the
                // last-sync dash.
                Assert.Null(message);
                Assert.Equal("Waiting...", main.txtStatus.Text);
                Assert.NotEqual("-", main.txtLastSync.Text);
            }
        }

        [Fact]
        public void SyncNowWithNoServerCountsTheAttempt()
        {
            Ui.Install("127.0.0.1", Ui.Format, 5, 60, 3);
            using (frmMain main = Ui.Main())
            {
                Ui.Call(main, "btnSyncNow_Click");

                Assert.Equal("Failed to connect (attempt 1)", main.txtStatus.Text);
                // With no listener, the first failure is reported as attempt 1 and inRetry has
                // moved on to 2.
                Assert.Equal(2, main.inRetry);
            }
        }

        [Fact]
        public void AFormatThatDoesNotFitTheReplyStopsSyncing()
        {
            // This format lacks the seven leading characters of Ui.Format, which line up with the
            // newline, digits and space ahead of the date in Ui.Reply.
            Ui.Install("127.0.0.1", "yyyy-MM-dd HH:mm:ss", 5, 60, 3);
            using (frmMain main = Ui.Main())
            {
                // Syncing is started first, so the test can see the failure switch the timer off.
                Ui.Call(main, "btnStart_Click");
                var server = Ui.Serve(Ui.Reply);
                string message = Ui.MessageOf(() => Ui.Call(main, "btnSyncNow_Click"));
                server.Stop();

                Assert.Equal("Failed to set time. Check NTP String Format.", message);
                Assert.False(main.Timer.Enabled);
                Assert.Equal("-", main.txtLastSync.Text);
            }
        }

        [Fact]
        public void StartSyncsOnTheTimerOnceUntilSyncEveryHasPassedAndStopEndsIt()
        {
            Ui.Install("127.0.0.1", Ui.Format, 1, 60, 3);
            using (frmMain main = Ui.Main())
            {
                var server = Ui.Serve(Ui.Reply);
                Ui.Call(main, "btnStart_Click");
                // Pumps messages for up to 10 seconds until the timer's first sync fills in the
                // last-sync time.
                string message = Ui.MessageOf(() => Ui.Pump(() => main.txtLastSync.Text != "-", 10));
                server.Stop();
                Assert.Null(message);
                Assert.NotEqual("-", main.txtLastSync.Text);

                // Nothing listens now: a second sync within Sync Every would fail to connect.
                Ui.Pump(() => false, 3);
                Assert.Equal("Waiting...", main.txtStatus.Text);

                Ui.Call(main, "btnStop_Click");
                Assert.False(main.Timer.Enabled);
                Assert.Equal("-", main.txtStatus.Text);
            }
        }
    }
}
