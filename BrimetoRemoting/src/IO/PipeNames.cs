/*
 * Derives each shared object's name from the service name with a fixed suffix, so host and client
 * open the same objects.
 */
namespace Brimeto.Remoting.IO
{
    internal static class PipeNames
    {
        public static string GetPipeName(string name) => name + "$P";

        public static string GetNewConnectionWaitHandleName(string name) => name + "$S";

        public static string GetClientAccessSemaphoreName(string name) => name + "$C";

        public static string GetBufferSignalSemaphoreName(string name, char variant) => $"{name}#{variant}";
    }
}
