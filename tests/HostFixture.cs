using System;
using System.Diagnostics;
using System.IO;
using FemLemurianCommando.Example;
using Xunit;

namespace FemLemurianCommando.Tests
{
    /// <summary>
    /// The host's part of example/, started once for the process, as the plugin is in the game, in
    /// a new game folder without a config file.
    /// </summary>
    public class HostFixture
    {
        public HostFixture()
        {
            string folder = Directory.GetCurrentDirectory();
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Directory.SetCurrentDirectory(GameFolder);
            Console.SetOut(log);
            try
            {
                Host = new Host();
            }
            finally
            {
                Directory.SetCurrentDirectory(folder);
                Console.SetOut(console);
            }
            StartLog = log.ToString();
        }

        public string GameFolder { get; } = Directory.CreateTempSubdirectory("femlem-").FullName;
        public Host Host { get; }
        public string StartLog { get; }

        public string Run(params string[] commands)
        {
            StringWriter output = new StringWriter();
            foreach (string command in commands)
                Host.Run(command, output);
            return output.ToString();
        }

        /// <summary>
        /// Runs the example as a process of its own, in gameFolder, with these lines as its input.
        /// </summary>
        public static string RunExample(string gameFolder, string input)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "FemLemurianCommando.Example.dll"))
            {
                WorkingDirectory = gameFolder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
