/*
 * Checks the registration key scheme: Hash and UnHash reverse each other, and the registration
 * form turns down wrong keys without storing anything.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace mTimeSync.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void UnHashGivesBackWhatHashEncodedPaddedTo15()
        {
            var registration = new MyRegistration();
            string key = registration.Hash("12/13/2026");

            // A 10-character date hashes to 20 characters and comes back space-padded to 15; a
            // 4-character string that is no key unhashes to empty.
            Assert.Equal(20, key.Length);
            Assert.Equal("12/13/2026     ", registration.UnHash(key));
            Assert.Equal("", registration.UnHash("ABCD"));
        }

        [Theory]
        [InlineData("1A2B1A2B1A2B1A2B1A2B", "Incorrect registration key (01).")]
        [InlineData("1A2B1A2B1A2B1A2B", "Incorrect registration key (02).")]
        public void AWrongKeyIsRefusedAndNothingIsStored(string key, string message)
        {
            Ui.NewRegistry(true);
            using (var form = new frmRegistration())
            {
                form.Show();
                // Four characters go in each box, so the 20-character key fills five boxes and the
                // 16-character key leaves the fifth empty.
                for (int box = 0; box < key.Length / 4; box++)
                    Ui.Get<TextBox>(form, "txtReg" + (box + 1)).Text = key.Substring(box * 4, 4);

                Assert.Equal(message, Ui.MessageOf(() => Ui.Call(form, "button1_Click")));
                Assert.Equal("", Ui.Read("HKLM", frmRegistration.stAppKey, "Registration"));
                Assert.True(Ui.Get<Button>(form, "button1").Enabled);
            }
        }
    }
}
