using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Authentication.Tests
{
    /// <summary>
    /// One start of Authentication.exe with a launch link, as its users start it: a fresh copy of its
    /// folder, the service stand-in on a free port answering from this run's data folder, and message
    /// boxes closed with Enter (their titles kept in <see cref="Windows"/>). The Mono registry is the
    /// tests' own (test.runsettings).
    /// </summary>
    internal sealed class AuthRun : IDisposable
    {
        internal const string StartLink = "brivoliogames://launch?c=j?ad=TW?aD=sn1?BS=game?Bs=tw?bE=w?be=s?bF=p?bf=acct?bG=ct";

        private static readonly string Configuration = Metadata("Configuration");
        internal static readonly string RepoRoot = Metadata("RepoRoot");

        internal readonly string Root = Path.Combine(Path.GetTempPath(), "dorrolix-auth-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        internal readonly string RegistryKey;
        internal readonly List<string> Windows = new List<string>();
        /// <summary>Text typed into the file dialog before Enter.</summary>
        internal string DialogAnswer;

        internal AuthRun()
        {
            RegistryKey = @"Software\DORROLIX\" + Path.GetFileName(Root);
            // Mono's file dialog reopens a missing last folder with the last file name typed in, so it starts blank.
            var dialogState = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".mono", "mwf_config");
            if (File.Exists(dialogState))
                File.Delete(dialogState);
            Directory.CreateDirectory(Data);
            Directory.CreateDirectory(App);
            // What the build puts there (not what an earlier run left).
            foreach (var file in Directory.GetFiles(Path.Combine(RepoRoot, "004_Authentication", "bin", Configuration, "net48")))
                if (new[] { ".exe", ".dll", ".config", ".so" }.Contains(Path.GetExtension(file)) || new[] { "Bq", "Z" }.Contains(Path.GetFileName(file)))
                    File.Copy(file, Path.Combine(App, Path.GetFileName(file)));
            Serve("GetMessagesEx_T9", "[TW]\r\nBX=message BX\r\nBt=message Bt\r\n");
            Serve("GameInfo.ini", "[gameptw]\r\naq=game_aX_ -u %s -t %s\r\nar=" + RegistryKey + "\r\naU=Path\r\nBc=Value1\r\n");
            Serve("install.report", "");
        }

        internal string App => Path.Combine(Root, "app");
        internal string Data => Path.Combine(Root, "data");
        internal string Game => Path.Combine(Root, "game", "game_aX_");
        internal string Requests => Read(Path.Combine(Data, "requests.log"));
        internal string Log => string.Concat(Directory.GetFiles(Path.Combine(App, "LOGS")).Select(Read));

        public void Dispose() => Directory.Delete(Root, true);

        internal void Serve(string name, string text) => File.WriteAllText(Path.Combine(Data, name), text);

        /// <summary>Lays out the game stand-in and registers it as the installer does.</summary>
        internal void InstallGame()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Game));
            File.Copy(Path.Combine(RepoRoot, "stubs", "hosts", "record-args"), Game);
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryKey))
                key.SetValue("Path", Game);
        }

        /// <summary>The arguments a host stand-in (Bq, Z beside the exe, or the game) was started with; null if never.</summary>
        internal string[] Args(string program)
        {
            var file = (Path.IsPathRooted(program) ? program : Path.Combine(App, program)) + ".args";
            for (var i = 0; i < 100 && !File.Exists(file); i++)
                System.Threading.Thread.Sleep(100);
            return File.Exists(file) ? File.ReadAllLines(file) : null;
        }

        internal int Run(string link = null)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (var service = Start("dotnet", $"\"{Path.Combine(RepoRoot, "stubs", "ServiceStub", "bin", Configuration, "net10.0", "ServiceStub.dll")}\" {port} \"{Data}\"", true))
            {
                try
                {
                    Assert.StartsWith("listening", service.StandardOutput.ReadLine());
                    var info = new ProcessStartInfo("mono", $"\"{Path.Combine(App, "Authentication.exe")}\"" + (link == null ? "" : $" \"{link}\"")) { UseShellExecute = false };
                    info.EnvironmentVariables["DORROLIX_SERVICE_URL"] = $"http://127.0.0.1:{port}/";
                    using (var program = Process.Start(info))
                    {
                        for (var i = 0; !program.WaitForExit(1000); i++)
                        {
                            Assert.True(i < 60, "Authentication did not exit");
                            CloseWindows();
                        }

                        return program.ExitCode;
                    }
                }
                finally
                {
                    if (!service.HasExited)
                        service.Kill();
                }
            }
        }

        /// <summary>Closes the message boxes (S, BV) and answers the file dialog (its title is the Bt message).</summary>
        private void CloseWindows()
        {
            foreach (var id in Xdotool("search --onlyvisible --name \"^(S|BV|message Bt)$\"").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var title = Xdotool("getwindowname " + id).Trim();
                if (title == "message Bt" && !Windows.Contains(title))
                    Xdotool($"windowfocus --sync {id} type \"{DialogAnswer}\"");
                Windows.Add(title);
                Xdotool($"windowfocus --sync {id} key Return");
            }
        }

        private static string Xdotool(string arguments)
        {
            using (var process = Start("xdotool", arguments, true))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private static Process Start(string file, string arguments, bool readOutput) =>
            Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = readOutput });

        internal static string DesHex(string key, string text)
        {
            using (var des = new DESCryptoServiceProvider { Key = Encoding.UTF8.GetBytes(key), Mode = CipherMode.ECB, Padding = PaddingMode.Zeros })
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                return string.Concat(des.CreateEncryptor().TransformFinalBlock(bytes, 0, bytes.Length).Select(b => b.ToString("x2")));
            }
        }

        private static string Read(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

        private static string Metadata(string key) =>
            typeof(AuthRun).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == key).Value;
    }
}
