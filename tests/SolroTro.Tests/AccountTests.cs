/*
 * Tests Api's account calls against the local HTTP server from Stand and against a port where
 * nothing listens: login answers, the suspension and device-ban lookups, sign-up codes and their
 * messages, the local form check, and how the game's command line is quoted.
 */
using Xunit;

namespace CyveRen.Tests
{
    public class AccountTests
    {
        [Fact]
        public void LoginAnswersOkWrongPasswordSuspendedAndBannedDevice()
        {
            using (var s = new Stand())
            {
                // Each account line holds email, password, customer id, status, minutes left and
                // an IP-lock flag, as the assertions read them; status 200 puts the second account
                // on the suspended path.
                s.Put("accounts.txt", "p@example.com|secret1|1001|100|0|0\nsus@example.com|secret1|1002|200|90|1\n");
                // Bans device id 77 for customer 1001 only.
                s.Put("device_bans.txt", "1001|77\n");
                Config c = s.Game();
                LoginResult ok = Api.Login(c, "p@example.com", "secret1");
                Assert.True(ok.Ok && ok.CustomerID == 1001 && ok.SessionID > 0 && ok.AccountStatus == 100, ok.Raw);
                Assert.Equal(77, Api.DeviceBanId(c, ok.CustomerID, ok.SessionID));

                LoginResult bad = Api.Login(c, "p@example.com", "secret2");
                // A wrong password is still a readable answer: Ok holds and only CustomerID 0
                // marks the failure.
                Assert.True(bad.Ok);
                Assert.Equal(0, bad.CustomerID);

                LoginResult sus = Api.Login(c, "sus@example.com", "secret1");
                Assert.Equal(200, sus.AccountStatus);
                Assert.Equal(90, sus.MinutesLeft);
                Assert.True(sus.IpLocked);
                // 90 minutes are written as one hour and thirty minutes.
                Assert.Contains("อีก 1 ชม. 30 นาที", Api.TempBanText(sus.MinutesLeft));
                Assert.Equal(0, Api.DeviceBanId(c, sus.CustomerID, sus.SessionID));
            }
            // A freshly freed port has no listener, so the call fails at the network level.
            LoginResult down = Api.Login(Stand.Game(Stand.FreePort()), "p@example.com", "secret1");
            Assert.True(down.NetError && !down.Ok);
        }

        [Fact]
        public void ParseLoginRefusesAnswersItCannotRead()
        {
            Assert.Equal("answer starts with 'ERR'", Api.ParseLogin(new LoginResult { Raw = "ERR" }).Error);
            // The third field must be a number, so "x" makes the whole answer unreadable.
            LoginResult r = Api.ParseLogin(new LoginResult { Raw = "WO_0 12 x 100" });
            Assert.False(r.Ok);
            Assert.Equal("bad answer", r.Error);
            r = Api.ParseLogin(new LoginResult { Raw = "WO_0 12 34 100" });
            Assert.True(r.Ok && r.MinutesLeft == 0 && !r.IpLocked);
        }

        [Fact]
        public void GameArgsQuoteTheValuesSoATrailingBackslashCannotEscape()
        {
            // The email is trimmed; in the password the double quote is dropped and the trailing
            // backslash doubled, so the closing quote still closes the argument.
            Assert.Equal("-WOUpdatedOk -ifzl 101 -login \"a@b.co\" -pwd \"p\\w\\\\\"", Api.GameArgs("  a@b.co ", "p\"\\w\\"));
        }

        [Fact]
        public void SignUpAnswers()
        {
            using (var s = new Stand())
            {
                Config c = s.Game();
                Assert.Equal("OK", Api.Register(c, "new@example.com", "abc!def"));
                Assert.Equal("ERR_EXISTS", Api.Register(c, "new@example.com", "abc!def"));
                Assert.Equal("ERR_EMAIL", Api.Register(c, "not-an-email", "abc!def"));
                // A new account can log in at once.
                Assert.True(Api.Login(c, "new@example.com", "abc!def").CustomerID > 0);
            }
            Assert.Equal("NET", Api.Register(Stand.Game(Stand.FreePort()), "a@b.co", "abcdef"));
            Assert.Equal("ติดต่อเซิร์ฟไม่ได้ (h) ลองใหม่", Api.RegisterMessage("NET", "h"));
            Assert.Equal("เซิร์ฟมีปัญหา ลองใหม่", Api.RegisterMessage("ERR_SOMETHING", "h"));
        }

        [Fact]
        public void SignUpChecksTheFormBeforeSending()
        {
            Assert.Equal("อีเมลไม่ถูกต้อง", Api.ValidateRegister("a@b", "abcdef", "abcdef"));
            Assert.NotNull(Api.ValidateRegister("a@b.co", "abcde", "abcde"));
            Assert.NotNull(Api.ValidateRegister("a@b.co", "abc def", "abc def"));
            Assert.Equal("รหัสผ่านสองช่องไม่ตรงกัน", Api.ValidateRegister("a@b.co", "abcdef", "abcdeg"));
            // Symbols and a backslash are allowed in a password.
            Assert.Null(Api.ValidateRegister("a@b.co", "ab!#~\\9", "ab!#~\\9"));
        }
    }
}
