// Stand-in for the scenario server, which can't be had here. It serves only what the client
// calls, on loopback: the whitelist of a device, its acknowledgement, and the files of a media
// folder. It is the store that knows what each device has bought, and it answers unpaid: a
// device is entitled to nothing until a test's own call to Grant adds an entitlement.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;

namespace Lannoro.Stubs
{
    public sealed class ScenarioServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string prefix;
        readonly string mediaFolder;
        readonly Dictionary<string, List<string>> entitlements = new Dictionary<string, List<string>>();
        readonly List<string> acknowledged = new List<string>();

        public ScenarioServer(string prefix, string mediaFolder)
        {
            this.prefix = prefix;
            this.mediaFolder = mediaFolder;
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        // entitles the device to the scenario, given as the whitelist's <scenario> element
        public void Grant(string device, string scenarioElement)
        {
            lock (entitlements)
            {
                if (!entitlements.ContainsKey(device))
                    entitlements[device] = new List<string>();
                entitlements[device].Add(scenarioElement);
            }
        }

        // ends the device's entitlements
        public void Revoke(string device)
        {
            lock (entitlements)
                entitlements.Remove(device);
        }

        public bool HasAcknowledged(string device)
        {
            lock (entitlements)
                return acknowledged.Contains(device);
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                using (var response = context.Response)
                {
                    int status;
                    byte[] body = Answer(context.Request.Url.AbsolutePath.Substring(new Uri(prefix).AbsolutePath.Length), out status);
                    response.StatusCode = status;
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        byte[] Answer(string path, out int status)
        {
            status = 200;
            if (path.StartsWith("whitelist/"))
            {
                string device = path.Substring("whitelist/".Length);
                lock (entitlements)
                {
                    if (device.EndsWith("/ack"))
                    {
                        acknowledged.Add(device.Substring(0, device.Length - "/ack".Length));
                        return new byte[0];
                    }
                    if (device == "")
                    {
                        status = 400;
                        return Encoding.UTF8.GetBytes("unknown device");
                    }
                    var whitelist = new StringBuilder("<whitelist device_id=\"" + SecurityElement.Escape(device) + "\">\n");
                    List<string> scenarios;
                    if (entitlements.TryGetValue(device, out scenarios))
                        foreach (var scenario in scenarios)
                            whitelist.Append(scenario).Append('\n');
                    return Encoding.UTF8.GetBytes(whitelist.Append("</whitelist>\n").ToString());
                }
            }
            string file = Path.Combine(mediaFolder, Uri.UnescapeDataString(path));
            if (File.Exists(file))
                return File.ReadAllBytes(file);
            status = 404;
            return new byte[0];
        }

        public void Dispose()
        {
            listener.Close();
        }

        // ScenarioServer [prefix] [media folder]: runs until stopped
        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            string media = args.Length > 1 ? args[1] : ".";
            using (new ScenarioServer(prefix, media))
            {
                Console.WriteLine("Stand-in scenario server on {0}, media from {1}", prefix, Path.GetFullPath(media));
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
