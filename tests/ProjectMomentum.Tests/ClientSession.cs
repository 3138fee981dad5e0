extern alias server;
using System;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using ProjectMomentum.Client;
using ProjectMomentum.Player;
using UnityEngine;
using Xunit;
using GameServerHost = server::ProjectMomentum.GameServer.GameServerHost;

namespace ProjectMomentum.Tests
{
    /// <summary>
    /// Each test gets a fresh engine world, its own data folder and a fresh stand-in server on
    /// http://localhost:5000, the client's LOCALHOST choice.
    /// </summary>
    public abstract class ClientSession : IDisposable
    {
        private static readonly StringWriter ServerConsole = new StringWriter();
        private readonly WebApplication server;
        protected readonly string DataFolder = Path.Combine(Path.GetTempPath(), "pm-test-" + Guid.NewGuid().ToString("N"));
        protected Driver Player;

        protected ClientSession()
        {
            Environment.SetEnvironmentVariable(Application.DataFolderVariable, DataFolder);
            Debug.Echo = false;
            Console.SetOut(ServerConsole);
            server = GameServerHost.Build(Array.Empty<string>());
            server.Urls.Add("http://localhost:5000");
            server.StartAsync().GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            Player?.Detach();
            World.Reset();
            server.StopAsync().GetAwaiter().GetResult();
            server.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }

        /// <summary>Starts the client and switches it to LOCALHOST, as a player does on first start.</summary>
        protected Driver BootOnLocalhost()
        {
            Player = Driver.Boot();
            if (Player.Find("ZURICH SERVER", "button") != null) Player.Click("ZURICH SERVER");
            Assert.True(Player.WaitForText("Server: 0.1.0-standin"));
            return Player;
        }

        /// <summary>The last code the server's mail stand-in printed for that address.</summary>
        protected static string MailedCode(string email)
        {
            var matches = Regex.Matches(ServerConsole.ToString(), Regex.Escape(email) + ": (\\d{6})");
            return matches.Count > 0 ? matches[matches.Count - 1].Groups[1].Value : null;
        }

        /// <summary>Registers and verifies an account through ApiClient, as another player would.</summary>
        protected static ApiClient CreateAccount(string username, string password)
        {
            var api = new ApiClient("http://localhost:5000");
            var runner = Runner.Create();
            RegistrationResult registration = null;
            runner.Run(api.Register(username, username + "@example.com", password, r => registration = r), () => registration != null);
            AuthResult auth = null;
            runner.Run(api.VerifyEmail(username + "@example.com", MailedCode(username + "@example.com"), r => auth = r), () => auth != null);
            Assert.True(auth.Success, auth.ErrorMessage);
            api.AuthToken = auth.Auth.token;
            return api;
        }

        protected void LogIn(string username, string password)
        {
            Player.Type("Username or email", username);
            Player.Type("Password", password);
            Player.Click("Login");
        }

        /// <summary>The first login of an account shows the release notes; Continue closes them.</summary>
        protected void LogInPastReleaseNotes(string username)
        {
            LogIn(username, "secret1");
            Assert.True(Player.WaitForText("RELEASE NOTES"));
            Player.Click("Continue");
        }
    }

    /// <summary>Drives ApiClient coroutines in the engine world, as the app's behaviours do.</summary>
    public sealed class Runner : MonoBehaviour
    {
        public static Runner Create() => new GameObject("Test Runner").AddComponent<Runner>();

        public void Run(IEnumerator routine, Func<bool> done, float timeoutSeconds = 10f, bool mustFinish = true)
        {
            StartCoroutine(routine);
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!done() && DateTime.UtcNow < deadline)
            {
                World.Tick(Driver.FrameSeconds);
                System.Threading.Thread.Sleep(2);
            }
            if (mustFinish) Assert.True(done(), "The call did not complete.");
        }
    }
}
