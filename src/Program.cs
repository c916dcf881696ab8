/*
 * Attaches a debugger-output logger and runs Prepare; the exit code stays 0 unless Prepare sets it
 * to 1.
 */
using System;
using System.Diagnostics;

namespace SetupApacheServer
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("正在配置备用Web服务器，请稍候……");
            // Must precede Prepare, since GetService logs through it.
            ApacheManager.Instance.Logger = new DbgLogger();
            ApacheManager.Instance.Prepare();
        }
    }

    class DbgLogger : ILogger
    {
        public void Log(string msg)
        {
            // Text only appears when a debugger is attached to receive it.
            Debugger.Log(0, null, "[ApacheSetup]" + msg);
        }
    }

    public interface ILogger
    {
        void Log(string msg);
    }
}
