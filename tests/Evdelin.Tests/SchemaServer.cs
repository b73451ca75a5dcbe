using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace Evdelin.Tests {
	/// <summary>Serves the files a test writes in its folder at http://127.0.0.1:(a free port)/(a new name)/, and 404 for any other.</summary>
	sealed class SchemaServer : IDisposable {
		readonly HttpListener listener= new HttpListener();
		internal readonly string folder= Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
		internal readonly string root;
		internal readonly List<string> requests= new List<string>();
		internal SchemaServer() {
			TcpListener free= new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port= ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			root= "http://127.0.0.1:"+port+"/"+Path.GetFileName(folder)+"/";
			listener.Prefixes.Add("http://127.0.0.1:"+port+"/");
			listener.Start();
			listener.BeginGetContext(Serve, null);
		}
		/// <summary>Writes <paramref name="text"/> in the folder and gives its address, or its path when <paramref name="served"/> is false.</summary>
		internal string Write(string name, string text, bool served= true) {
			File.WriteAllText(Path.Combine(folder, name), text);
			return served ? root+name : Path.Combine(folder, name);
		}
		void Serve(IAsyncResult result) {
			HttpListenerContext context;
			try {
				context= listener.EndGetContext(result);
			} catch (Exception) {
				return;
			}
			listener.BeginGetContext(Serve, null);
			string name= context.Request.Url.AbsolutePath.Substring(Path.GetFileName(folder).Length+2);
			lock (requests) {
				requests.Add(name);
			}
			string file= Path.Combine(folder, name);
			if (File.Exists(file)) {
				byte[] body= File.ReadAllBytes(file);
				context.Response.OutputStream.Write(body, 0, body.Length);
			} else {
				context.Response.StatusCode= 404;
			}
			context.Response.Close();
		}
		/// <summary>Stops, and deletes the folder and what the program cached from this server.</summary>
		public void Dispose() {
			listener.Close();
			foreach (string cache in new[] { "http", "http~" }) {
				string path= Path.Combine(Application.StartupPath, "cache", cache, new Uri(root).Authority);
				if (Directory.Exists(path))
					Directory.Delete(path, true);
			}
			Directory.Delete(folder, true);
		}
	}
}
