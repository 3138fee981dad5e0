/*
 * Drives the client's account screens the way a player would and checks visible text, field
 * values, the saved-credential store and the server's online count. Each test creates the server
 * accounts it needs with CreateAccount before booting the client. A restart is simulated by
 * detaching Player, resetting World and booting a fresh driver into Player. The checks after that
 * boot therefore see only what the client restores on start or what the server kept.
 */
using ProjectMomentum.Client;
using ProjectMomentum.Client.Security;
using ProjectMomentum.Player;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace ProjectMomentum.Tests
{
    public class AccountJobTests : ClientSession
    {
        [Fact]
        public void LoginShowsTheServersRefusalThenOpensTheMainMenuByEmailAndEnter()
        {
            CreateAccount("alice", "secret1");
            BootOnLocalhost();
            // A wrong password comes first so the server's refusal text is checked, and the same
            // boot is then reused for the correct login.
            LogIn("alice", "wrong-password");
            Assert.True(Player.WaitForText("Wrong username or password."));

            // The retry signs in by email and moves with Tab and Enter instead of the Login
            // button, so Tab from the username field must select the object named Password Input.
            Player.Type("Username or email", "alice@example.com");
            Player.Press("tab");
            Assert.Equal("Password Input", EventSystem.current.currentSelectedGameObject.name);
            Player.Type("Password", "secret1");
            Player.Press("enter");

            // The menu title shows the username in upper case even though the login used the email
            // address.
            Assert.True(Player.WaitForText("MAIN MENU - ALICE"));
        }

        [Fact]
        public void SavedPasswordRefillsTheLoginAfterARestartUntilTheToggleIsTurnedOff()
        {
            CreateAccount("alice", "secret1");
            BootOnLocalhost();
            Player.Toggle("SAVE PASSWORD");
            LogIn("alice", "secret1");
            Assert.True(Player.WaitForText("MAIN MENU - ALICE"));
            // Detaching before World.Reset ends the running client, and the Driver.Boot that
            // follows checks what the login screen fills in on start.
            Player.Detach();
            World.Reset();

            Player = Driver.Boot();
            Assert.Equal("alice", Player.Find("Username or email", "field").Value);
            Assert.Equal("on", Player.Find("SAVE PASSWORD", "toggle").Value);
            // Clicking a server entry changes the filled username; the toggle is then switched off
            // with ZURICH SERVER selected.
            Player.Click("LOCALHOST");
            Assert.Equal("", Player.Find("Username or email", "field").Value);
            Player.Click("ZURICH SERVER");
            Player.Toggle("SAVE PASSWORD");

            // Turning the toggle off must also remove the credentials saved for localhost, so
            // TryLoad reports false.
            Assert.False(SecureCredentialStore.TryLoad("http://localhost:5000", out _, out _));
        }

        [Fact]
        public void RegistrationAsksForTheMailedCodeAndVerifyingLogsIn()
        {
            BootOnLocalhost();
            Player.Click("Register");
            Player.Type("Username", "bob");
            Player.Type("Email", "bob@example.com");
            Player.Type("Account password", "secret1");
            Player.Click("Register");
            Assert.True(Player.WaitForText("A verification code was sent to bob@example.com."));
            // While the code is pending, the registration fields lock: Username is no longer
            // enabled.
            Assert.False(Player.Find("Username", "field").Enabled);

            // With no code entered, Verify Email asks for a new code, as the resend message shows.
            Player.Click("Verify Email");
            Assert.True(Player.WaitForText("A new verification code was sent to bob@example.com."));
            // Picks a code that cannot match the mailed one: 111111 if the mailed code happens to
            // be 000000, otherwise 000000, so the refusal is certain.
            Player.Type("6-digit email code", "000000" == MailedCode("bob@example.com") ? "111111" : "000000");
            // numpadEnter submits the code just as Enter does.
            Player.Press("numpadEnter");
            Assert.True(Player.WaitForText("The verification code is not valid."));
            Player.Type("6-digit email code", MailedCode("bob@example.com"));
            Player.Click("Verify Email");

            Assert.True(Player.WaitForText("MAIN MENU - BOB"));
            Player.Click("Log out");
            Player.Click("Register");
            Assert.NotNull(Player.Find("Register", "button"));
        }

        [Fact]
        public void PasswordResetChecksTheFieldsThenSetsTheNewPasswordAndForgetsTheSavedLogin()
        {
            CreateAccount("alice", "secret1");
            BootOnLocalhost();
            // Credentials are saved directly so the test can check that a successful reset clears
            // them.
            SecureCredentialStore.Save("http://localhost:5000", "alice", "secret1");
            Player.Type("Username or email", "alice@example.com");
            Player.Click("Forgot password");
            // Forgot password copies the email typed into the login field into its own Email
            // field.
            Assert.Equal("alice@example.com", Player.Find("Email", "field").Value);
            Player.Type("Email", "");
            Player.Click("Send code");
            // Field checks are asserted at once with HasText, whereas server replies are awaited
            // with WaitForText.
            Assert.True(Player.HasText("Enter your account email."));
            Player.Type("Email", "alice@example.com");
            Player.Press("enter");
            Assert.True(Player.WaitForText("If the account exists, a reset code was sent."));

            Player.Type("6-digit email code", MailedCode("alice@example.com"));
            Player.Type("New password", "short");
            Player.Click("Reset password");
            Assert.True(Player.HasText("Password must be at least 6 characters."));
            Player.Type("New password", "secret2");
            Player.Type("Confirm new password", "secret3");
            Player.Click("Reset password");
            Assert.True(Player.HasText("The new passwords do not match."));
            Player.Type("Confirm new password", "secret2");
            Player.Press("enter");

            Assert.True(Player.WaitForText("Password reset. Sign in with your new password."));
            // A successful reset removes the saved login for that server.
            Assert.False(SecureCredentialStore.TryLoad("http://localhost:5000", out _, out _));
            // Only the password is typed; the username or email from before is still in its field.
            Player.Type("Password", "secret2");
            Player.Click("Login");
            Assert.True(Player.WaitForText("MAIN MENU - ALICE"));
        }

        [Fact]
        public void ReleaseNotesShowOnceUntilContinueAcknowledgesThem()
        {
            CreateAccount("alice", "secret1");
            BootOnLocalhost();
            LogIn("alice", "secret1");
            Assert.True(Player.WaitForText("RELEASE NOTES"));
            // The two leading spaces are part of the expected release-note line.
            Assert.True(Player.HasText("  hp: 35 -> 40"));
            Player.Click("Continue");
            Player.Click("Log out");
            Assert.True(Player.WaitForText("Login"));

            LogIn("alice", "secret1");
            Assert.True(Player.WaitForText("MAIN MENU - ALICE"));
            // The pause gives the notes time to appear, so the negative check cannot pass just
            // because they would have shown up late.
            Player.Wait(0.5f);
            Assert.False(Player.HasText("RELEASE NOTES"));
        }

        [Fact]
        public void LogOutAndClosingTheAppEndTheSessionWhileExitStopsThePlayer()
        {
            CreateAccount("alice", "secret1");
            var bob = CreateAccount("bob", "secret1");
            // Polls with bob's own API until the server counts exactly one online player, bob;
            // each poll runs GetRoomUsers to completion on a fresh runner.
            bool OnlyBobOnline() => Player.WaitUntil(() =>
            {
                LobbyResult lobby = null;
                Runner.Create().Run(bob.GetRoomUsers(result => lobby = result), () => lobby != null);
                return lobby.Lobby.onlinePlayerCount == 1;
            });
            BootOnLocalhost();
            LogInPastReleaseNotes("alice");
            Player.Click("Log out");
            Assert.True(Player.WaitUntil(() => Player.Find("Login", "button") != null));
            Assert.True(OnlyBobOnline());

            LogIn("alice", "secret1");
            Assert.True(Player.WaitForText("MAIN MENU - ALICE"));
            // Closing the app without logging out must also end alice's session, as the count
            // after the reboot shows.
            Player.Detach();
            World.Reset();
            Player = Driver.Boot();
            Assert.True(OnlyBobOnline());

            // Exit is checked through World.QuitRequested rather than by a screen change.
            Player.Click("Exit");

            Assert.True(World.QuitRequested);
        }
    }
}
