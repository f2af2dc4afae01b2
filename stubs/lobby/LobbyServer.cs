// Stand-in for the lobby server, the two hosts in NetUtility.LobbyUri1 and LobbyUri2 (not reachable here).
// It answers both hosts' paths: public.key (the RSA public key XML of the file it is given), getip.php
// (the caller's address as it sees it, in <ixrodor:response>) and current/version.txt (the version it is given).
// NetUtility keeps its addresses: point its requests at the stand-in with the proxy setting
// (http_proxy=http://127.0.0.1:PORT/ for Mono, or WebRequest.DefaultWebProxy in a test).
// Run: mono Lobby.exe PORT KEYFILE VERSION (PORT 0 picks a free port); in a test: new LobbyServer(0, keyFile, version).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Ixrodor.Lobby
{
	public sealed class LobbyServer : IDisposable
	{
		static readonly string[] Bases = { "http://api.lobby.example/v2/", "http://mirror.lobby.example/api/v2/" };

		readonly HttpListener listener = new HttpListener();
		readonly string keyFile, version;

		// Hosts named here answer 503, as a lobby host that is down.
		public readonly HashSet<string> DownHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// The URLs asked, in order.
		public readonly List<string> Requests = new List<string>();
		public int Port { get; private set; }
		public string ProxyUrl { get { return "http://127.0.0.1:" + Port + "/"; } }

		public LobbyServer(int port, string keyFile, string version)
		{
			this.keyFile = keyFile;
			this.version = version;
			if (port == 0)
			{
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			Port = port;
			listener.Prefixes.Add("http://*:" + port + "/");
			listener.Start();
			listener.BeginGetContext(OnContext, null);
		}

		public void Stop()
		{
			try { listener.Close(); } catch (ObjectDisposedException) { }
		}

		public void Dispose()
		{
			Stop();
		}

		void OnContext(IAsyncResult ar)
		{
			HttpListenerContext context;
			try
			{
				context = listener.EndGetContext(ar);
				listener.BeginGetContext(OnContext, null);
			}
			catch (Exception)
			{
				return;
			}
			using (var response = context.Response)
			{
				var url = context.Request.Url;
				lock (Requests) Requests.Add(url.ToString());
				var status = 404;
				string text = null;
				if (DownHosts.Contains(url.Host))
				{
					status = 503;
				}
				else
				{
					foreach (var b in Bases)
					{
						var lobby = new Uri(b);
						if (!string.Equals(url.Host, lobby.Host, StringComparison.OrdinalIgnoreCase) || !url.AbsolutePath.StartsWith(lobby.AbsolutePath)) continue;
						text = Answer(url.AbsolutePath.Substring(lobby.AbsolutePath.Length), context.Request.RemoteEndPoint.Address);
					}
					if (text != null) status = 200;
				}
				response.StatusCode = status;
				var bytes = Encoding.UTF8.GetBytes(text ?? "");
				response.ContentType = "text/plain; charset=utf-8";
				response.ContentLength64 = bytes.Length;
				response.OutputStream.Write(bytes, 0, bytes.Length);
			}
		}

		string Answer(string path, IPAddress caller)
		{
			switch (path)
			{
				case "public.key":
					return File.ReadAllText(keyFile);
				case "getip.php":
					return "<html><body><ixrodor:response>" + caller + "</ixrodor:response></body></html>";
				case "current/version.txt":
					return version;
			}
			return null;
		}

		public static void Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.Error.WriteLine("usage: mono Lobby.exe PORT KEYFILE VERSION");
				Environment.Exit(2);
			}
			var server = new LobbyServer(int.Parse(args[0]), args[1], args[2]);
			Console.WriteLine("Lobby stand-in listening on port {0}; set http_proxy={1}", server.Port, server.ProxyUrl);
			Thread.Sleep(Timeout.Infinite);
		}
	}
}
