// Stand-in for the game's server: the routes the client calls, in memory. It prints e-mail
// codes on its console in place of sending mail.
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace ProjectMomentum.GameServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var app = GameServerHost.Build(args);
            if (!args.Contains("--urls")) app.Urls.Add("http://localhost:5000");
            app.Run();
        }

        private static bool Contains(this string[] args, string value) => Array.IndexOf(args, value) >= 0;
    }
}
