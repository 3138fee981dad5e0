// Stand-in for the host program (the Unity player): it starts the client, runs frames at about
// 60 a second, and reads typed lines that stand in for the mouse and keyboard.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;

namespace ProjectMomentum.Player
{
    public static class Program
    {
        private const string Help = @"Commands (each acts on the next frame):
  list                          what is on screen: texts, fields, buttons, toggles, numbered
  click <label|#n>              click a button, field or toggle
  type <field|#n> <text>        type into a field (its placeholder names it)
  toggle <label|#n>             flip a toggle
  key <name>                    press a key: enter, numpadEnter, tab, shift+tab, space, left, right,
                                up, down, pageUp, pageDown, q, a, s, d, f, c
  point <object> [x y]          move the pointer into a named object (x y from its centre)
  clickat <object> [x y] [right]   click at a point inside a named object (Name#2: the second)
  hold <object> [x y] [right]   press and keep holding there; release [right] lets go
  wait <seconds>                let time pass
  help, quit";

        public static int Main(string[] args)
        {
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            var driver = Driver.Boot();
            Console.WriteLine("Project Momentum client started in the Player. Type 'help' for commands.");
            reader.Start();
            var clock = Stopwatch.StartNew();
            double next = 0;
            while (!World.QuitRequested)
            {
                if (lines.TryTake(out var line))
                {
                    if (!Run(driver, line)) break;
                    continue;
                }
                if (lines.IsCompleted) break;
                // Frames are paced against the wall clock so that about 60 run each second. Each
                // frame still moves game time by a fixed 1/60 s, unlike the Unity player, whose
                // frame time follows the real time between frames.
                next += Driver.FrameSeconds;
                var sleep = next - clock.Elapsed.TotalSeconds;
                if (sleep > 0) Thread.Sleep(TimeSpan.FromSeconds(sleep));
                driver.Frames(1);
            }
            World.Reset();
            // Closing the client sends its logout; the process must not end before it goes out.
            UnityEngine.Networking.UnityWebRequest.WaitForSent(TimeSpan.FromSeconds(2));
            Console.WriteLine("Player stopped.");
            return 0;
        }

        private static bool Run(Driver driver, string line)
        {
            var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToList();
            if (words.Count == 0) return true;
            var rest = words.Skip(1).ToList();
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "quit":
                    case "exit":
                        return false;
                    case "help":
                        Console.WriteLine(Help);
                        break;
                    case "list":
                        Console.WriteLine(Driver.DescribeItems(driver.Items()));
                        break;
                    case "click":
                        driver.Click(string.Join(" ", rest));
                        break;
                    case "type":
                        driver.Type(rest[0], string.Join(" ", rest.Skip(1)));
                        break;
                    case "toggle":
                        driver.Toggle(string.Join(" ", rest));
                        break;
                    case "key":
                        driver.Press(rest[0]);
                        break;
                    case "point":
                        driver.Point(driver.Object(rest[0]), Offset(rest));
                        break;
                    case "clickat":
                        driver.ClickAt(driver.Object(rest[0]), Offset(rest), rest.Contains("right"));
                        break;
                    case "hold":
                        driver.Hold(driver.Object(rest[0]), Offset(rest), rest.Contains("right"));
                        break;
                    case "release":
                        driver.Release(rest.Contains("right"));
                        break;
                    case "wait":
                        driver.Wait(float.Parse(rest[0], System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    default:
                        Console.WriteLine("Unknown command. Type 'help'.");
                        break;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is ArgumentOutOfRangeException || e is FormatException)
            {
                Console.WriteLine(e.Message);
            }
            return true;
        }

        private static Vector2 Offset(List<string> rest)
        {
            var numbers = rest.Skip(1).Where(w => float.TryParse(w, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))
                .Select(w => float.Parse(w, System.Globalization.CultureInfo.InvariantCulture)).ToList();
            return numbers.Count >= 2 ? new Vector2(numbers[0], numbers[1]) : Vector2.zero;
        }
    }
}
