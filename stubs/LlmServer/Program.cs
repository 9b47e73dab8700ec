// Stand-in for the language-model providers' servers: starts StandInServer on 127.0.0.1 and runs until stopped.
//   mono stubs/LlmServer/bin/Debug/net48/LlmServer.exe --reply reply.json [--port 8765] [--log requests.jsonl]
// Point DalviZo at it with MBP_LLM_ENDPOINT=http://127.0.0.1:8765 (read where ProviderDefaults gives the endpoint).
using System;
using System.Threading;

namespace LlmServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8765;
            string reply = null, log = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--reply": reply = args[i + 1]; break;
                    case "--log": log = args[i + 1]; break;
                    default: reply = null; i = args.Length; break;
                }
            }
            if (reply == null)
            {
                Console.Error.WriteLine("usage: LlmServer.exe --reply <file with the model's reply> [--port 8765] [--log <file>]");
                return 2;
            }

            using (var server = new StandInServer(port, System.IO.Path.GetFullPath(reply), log == null ? null : System.IO.Path.GetFullPath(log)))
            {
                server.Start();
                Console.WriteLine($"LlmServer listening on {server.Url} (OpenAI /chat/completions, Anthropic /messages, Gemini /models/{{model}}:generateContent)");
                Console.WriteLine($"replying with the content of {server.ReplyFile}; set MBP_LLM_ENDPOINT={server.Url}");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
