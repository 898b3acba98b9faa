/*
 * The MCP sidecar an assistant CLI starts as `Elvabex.Mcp --connect 127.0.0.1:<port> --token-file <file>`:
 * serves McpServer on standard input and output, one message a line, and forwards each tool call
 * through BridgeClient to the plug-in's BridgeServer.
 */
using System;
using System.IO;
using System.Text;
using Elvabex.Core;

namespace Elvabex.Mcp {

    static class Program {
        static int Main(string[] args) {
            string connect = null, tokenFile = null;
            for (int i = 0; i + 1 < args.Length; i += 2) {
                if (args[i] == "--connect") connect = args[i + 1];
                else if (args[i] == "--token-file") tokenFile = args[i + 1];
            }
            if (connect == null || tokenFile == null) {
                Console.Error.WriteLine("usage: Elvabex.Mcp --connect 127.0.0.1:<port> --token-file <file>");
                return 2;
            }
            // This plug-in answers the saved-command and other-file tools, so they are listed.
            McpServer.SavedCommands = true;
            using (var bridge = new BridgeClient(connect, File.ReadAllText(tokenFile).Trim())) {
                var server = new McpServer(bridge.Call);
                var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
                var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                string line;
                while ((line = input.ReadLine()) != null) {
                    string reply = server.HandleLine(line);
                    if (reply != null) output.WriteLine(reply);
                }
            }
            return 0;
        }
    }
}
