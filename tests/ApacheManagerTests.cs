/*
 * Tests ApacheManager against a services folder of its own, named through SERVICES_DIR. Most tests
 * first set a service up by running the httpd or net tools, then call
 * ApacheManager.Instance.Prepare(). They check what it left behind: the service file's program
 * path and state, the httpd.conf beside the exe, the GAC, and the messages routed into this
 * class's log. One test runs the exe under mono and checks its console output instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace SetupApacheServer.Tests
{
    /// <summary>
    /// One class, so that the tests, which share ApacheManager.Instance, the GAC and the Apache2.2
    /// folder beside the exe, run one at a time. Each starts on a new empty services folder.
    /// </summary>
    public class ApacheManagerTests : ILogger, IDisposable
    {
        const string Name = "Apache4U8AppServer";
        static readonly string Root = Path.GetDirectoryName(typeof(ApacheManager).Assembly.Location);
        static readonly string Httpd = Path.Combine(Root, "Apache2.2", "bin", "httpd");
        static readonly string WrittenConf = Path.Combine(Root, "Apache2.2", "conf", "httpd.conf");
        /// <summary>
        /// A fresh GUID-named folder for each test instance, so no test sees services another one
        /// registered.
        /// </summary>
        readonly string services = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        readonly List<string> logged = new List<string>();

        public ApacheManagerTests()
        {
            Directory.CreateDirectory(services);
            Environment.SetEnvironmentVariable("SERVICES_DIR", services);
            // Removing any earlier httpd.conf lets tests treat its existence as proof that this
            // run rewrote the configuration.
            File.Delete(WrittenConf);
            // The manager is a shared singleton, so its logger must be pointed at this instance's
            // list before every test.
            ApacheManager.Instance.Logger = this;
        }

        void ILogger.Log(string msg)
        {
            logged.Add(msg);
        }

        public void Dispose()
        {
            Directory.Delete(services, true);
        }

        static string Run(string file, string args)
        {
            var pi = new ProcessStartInfo(file, args);
            pi.UseShellExecute = false;
            pi.RedirectStandardOutput = true;
            pi.StandardOutputEncoding = Encoding.UTF8;
            // The child's output carries Chinese text, so both its locale and the reading encoding
            // are set to UTF-8 for the string comparison to match.
            pi.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (var p = Process.Start(pi))
            {
                // Output is read to the end before waiting, since a child blocked on a full pipe
                // would never exit.
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // A nonzero exit fails the test, so setup commands also act as checks.
                Assert.Equal(0, p.ExitCode);
                return output;
            }
        }

        string[] Service()
        {
            // Line one is the registered program path and line two the state, e.g. { Httpd,
            // "Running" }.
            return File.ReadAllLines(Path.Combine(services, Name));
        }

        [Fact]
        public void StartPrintsItsLineOnlyAndLeavesTheServiceRunning()
        {
            var output = Run("mono", "\"" + Path.Combine(Root, "SetupApacheServer.exe") + "\"");

            Assert.Equal("正在配置备用Web服务器，请稍候……", output.Trim());
            Assert.Equal(new[] { Httpd, "Running" }, Service());
        }

        [Fact]
        public void FirstInstallRegistersConfiguresInstallsModuleAndStarts()
        {
            // Removing the assembly first means the later gacutil listing can only succeed if
            // Prepare installed it.
            Run("gacutil", "-u Apache.Web");

            ApacheManager.Instance.Prepare();

            Assert.Equal(new[] { Httpd, "Running" }, Service());
            var conf = File.ReadAllText(WrittenConf);
            Assert.Contains("ServerRoot \"" + Root + "/Apache2.2\"", conf);
            Assert.Contains("AspNetMount / \"" + Directory.GetParent(Root).FullName + "/Web\"", conf);
            // No Windows drive paths may survive in the rewritten configuration.
            Assert.DoesNotContain("C:/", conf);
            Assert.Contains("Apache.Web, Version=", Run("gacutil", "-l Apache.Web"));
            Assert.Equal(new[] { "没有安装服务：" + Name, "已安装服务：" + Name }, logged);
        }

        [Fact]
        public void StoppedServiceIsStartedWithoutReinstall()
        {
            Run(Httpd, "-k install -n " + Name);

            ApacheManager.Instance.Prepare();

            Assert.Equal(new[] { Httpd, "Running" }, Service());
            Assert.False(File.Exists(WrittenConf));
        }

        [Fact]
        public void StoppedServiceThatWillNotStartIsReinstalledFromThisFolder()
        {
            // The service is registered with a copy of httpd whose folder is then deleted, so
            // starting it must fail and Prepare has to reinstall from Root.
            var gone = services + "-gone";
            Directory.CreateDirectory(gone);
            File.Copy(Httpd, Path.Combine(gone, "httpd"));
            Run(Path.Combine(gone, "httpd"), "-k install -n " + Name);
            Directory.Delete(gone, true);

            ApacheManager.Instance.Prepare();

            Assert.Equal(new[] { Httpd, "Running" }, Service());
            Assert.True(File.Exists(WrittenConf));
        }

        [Fact]
        public void RunningServiceIsLeftAlone()
        {
            Run(Httpd, "-k install -n " + Name);
            Run("net", "start " + Name);

            ApacheManager.Instance.Prepare();

            Assert.Equal(new[] { Httpd, "Running" }, Service());
            Assert.False(File.Exists(WrittenConf));
            Assert.Equal(new[] { "已安装服务：" + Name }, logged);
        }

        [Fact]
        public void FailureIsLoggedWithMessageAndStackTrace()
        {
            var original = Path.Combine(Root, "OriginalFiles", "httpd.conf");
            // Hiding the template makes ConfigApache throw; the finally block puts it back so
            // later tests still find it.
            File.Move(original, original + ".away");
            try
            {
                ApacheManager.Instance.Prepare();
            }
            finally
            {
                File.Move(original + ".away", original);
            }
            // The exit code is process-wide, so it is captured and reset before asserting, leaving
            // 0 for the test host even if an assertion fails.
            var exitCode = Environment.ExitCode;
            Environment.ExitCode = 0;

            Assert.Equal(1, exitCode);
            var last = logged[logged.Count - 1];
            Assert.Contains("httpd.conf", last);
            Assert.Contains("at SetupApacheServer.ApacheManager.ConfigApache", last);
        }
    }
}
