// Stand-in for the owner's download server, which is not to be had: serves the files of one folder
// over HTTP on 127.0.0.1, 404 for anything else. Usage: UpdateServer PORT FOLDER
// The tests start the same code in-process through Start.
using System;
using System.IO;
using System.Net;
using System.Threading;

public static class UpdateServer
{
	static void Main(string[] argv)
	{
		var listener = Start(int.Parse(argv[0]), argv[1]);
		Console.WriteLine("serving " + Path.GetFullPath(argv[1]) + " at " + string.Join(" ", listener.Prefixes));
		Thread.Sleep(Timeout.Infinite);
	}

	public static HttpListener Start(int port, string folder)
	{
		var listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		new Thread(() => Serve(listener, Path.GetFullPath(folder))) { IsBackground = true }.Start();
		return listener;
	}

	static void Serve(HttpListener listener, string folder)
	{
		while (listener.IsListening)
		{
			HttpListenerContext context;
			try { context = listener.GetContext(); }
			catch (Exception) { return; } // the listener was stopped
			var response = context.Response;
			try
			{
				var path = Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
				if (!File.Exists(path))
				{
					response.StatusCode = 404;
					continue;
				}
				var data = File.ReadAllBytes(path);
				response.ContentLength64 = data.Length;
				response.OutputStream.Write(data, 0, data.Length);
			}
			catch (Exception e)
			{
				Console.WriteLine(context.Request.Url + ": " + e.Message);
			}
			finally
			{
				try { response.Close(); } catch (Exception) { }
			}
		}
	}
}
