// Stand-in for the language-model providers' servers (OpenAI Chat Completions, Anthropic Messages, Gemini
// generateContent), on 127.0.0.1 only. It answers each provider's request shape with the model's reply read from a
// file the tester gives (read again on every request), counts tokens as characters / 4, cuts the reply at the
// request's token limit as a model would, refuses a request that carries no API key (any key is accepted), and logs
// every request. It is no model: the reply is the file's text.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LlmServer
{
    public class StandInServer : IDisposable
    {
        private static readonly Regex GeminiPath = new Regex(@"/models/([^/]+):generateContent$");

        private readonly HttpListener _listener = new HttpListener();
        private readonly object _logLock = new object();
        private int _count;

        /// <summary>The file holding the model's reply; may be changed between requests.</summary>
        public string ReplyFile { get; set; }

        /// <summary>Where each request is appended as one JSON line (null: the console line only).</summary>
        public string LogFile { get; set; }

        public string Url { get; }

        /// <summary>Requests answered so far.</summary>
        public int RequestCount => _count;

        public StandInServer(int port, string replyFile, string logFile = null)
        {
            Url = $"http://127.0.0.1:{port}";
            ReplyFile = replyFile;
            LogFile = logFile;
            _listener.Prefixes.Add(Url + "/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "LlmServer" }.Start();
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch { }
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath;
            string bodyText;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) bodyText = reader.ReadToEnd();

            string shape = path.EndsWith("/chat/completions") ? "openai"
                         : path.EndsWith("/messages") ? "anthropic"
                         : GeminiPath.IsMatch(path) ? "gemini" : null;
            // No anthropic-version header is checked here, while Anthropic's Messages API rejects
            // a request that lacks one.
            string key = shape == "openai" ? Bearer(req.Headers["Authorization"])
                       : shape == "anthropic" ? req.Headers["x-api-key"]
                       : req.Headers["x-goog-api-key"] ?? req.QueryString["key"];

            int status;
            JObject answer;
            JObject body = null;
            try { body = JObject.Parse(bodyText); } catch (JsonException) { }

            if (req.HttpMethod != "POST" || shape == null)
                (status, answer) = (404, Error(shape, 404, $"No route for {req.HttpMethod} {path}."));
            else if (string.IsNullOrEmpty(key))
                (status, answer) = (shape == "gemini" ? 403 : 401, Error(shape, 401, "No API key was given."));
            else if (body == null)
                (status, answer) = (400, Error(shape, 400, "The request body is not JSON."));
            else if (ReplyFile == null || !File.Exists(ReplyFile))
                (status, answer) = (500, Error(shape, 500, $"Reply file not found: {ReplyFile}"));
            else
                (status, answer) = (200, Answer(shape, path, body, File.ReadAllText(ReplyFile, Encoding.UTF8)));

            int n = Interlocked.Increment(ref _count);
            Log(n, req.HttpMethod, path, shape, !string.IsNullOrEmpty(key), status, body, bodyText);

            var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static string Bearer(string header) =>
            header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null;

        private static int Tokens(string text) => (text.Length + 3) / 4;

        /// <summary>The reply in the provider's response shape, cut at the request's token limit.</summary>
        private JObject Answer(string shape, string path, JObject body, string reply)
        {
            string model;
            string prompt;
            int? maxTokens;
            if (shape == "openai")
            {
                model = (string)body["model"];
                prompt = string.Concat(((JArray)body["messages"] ?? new JArray()).Select(m => (string)m["content"]));
                maxTokens = (int?)body["max_completion_tokens"] ?? (int?)body["max_tokens"];
            }
            else if (shape == "anthropic")
            {
                model = (string)body["model"];
                // Anthropic also accepts system as an array of text blocks; such a system adds
                // nothing to the input token count here.
                prompt = (body["system"]?.Type == JTokenType.String ? (string)body["system"] : "")
                       + string.Concat(((JArray)body["messages"] ?? new JArray()).Select(m => m["content"].Type == JTokenType.String
                             ? (string)m["content"] : string.Concat(m["content"].Select(b => (string)b["text"]))));
                // A missing max_tokens only leaves the reply uncut here, while Anthropic's
                // Messages API requires the field and rejects a request without it.
                maxTokens = (int?)body["max_tokens"];
            }
            else
            {
                model = Uri.UnescapeDataString(GeminiPath.Match(path).Groups[1].Value);
                prompt = string.Concat((body["systemInstruction"]?["parts"] ?? new JArray()).Select(p => (string)p["text"]))
                       + string.Concat(((JArray)body["contents"] ?? new JArray()).SelectMany(c => c["parts"]).Select(p => (string)p["text"]));
                maxTokens = (int?)body["generationConfig"]?["maxOutputTokens"];
            }

            int inTokens = Tokens(prompt);
            int outTokens = Tokens(reply);
            bool cut = maxTokens.HasValue && outTokens > maxTokens.Value;
            if (cut)
            {
                reply = reply.Substring(0, Math.Min(reply.Length, maxTokens.Value * 4));
                outTokens = maxTokens.Value;
            }
            int id = _count + 1;

            if (shape == "openai")
                return new JObject
                {
                    ["id"] = $"chatcmpl-local-{id}",
                    ["object"] = "chat.completion",
                    ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    ["model"] = model,
                    ["choices"] = new JArray { new JObject
                    {
                        ["index"] = 0,
                        ["message"] = new JObject { ["role"] = "assistant", ["content"] = reply },
                        ["finish_reason"] = cut ? "length" : "stop",
                    } },
                    ["usage"] = new JObject { ["prompt_tokens"] = inTokens, ["completion_tokens"] = outTokens, ["total_tokens"] = inTokens + outTokens },
                };
            if (shape == "anthropic")
                return new JObject
                {
                    ["id"] = $"msg_local_{id}",
                    ["type"] = "message",
                    ["role"] = "assistant",
                    ["model"] = model,
                    ["content"] = new JArray { new JObject { ["type"] = "text", ["text"] = reply } },
                    ["stop_reason"] = cut ? "max_tokens" : "end_turn",
                    ["stop_sequence"] = null,
                    ["usage"] = new JObject { ["input_tokens"] = inTokens, ["output_tokens"] = outTokens },
                };
            return new JObject
            {
                ["candidates"] = new JArray { new JObject
                {
                    ["content"] = new JObject { ["role"] = "model", ["parts"] = new JArray { new JObject { ["text"] = reply } } },
                    ["finishReason"] = cut ? "MAX_TOKENS" : "STOP",
                    ["index"] = 0,
                } },
                ["usageMetadata"] = new JObject { ["promptTokenCount"] = inTokens, ["candidatesTokenCount"] = outTokens, ["totalTokenCount"] = inTokens + outTokens },
                ["modelVersion"] = model,
            };
        }

        /// <summary>An error in the provider's error shape.</summary>
        private static JObject Error(string shape, int status, string message)
        {
            // A 500 for a missing reply file is given the type invalid_request_error here, while
            // Anthropic reports its own server errors with the type api_error.
            if (shape == "anthropic")
                return new JObject
                {
                    ["type"] = "error",
                    ["error"] = new JObject { ["type"] = status == 401 ? "authentication_error" : status == 404 ? "not_found_error" : "invalid_request_error", ["message"] = message },
                };
            // Every status other than 401 gets INVALID_ARGUMENT here, so a 404 or 500 carries it
            // too, where Google's APIs report NOT_FOUND and INTERNAL for those codes.
            if (shape == "gemini")
                return new JObject
                {
                    ["error"] = new JObject { ["code"] = status == 401 ? 403 : status, ["message"] = message, ["status"] = status == 401 ? "PERMISSION_DENIED" : "INVALID_ARGUMENT" },
                };
            return new JObject
            {
                ["error"] = new JObject { ["message"] = message, ["type"] = "invalid_request_error", ["code"] = status == 401 ? "invalid_api_key" : null },
            };
        }

        /// <summary>One console line per request; with a log file, also one JSON line holding the request body (never the key).</summary>
        private void Log(int n, string method, string path, string shape, bool hasKey, int status, JObject body, string bodyText)
        {
            string line = $"{DateTime.UtcNow:o} #{n} {method} {path} {shape ?? "-"} key={(hasKey ? "given" : "missing")} -> {status}";
            lock (_logLock)
            {
                Console.WriteLine(line);
                if (LogFile == null) return;
                var entry = new JObject
                {
                    ["n"] = n, ["time"] = DateTime.UtcNow.ToString("o"), ["method"] = method, ["path"] = path,
                    ["provider"] = shape, ["key"] = hasKey ? "given" : "missing", ["status"] = status,
                    ["body"] = (JToken)body ?? bodyText,
                };
                File.AppendAllText(LogFile, entry.ToString(Formatting.None) + Environment.NewLine, new UTF8Encoding(false));
            }
        }
    }
}
