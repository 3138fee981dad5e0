/*
 * Drives the options and login screens to check stored settings, the diagnostics readout and the
 * right-click menu on input fields. Each test boots against the local server. Settings are read
 * back both from the screen and from ApiClient.ReplayCacheLimitMb and Screen, so a value is shown
 * to be applied, not only displayed.
 */
using ProjectMomentum.Client;
using UnityEngine;
using Xunit;

namespace ProjectMomentum.Tests
{
    public class OptionsAndFieldTests : ClientSession
    {
        [Fact]
        public void OptionsSetTheReplayCacheAndScreenSizeAndReturnToThePanelTheyCameFrom()
        {
            BootOnLocalhost();
            Player.Click("Options");
            Player.Click("Game settings");
            Assert.True(Player.HasText("GAME SETTINGS"));
            Assert.True(Player.HasText("CURRENTLY STORED: 0 B"));
            Player.Type("Replay cache size (MB)", "64");
            Player.Click("Back");
            // The typed 64 is read from ApiClient after Back has closed the panel.
            Assert.Equal(64, ApiClient.ReplayCacheLimitMb);
            Player.Click("Game settings");
            // A non-numeric entry does not replace the stored value: reopening the panel shows 64
            // again.
            Player.Type("Replay cache size (MB)", "lots");
            Player.Click("Back");
            Player.Click("Game settings");
            Assert.Equal("64", Player.Find("Replay cache size (MB)", "field").Value);
            Player.Click("Back");

            Player.Click("Video options");
            Assert.Null(Player.Find("Native landscape", "button"));
            Player.Click("Window 1920 x 1080");
            Assert.Equal((1920, 1080), (Screen.width, Screen.height));
            Player.Click("Back");
            // Two Backs unwind Video options and then Options, landing on the login screen where
            // the test began.
            Player.Click("Back");

            Assert.NotNull(Player.Find("Login", "button"));
        }

        [Fact]
        public void DiagnosticsShowFramesPerSecondAndTheServersPing()
        {
            BootOnLocalhost();
            Player.Wait(6f);

            // The pattern accepts 59, 60 or 61 frames per second and any whole number of
            // milliseconds for the ping.
            Assert.Matches(@"^FPS (59|60|61)   PING \d+ ms$", Player.Find("FPS", "text").Label);
        }

        [Fact]
        public void TheFieldMenuCutsCopiesPastesAndSelectsButNeverCopiesAPasswordAndAPastedValueIsApplied()
        {
            BootOnLocalhost();
            Player.Type("Username or email", "alice");
            Player.ClickObject(Player.Find("Username or email", "field").Target, UnityEngine.EventSystems.PointerEventData.InputButton.Right);
            Player.Click("Select all");
            Player.ClickObject(Player.Find("Username or email", "field").Target, UnityEngine.EventSystems.PointerEventData.InputButton.Right);
            Player.Click("Cut");
            Assert.Equal(("", "alice"), (Player.Find("Username or email", "field").Value, GUIUtility.systemCopyBuffer));

            GUIUtility.systemCopyBuffer = "line one\nline two";
            Player.ClickObject(Player.Find("Password", "field").Target, UnityEngine.EventSystems.PointerEventData.InputButton.Right);
            // On a password field Copy is shown but disabled, so its text cannot reach the
            // clipboard.
            Assert.False(Player.Find("Copy", "button").Enabled);
            Player.Click("Paste");

            // The clipboard text holds a line break. The expected length is that of the same text
            // with a space in its place, 17 characters either way, so every character of the paste
            // must arrive.
            Assert.Equal("line one line two".Length, Player.Find("Password", "field").Value.Length);
            // Choosing Paste closes the menu, so no Paste button remains.
            Assert.Null(Player.Find("Paste", "button"));

            Player.Click("Options");
            Player.Click("Game settings");
            // Pasting 64 over a selected value and leaving with Back must apply it the same way
            // typing does.
            GUIUtility.systemCopyBuffer = "64";
            var cacheField = Player.Find("Replay cache size (MB)", "field").Target;
            Player.ClickObject(cacheField, UnityEngine.EventSystems.PointerEventData.InputButton.Right);
            Player.Click("Select all");
            Player.ClickObject(cacheField, UnityEngine.EventSystems.PointerEventData.InputButton.Right);
            Player.Click("Paste");
            Player.Click("Back");
            Assert.Equal(64, ApiClient.ReplayCacheLimitMb);

            Player.Click("Game settings");
            cacheField = Player.Find("Replay cache size (MB)", "field").Target;
            Player.ClickObject(cacheField, UnityEngine.EventSystems.PointerEventData.InputButton.Right);
            Player.Click("Select all");
            Player.ClickObject(cacheField, UnityEngine.EventSystems.PointerEventData.InputButton.Right);
            // Cut followed by Paste sends the value through the clipboard and back, and it must
            // come out as 64 both on screen and in ApiClient.
            Player.Click("Cut");
            Player.ClickObject(cacheField, UnityEngine.EventSystems.PointerEventData.InputButton.Right);
            Player.Click("Paste");
            Assert.Equal("64", Player.Find("Replay cache size (MB)", "field").Value);
            Player.Click("Back");
            Assert.Equal(64, ApiClient.ReplayCacheLimitMb);
        }
    }
}
