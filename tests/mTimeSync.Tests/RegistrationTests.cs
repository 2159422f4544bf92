using System;
using Xunit;

namespace mTimeSync.Tests
{
    public class RegistrationTests
    {
        private readonly MyRegistration registration = new MyRegistration();

        [Fact]
        public void UnHashGivesBackWhatHashEncodedPaddedTo15()
        {
            string key = registration.Hash("12/13/2026");

            Assert.Equal(20, key.Length);
            Assert.Equal("12/13/2026     ", registration.UnHash(key));
        }

        [Fact]
        public void UnHashOfAShortKeyIsEmpty()
        {
            Assert.Equal("", registration.UnHash("ABCD"));
        }

        [Theory]
        [InlineData("notTheAppName", "Incorrect registration key (01).")]
        [InlineData("", "Incorrect registration key (02).")]
        public void AWrongKeyIsRefusedAndNothingIsStored(string text, string message)
        {
            Ui.NewRegistry(true);
            // A key for other text, or one box short: neither is a valid key.
            string key = text == "" ? "ABCDABCDABCDABCD" : registration.Hash(text);
            using (var form = new frmRegistration())
            {
                form.Show();
                for (int box = 0; box < key.Length / 4; box++)
                    Ui.Get<System.Windows.Forms.TextBox>(form, "txtReg" + (box + 1)).Text = key.Substring(box * 4, 4);

                Assert.Equal(message, Ui.MessageOf(() => Ui.Call(form, "button1_Click")));
                Assert.Equal("", Ui.Read("HKLM", frmRegistration.stAppKey, "Registration"));
                Assert.True(Ui.Get<System.Windows.Forms.Button>(form, "button1").Enabled);
            }
        }
    }
}
