// Stand-in for the content site: a static file server over a folder, on 127.0.0.1.
using System.IO;
using System.Net;
using System.Threading.Tasks;

public static class ContentServer
{
	public static void Start(string folder, int port)
	{
		HttpListener listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		Task.Run(() => {
			for (;;) {
				HttpListenerContext context = listener.GetContext();
				Task.Run(() => Serve(context, folder));
			}
		});
	}

	static void Serve(HttpListenerContext context, string folder)
	{
		string path = Path.Combine(folder, System.Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
		using (HttpListenerResponse response = context.Response) {
			if (!File.Exists(path)) {
				response.StatusCode = 404;
				return;
			}
			using (FileStream file = File.OpenRead(path)) {
				response.ContentLength64 = file.Length;
				file.CopyTo(response.OutputStream);
			}
		}
	}
}
