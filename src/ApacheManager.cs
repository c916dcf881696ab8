/*
 * Makes sure a Windows service running the bundled httpd, located under this executable's
 * directory, is installed and running. Prepare looks the service up; if it is missing, or starting
 * it leaves it Stopped, Setup runs a fixed sequence: stop, delete, install with httpd -k install,
 * rewrite httpd.conf from a template, register an assembly with gacutil, then start. Every
 * external action goes through ExecCmd, which runs a hidden process in the root directory and
 * waits for it. All paths come from the assembly location, fixed once by the singleton's private
 * constructor, and Logger must be set before Prepare because GetService logs.
 */
using System.IO;
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace SetupApacheServer
{
    public class ApacheManager
    {
        const string SERVICE_NAME = "Apache4U8AppServer";
        readonly string originalConf;
        readonly string targetConf;
        string _rootDir;
        /// <summary>
        /// Created at type initialization, so the paths below are computed once per process.
        /// </summary>
        static ApacheManager _instance = new ApacheManager();
        public static ApacheManager Instance
        {
            get
            {
                return _instance;
            }
        }

        ILogger _logger;
        public ILogger Logger
        {
            get
            {
                return _logger;

            }
            set
            {
                _logger = value;
            }
        }

        ApacheManager()
        {
            // The directory holding the executing assembly, not the current directory; every other
            // path is built from it.
            _rootDir = Path.GetDirectoryName(GetType().Assembly.Location);
            originalConf = Path.Combine(_rootDir, @"OriginalFiles\httpd.conf");
            targetConf = Path.Combine(_rootDir, @"Apache2.2\conf\httpd.conf");
        }

        public void Prepare()
        {
            try
            {
                // Any exception below is logged, not thrown, and gives the process exit code 1.
                var service = GetService();
                if (service == null)
                {
                    Setup();
                    service = GetService();
                }
                else
                {
                    // A service that is still stopping is treated like a stopped one, and a start
                    // is attempted.
                    if (service.Status == ServiceControllerStatus.Stopped || service.Status == ServiceControllerStatus.StopPending)
                    {
                        StartService();
                        // ServiceController caches Status, so without Refresh the old Stopped
                        // value would be read again.
                        service.Refresh();
                        // Only a service still Stopped after the start attempt triggers a full
                        // reinstall; StartPending or Running is left alone.
                        if (service.Status == ServiceControllerStatus.Stopped)
                        {
                            Setup();
                            service = GetService();
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                Logger.Log(exp.Message + "\r\n" + exp.StackTrace);
                Environment.ExitCode = 1;
            }
        }


        ServiceController GetService()
        {
            // Matches ServiceName by exact, case-sensitive comparison.
            var services = ServiceController.GetServices();
            for (int i = 0; i < services.Length; i++)
            {
                var service = services[i];
                if (service.ServiceName == SERVICE_NAME)
                {
                    Logger.Log("已安装服务：" + SERVICE_NAME);
                    return service;
                }
            }
            Logger.Log("没有安装服务：" + SERVICE_NAME);
            return null;

        }

        void Setup()
        {
            // ExecCmd does not throw on a nonzero exit code, so stopping or deleting a service
            // that does not exist lets the sequence continue.
            StopService();
            DeleteService();
            SetupService();
            // The config is written before StartService so the started service reads the rewritten
            // file.
            ConfigApache();
            SetupAspNetModule();
            StartService();
        }

        void SetupAspNetModule()
        {
            var dll = Path.Combine(_rootDir, @"OriginalFiles\mod_aspdotnet\Apache.Web.dll");
            ExecCmd("gacutil", string.Format("/i \"{0}\"", dll));
        }

        void ConfigApache()
        {
            using (var source = new FileStream(originalConf, FileMode.Open))
            {
                var reader = new StreamReader(source);
                var content = reader.ReadToEnd();
                // Example: root D:\app\server becomes D:/app/server, and clientBase is its parent,
                // D:/app.
                var serverRoot = _rootDir.Replace('\\', '/');
                var clientBase = Directory.GetParent(_rootDir).FullName.Replace('\\', '/');
                var txt = content.Replace("C:/Program Files/Apache Software Foundation", serverRoot).Replace("C:/u8soft", clientBase);
                // FileMode.Create replaces any existing target file.
                using (var target = new FileStream(targetConf, FileMode.Create))
                {
                    var writer = new StreamWriter(target);
                    writer.Write(txt);
                    writer.Flush();
                    writer.Close();
                }
            }
        }

        void StopService()
        {
            ExecCmd("net", "stop " + SERVICE_NAME);
        }
        void DeleteService()
        {
            ExecCmd("sc", "delete " + SERVICE_NAME);
        }

        void SetupService()
        {
            // Anchored at the root directory: a relative program name is looked up against the
            // current directory, not the working directory set in ExecCmd.
            ExecCmd(Path.Combine(_rootDir, @"Apache2.2\bin\httpd"), "-k install -n " + SERVICE_NAME);
        }



        void StartService()
        {
            ExecCmd("net", "start " + SERVICE_NAME);
        }

        string ExecCmd(string fileName, string args)
        {
            using (var p = new Process())
            {
                var pi = new ProcessStartInfo();
                pi.UseShellExecute = false;
                pi.CreateNoWindow = true;
                pi.RedirectStandardError = true;
                pi.RedirectStandardInput = true;
                pi.RedirectStandardOutput = true;
                pi.FileName = fileName;
                pi.Arguments = args;
                pi.WorkingDirectory = _rootDir;//进程工作目录
                p.StartInfo = pi;
                p.Start();
                // Only standard error is returned; callers discard it.
                var processOutputString = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return processOutputString;
            }
        }
    }
}
