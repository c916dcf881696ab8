// Stand-in for Windows' System.ServiceProcess off Windows: the services are the files of the
// folder named by SERVICES_DIR, kept by the stand-ins net, sc and Apache2.2/bin/httpd, one a
// service, holding the program path it was registered with, then its state.
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, Paused = 7 }

    public class ServiceController
    {
        readonly string path;

        ServiceController(string path)
        {
            this.path = path;
            Refresh();
        }

        public string ServiceName
        {
            get { return Path.GetFileName(path); }
        }

        public ServiceControllerStatus Status { get; private set; }

        public static ServiceController[] GetServices()
        {
            var dir = Environment.GetEnvironmentVariable("SERVICES_DIR");
            return Directory.GetFiles(dir).Select(f => new ServiceController(f)).ToArray();
        }

        public void Refresh()
        {
            var state = File.ReadAllLines(path)[1];
            Status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), state);
        }
    }
}
