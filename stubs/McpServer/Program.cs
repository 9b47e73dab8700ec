// Stand-in for mbp-mcp-server.exe, the MCP server that DalviZo bundles in mcp-server/ beside DalviZo.dll and that
// MCPSetupHelperDialog runs with --selftest. It serves no MCP requests: --selftest prints what it finds on this
// machine (the plug-in beside it, the write mode from MBP_WRITE_ENABLED) and exits 0 when the plug-in is there.
//   mono mcp-server/mbp-mcp-server.exe --selftest
using System;
using System.IO;
using System.Linq;

namespace McpServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (!args.Contains("--selftest"))
            {
                Console.Error.WriteLine("stand-in for mbp-mcp-server: only --selftest is answered");
                return 2;
            }
            string here = AppDomain.CurrentDomain.BaseDirectory;
            string plugin = Path.GetFullPath(Path.Combine(here, "..", "DalviZo.dll"));
            bool found = File.Exists(plugin);
            bool write = string.Equals(Environment.GetEnvironmentVariable("MBP_WRITE_ENABLED"), "true", StringComparison.OrdinalIgnoreCase);
            Console.WriteLine("mbp-mcp-server (stand-in) self-test");
            Console.WriteLine($"plug-in: {plugin} {(found ? "found" : "not found")}");
            Console.WriteLine($"write enabled: {write} (MBP_WRITE_ENABLED)");
            Console.WriteLine(found ? "self-test passed" : "self-test failed");
            return found ? 0 : 1;
        }
    }
}
