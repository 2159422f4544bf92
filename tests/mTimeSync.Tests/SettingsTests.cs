/*
 * Checks how settings move between the registry, the Options dialog and the main window, and what
 * activation shows for the trial and registration. Each test starts from a fresh temporary
 * registry through Ui.NewRegistry or Ui.Install, and takes its main window from Ui.Main, activated
 * once.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace mTimeSync.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void TheMainWindowShowsTheAppKey()
        {
            // Install writes each number as a single character, so 10, 30 and 2 must come back as
            // decimal text in the boxes.
            Ui.Install("127.0.0.1", Ui.Format, 10, 30, 2);

            using (frmMain main = Ui.Main())
            {
                Assert.Equal("127.0.0.1", main.txtPrimaryNTP.Text);
                Assert.Equal(Ui.Port.ToString(), main.txtPort.Text);
                Assert.Equal("10", main.txtCheckEvery.Text);
                Assert.Equal("30", main.txtSyncEvery.Text);
                Assert.Equal("2", main.txtRetries.Text);
                Assert.False(Ui.Get<CheckBox>(main, "chkStartSyncing").Checked);
                // With Start stored as a zero character, the start-syncing box stays clear and the
                // status keeps its placeholder dash.
                Assert.Equal("-", main.txtStatus.Text);
            }
        }

        [Fact]
        public void WithoutTheAppKeyTheMainWindowAsksForAReinstallAndStaysUnregistered()
        {
            Ui.NewRegistry(false);

            using (frmMain main = Ui.Main())
            {
                Assert.Equal("Missing registry key. Please re-install software.", main.txtStatus.Text);
                Assert.Equal("Unregistered", Ui.Text(main, "lblRegistered"));
            }
        }

        [Fact]
        public void TheFirstActivationStartsTheTrial()
        {
            Ui.NewRegistry(true);

            using (frmMain main = Ui.Main())
            {
                string date = Ui.Read("HKCR", frmMain.stRegKey, "Date");
                // UnHash pads to 15 characters, so the stored date is trimmed before it is
                // compared with today's short date.
                Assert.Equal(DateTime.Today.ToShortDateString(), new MyRegistration().UnHash(date).Trim());
                Assert.Equal("Unregistered", Ui.Text(main, "lblRegistered"));
            }
        }

        [Theory]
        [InlineData(3, "12 days", true)]
        [InlineData(16, "0 days", false)]
        public void TheTrialCountsDownAndThenDisablesSyncing(int daysAgo, string left, bool enabled)
        {
            Ui.NewRegistry(true);
            // The start date is stored hashed. Stored 3 days back, the label reads 12 days with
            // both sync buttons enabled; stored 16 days back, it reads 0 days with both disabled.
            Ui.Write("HKCR", frmMain.stRegKey, "Date", new MyRegistration().Hash(DateTime.Today.AddDays(-daysAgo).ToShortDateString()));

            using (frmMain main = Ui.Main())
            {
                Assert.Equal(left, Ui.Text(main, "lblDays"));
                Assert.Equal(enabled, main.btnSyncNow.Enabled);
                Assert.Equal(enabled, main.btnStart.Enabled);
            }
        }

        [Fact]
        public void AWrongRegistrationValueLeavesTheProgramUnregistered()
        {
            Ui.NewRegistry(true);
            // A well-formed hash of other text is still not taken as a registration.
            Ui.Write("HKLM", frmMain.stAppKey, "Registration", new MyRegistration().Hash("notTheAppName"));

            using (frmMain main = Ui.Main())
            {
                Assert.Equal("Unregistered", Ui.Text(main, "lblRegistered"));
            }
        }

        [Fact]
        public void OptionsDefaultsAreSavedWhereTheMainWindowReadsThem()
        {
            Ui.NewRegistry(true);
            var options = new frmOptions();
            // On a registry holding only the empty app key, opening Options shows no message box.
            Assert.Null(Ui.MessageOf(options.Show));
            Ui.Call(options, "btnDefaults_Click");
            // The defaults are in the registry by the time Close returns, because a new dialog and
            // the main window read them back.
            options.Close();

            using (var again = new frmOptions())
            {
                again.Show();
                Assert.Equal(".......yy-MM-dd HH:mm:ss", again.txtPrimaryFormat.Text);
                Assert.Equal("60", again.cmbSyncEvery.Text);
            }
            using (frmMain main = Ui.Main())
            {
                Assert.Equal("time.nist.gov", main.txtPrimaryNTP.Text);
                Assert.Equal("13", main.txtPort.Text);
                Assert.Equal("5", main.txtCheckEvery.Text);
                Assert.Equal("60", main.txtSyncEvery.Text);
                Assert.Equal("3", main.txtRetries.Text);
                Assert.True(Ui.Get<CheckBox>(main, "chkStartSyncing").Checked);
            }
        }

        [Fact]
        public void ClosingOptionsWithANumberLeftEmptyKeepsItsOldValueAndSavesTheRest()
        {
            Ui.Install("127.0.0.1", Ui.Format, 5, 60, 3);
            var options = new frmOptions();
            options.Show();
            // The empty retries field draws a message on Close, yet the port change still reaches
            // the registry and retries keeps its stored 3.
            options.cmbRetries.Text = "";
            options.txtPort.Text = "2114";
            Assert.Equal("Invalid number. Some settings were not saved.", Ui.MessageOf(options.Close));

            using (frmMain main = Ui.Main())
            {
                Assert.Equal("3", main.txtRetries.Text);
                Assert.Equal("2114", main.txtPort.Text);
            }
        }

        [Fact]
        public void TestNtpShowsTheServersReplyOrTheFailure()
        {
            Ui.Install("127.0.0.1", Ui.Format, 5, 60, 3);
            using (var options = new frmOptions())
            {
                options.Show();

                Assert.Equal("Failed to connect to 127.0.0.1", Ui.MessageOf(() => Ui.Call(options, "btnTestNTP_Click")));

                var server = Ui.Serve(Ui.Reply);
                string message = Ui.MessageOf(() => Ui.Call(options, "btnTestNTP_Click"));
                // Stopping the listener frees Ui.Port for the next test's server; the listener's
                // ReuseAddress option lets that port be bound again straight away.
                server.Stop();
                Assert.StartsWith("NTP stream: '" + Ui.Reply, message);
            }
        }
    }
}
