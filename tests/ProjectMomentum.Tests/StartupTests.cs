/*
 * Boots the client without choosing a server and checks the first state of the login screen. It
 * then switches servers and checks that the choice reaches the local server and is saved in
 * PlayerPrefs.
 */
using ProjectMomentum.Player;
using UnityEngine;
using Xunit;

namespace ProjectMomentum.Tests
{
    public class StartupTests : ClientSession
    {
        [Fact]
        public void StartUpEndsOnTheLoginScreenAndShowsTheSelectedServersVersion()
        {
            Player = Driver.Boot();
            // The server selected at startup cannot be reached from the test, so its version reads
            // unavailable.
            Assert.True(Player.WaitForText("Server: unavailable"));
            Assert.True(Player.HasText("Client: " + Application.version + "   |   Server: unavailable"));
            Assert.NotNull(Player.Find("Username or email", "field"));
            Assert.NotNull(Player.Find("SAVE PASSWORD", "toggle"));
            Assert.Contains("Input context menus enabled for 12 fields.", Debug.Lines);

            Player.Click("ZURICH SERVER");

            Assert.True(Player.WaitForText("Server: 0.1.0-standin"));
            Assert.NotNull(Player.Find("LOCALHOST", "button"));
            Assert.Equal("http://localhost:5000", PlayerPrefs.GetString("ProjectMomentum.LastServerUrl"));
            Assert.Empty(World.Errors);
        }
    }
}
