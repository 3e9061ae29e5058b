using System;
using System.Threading.Tasks;

namespace EvtaNix.Launcher
{
    internal static class Crashes
    {
        public static Task<int> Send(string api, string gameDir, string ticket, string version) { throw new NotImplementedException(); }
    }

    internal static class Device
    {
        public static string Hwid { get { throw new NotImplementedException(); } }
        public static string Macs { get { throw new NotImplementedException(); } }
    }

    internal static class SystemInfo
    {
        public static string Summary(string gameDir) { throw new NotImplementedException(); }
    }

    internal static class Signature
    {
        public static bool HasSignature(string path) { throw new NotImplementedException(); }
        public static string Signer(string path) { throw new NotImplementedException(); }
    }
}
