/*
 * Runs the connector service under mono against a deployment that a bash script builds in a temp
 * directory, and checks its console output and exit code. Deployment is an xUnit class fixture, so
 * it is built once and shared by every test in DeployTests. A test either starts the service in
 * Dir or alters a copy from CopyOf, which replaces the previous copy, so only one altered copy
 * exists at a time. Each run feeds "stop N" on standard input, which the command manager turns
 * into a stop with code N.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Thinktecture.Relay.OnPremiseConnectorService;
using Xunit;

namespace OnPremiseConnectorService.Tests
{
    public class Deployment : IDisposable
    {
        /// <summary>
        /// A random name under the temp folder; the copy path is derived from it by appending
        /// "-copy".
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private string Copy => Dir + "-copy";

        public Deployment()
        {
            // Four levels up from the test output folder is taken as the root that holds
            // stubs/deploy.sh.
            string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
            var deploy = Run("bash", "\"" + root + "/stubs/deploy.sh\" \"" + Dir + "\"", "", false);
            // A failed deploy fails construction of the fixture, with the script's output as the
            // message.
            Assert.True(deploy.ExitCode == 0, deploy.Output);
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
            // rm -rf is used because the copy may never have been made, and rm -rf does not fail
            // on a missing path.
            Run("rm", "-rf \"" + Copy + "\"", "", false);
        }

        /// <summary>A fresh copy of the deployment, replacing the one before; Dispose removes it.</summary>
        public string CopyOf()
        {
            // The old copy goes first because cp -r into an existing directory would nest Dir
            // inside it instead of creating Copy.
            Run("rm", "-rf \"" + Copy + "\"", "", false);
            Run("cp", "-r \"" + Dir + "\" \"" + Copy + "\"", "", false);
            return Copy;
        }

        /// <summary>Runs a command; Output holds its standard output, then its standard error.</summary>
        public (int ExitCode, string Output) Run(string file, string args, string input, bool trusted)
        {
            var info = new ProcessStartInfo(file, args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // The child inherits this process's environment, so a trace file or trust root set
            // here would otherwise leak into the service.
            info.EnvironmentVariables.Remove("DRALEBEX_TRACE");
            info.EnvironmentVariables.Remove("WINTRUST_CAFILE");
            if (trusted)
            {
                // The root always comes from Dir, even when the service runs from a copy.
                info.EnvironmentVariables["WINTRUST_CAFILE"] = Path.Combine(Dir, "trust/root.crt");
            }
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(info))
            {
                // Input is closed before reading so the service's ReadLine sees end of input once
                // the given lines are used up.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Standard error is drained asynchronously while standard output is read, so
                // neither pipe fills and blocks the child.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + error.Result;
                // The child must exit within 120000 ms, two minutes.
                Assert.True(process.WaitForExit(120000));
                return (process.ExitCode, output);
            }
        }

        /// <summary>
        /// Defaults to no input and the trusted root.
        /// </summary>
        public (int ExitCode, string Output) Start(string dir, string input = "", bool trusted = true)
        {
            return Run("mono", "\"" + Path.Combine(dir, "OnPremiseConnectorService.exe") + "\"", input, trusted);
        }
    }

    public class DeployTests : IClassFixture<Deployment>
    {
        private readonly Deployment deployment;

        public DeployTests(Deployment deployment)
        {
            this.deployment = deployment;
        }

        private static int Count(string output, string text)
        {
            // The text is escaped so dots and slashes in paths match literally.
            return Regex.Matches(output, Regex.Escape(text)).Count;
        }

        [Fact]
        public void CheckedModulesStartTheManagerUntilItsStopCallback()
        {
            var run = deployment.Start(deployment.Dir, "stop 3\n");
            // Every entry in mod_check_list must be reported as a success with a path under Dir.
            Assert.Equal(ModuleList.mod_check_list.Length, Count(run.Output, "check success: " + deployment.Dir + "/"));
            Assert.Contains("Load Zaw.CmdMgr: " + deployment.Dir + "/BriveriaLinkRemoteCmdManager.dll", run.Output);
            // The private static AppGuid is read by reflection so the test matches the value the
            // service passes to Start.
            object appGuid = typeof(OnPremisesService).GetField("AppGuid", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Contains("CommandManager started: " + appGuid + "\n", run.Output);
            Assert.Contains("CommandManager stopped", run.Output);
            Assert.Equal(3, run.ExitCode);
        }

        [Fact]
        public void AlteredOrMissingModuleStopsBeforeLoading()
        {
            string copy = deployment.CopyOf();
            string altered = Path.Combine(copy, "LumiSoft.Net.dll");
            byte[] bytes = File.ReadAllBytes(altered);
            // Flips every bit of the byte at offset 1024, e.g. 0x4D becomes 0xB2. The file must be
            // longer than 1024 bytes.
            bytes[1024] ^= 0xFF;
            File.WriteAllBytes(altered, bytes);
            File.Delete(Path.Combine(copy, "Udt.dll"));
            var run = deployment.Start(copy, "stop 3\n");
            Assert.Contains("check failed: " + altered + ":", run.Output);
            Assert.Contains("doesn't exist: " + Path.Combine(copy, "Udt.dll") + ":", run.Output);
            // Only the two broken modules fail, so both must be in mod_check_list.
            Assert.Equal(ModuleList.mod_check_list.Length - 2, Count(run.Output, "check success: "));
            Assert.DoesNotContain("Load Zaw.CmdMgr", run.Output);
            // The command manager is never loaded, so "stop 3" is never read and the exit code is
            // 0.
            Assert.Equal(0, run.ExitCode);
        }

        [Fact]
        public void NoModulePassesWithoutTheTrustedRoot()
        {
            var run = deployment.Start(deployment.Dir, "stop 3\n", false);
            Assert.Equal(ModuleList.mod_check_list.Length, Count(run.Output, "check failed: "));
            Assert.Equal(0, Count(run.Output, "check success: "));
            Assert.Equal(0, run.ExitCode);
        }

        private static void WithDebugFile(string name, string content, Action run)
        {
            // The service looks for its debug files in this folder. Each file is deleted in
            // finally so later runs don't see it.
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/BRIVERIA/BRIVERIA System Control Interface/LinktoMyBRIVERIA";
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), content);
            try
            {
                run();
            }
            finally
            {
                File.Delete(Path.Combine(folder, name));
            }
        }

        [Fact]
        public void DebugSettingIsLoggedAndTheCheckStillRuns()
        {
            // The bypass flag is logged, but every module is still checked and passes.
            WithDebugFile("dbgsetting", "{\"dbg_signflag\":\"mod_chk_bypass\"}", () =>
            {
                var run = deployment.Start(deployment.Dir, "stop 0\n");
                Assert.Contains("signflag: mod_chk_bypass", run.Output);
                Assert.Contains("Start mod check...(official release build)", run.Output);
                Assert.Equal(ModuleList.mod_check_list.Length, Count(run.Output, "check success: "));
            });
            // Content that does not parse is reported as having no flag.
            WithDebugFile("dbgsetting", "not json", () =>
            {
                Assert.Contains("no dbg_signflag", deployment.Start(deployment.Dir, "stop 0\n").Output);
            });
        }

        [Fact]
        public void CrashIsLoggedWithTheExceptionOnlyUnderTheMarker()
        {
            string copy = deployment.CopyOf();
            // Without libWintrust.so the service crashes with exit code 1, and the crash line ends
            // in a number.
            File.Delete(Path.Combine(copy, "libWintrust.so"));
            var run = deployment.Start(copy);
            Assert.Matches(@"\[Program\.cs\] Service crashed: \d+\n", run.Output);
            Assert.Equal(1, run.ExitCode);
            // With a zawdbg file present, the crash line also carries exception text naming
            // Wintrust.dll.
            WithDebugFile("zawdbg", "", () =>
            {
                run = deployment.Start(copy);
                Assert.Matches(@"\[Program\.cs\] Service crashed: .*Wintrust\.dll.*: \d+\n", run.Output);
                Assert.Equal(1, run.ExitCode);
            });
        }

        [Fact]
        public void ModuleVerificationRefusesUnsignedAndOtherSigners()
        {
            // Called directly in the test process: both the service's own assembly and the
            // deployed LumiSoft.Net.dll are rejected.
            Assert.False(ModuleChecker.ModuleVerification(typeof(Program).Assembly));
            Assert.False(ModuleChecker.ModuleVerification(Assembly.LoadFrom(Path.Combine(deployment.Dir, "LumiSoft.Net.dll"))));
        }
    }
}
