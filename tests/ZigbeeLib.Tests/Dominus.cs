/*
 * Acts as Dominus through a local HTTP server. A background thread takes each request and pulls
 * the q= value from its URL. It Base64-decodes that value unless it is empty or already holds a
 * ';'. It queues the raw and decoded text in Received and answers with whatever Answer returns for
 * the decoded text. Tests set Answer before sending, then read Received or use Expect.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Threading;

namespace ZigbeeLib.Tests
{
    /// <summary>
    /// A Dominus on this machine, at the shipped settings' Url: each query (its Base64 undone) is kept
    /// and answered by Answer; while Down, it does not listen.
    /// </summary>
    public class Dominus
    {
        private readonly HttpListener listener = new HttpListener();

        public Func<string, string> Answer = query => "";
        public BlockingCollection<(string Raw, string Query)> Received = new BlockingCollection<(string, string)>();

        /// <summary>
        /// Setting true stops the listener, so GetContext in Serve throws and the same loop retries
        /// every 100 ms until false starts it again.
        /// </summary>
        public bool Down
        {
            set
            {
                if (value) listener.Stop();
                else listener.Start();
            }
        }

        public Dominus(string prefix)
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Clear()
        {
            while (Received.TryTake(out _)) { }
        }

        public string Expect(string start, int seconds = 8)
        {
            // Each wait lasts up to seconds, so the total can run longer. Queries that do not
            // match start are taken and lost.
            while (Received.TryTake(out var query, TimeSpan.FromSeconds(seconds)))
            {
                if (query.Query.StartsWith(start))
                    return query.Query;
            }
            return null;
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    Thread.Sleep(100);
                    continue;
                }
                string url = context.Request.RawUrl;
                string raw = Uri.UnescapeDataString(url.Substring(url.IndexOf("q=") + 2));
                string query = raw.Contains(';') || raw.Length == 0 ? raw : Encoding.UTF8.GetString(Convert.FromBase64String(raw));
                Received.Add((raw, query));
                byte[] body = Encoding.UTF8.GetBytes(Answer(query));
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        }
    }
}
