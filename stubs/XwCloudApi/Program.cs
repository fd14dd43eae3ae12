// Runs the stand-in of the Xiaowei cloud open API (XwCloudApiServer.cs) on the prefix given, e.g. http://127.0.0.1:8080/
using System;
using System.Threading;

namespace XwCloudApi
{
    class Program
    {
        static void Main(string[] args)
        {
            new XwCloudApiServer(args[0]).Start();
            Console.WriteLine($"XwCloudApi stand-in listening on {args[0]}");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
