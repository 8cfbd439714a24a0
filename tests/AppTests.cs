using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the example as a new start would, on a content site it writes.
public class AppTests : IDisposable
{
	string m_Dir = Directory.CreateTempSubdirectory().FullName;
	int m_Port;

	string Site { get { return Path.Combine(m_Dir, "site"); } }
	string Data { get { return Path.Combine(m_Dir, "data", "vrplayer"); } }

	public AppTests()
	{
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		m_Port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		string url = "http://127.0.0.1:" + m_Port + "/";
		foreach (string lang in new string[] { "en", "es", "pt" })
			Write(lang + "/dev-config.js2", $$"""
				{"contents": [
				 {"id": "r1", "title": "Raw {{lang}}", "subtitle": "Plain", "summary": "About r1", "picture": "{{url}}pics/r1.jpg", "size": 3145728,
				  "comingsoon": false, "featured": true, "type": "raw", "video": "{{url}}videos/r1.mp4", "subs": "{{url}}subs/r1.srt", "subscolor": "#fff"},
				 {"id": "b1", "title": "Bundle", "subtitle": "Scenes", "summary": "About b1", "picture": "{{url}}pics/b1.jpg", "size": "2097152",
				  "comingsoon": "false", "featured": false, "video": "{{url}}b1/"},
				 {"id": "c1", "title": "Coming", "subtitle": "Soon", "picture": "{{url}}pics/c1.jpg", "comingsoon": true},
				 {"id": "../x", "title": "Outside", "picture": "{{url}}pics/c1.jpg"}
				]}
				""");
		foreach (string name in new string[] { "pics/r1.jpg", "pics/b1.jpg", "pics/c1.jpg", "subs/r1.srt" }) Write(name, name);
		Write("videos/r1.mp4", new string('v', 3200000));
	}

	public void Dispose() { Directory.Delete(m_Dir, true); }

	void Write(string name, string text)
	{
		string path = Path.Combine(Site, name);
		Directory.CreateDirectory(Path.GetDirectoryName(path));
		File.WriteAllText(path, text);
	}

	// Starts the app on the site (or offline), types the input and returns what it printed.
	string Run(string input, bool online = true, string lang = "en_US.UTF-8", bool mobile = false)
	{
		ProcessStartInfo info = new ProcessStartInfo("dotnet") {
			RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
		};
		info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
		if (online) {
			info.ArgumentList.Add(Site);
			info.ArgumentList.Add(m_Port.ToString());
		}
		info.Environment["XDG_DATA_HOME"] = Path.Combine(m_Dir, "data");
		info.Environment["LANG"] = lang;
		if (mobile) info.Environment["MOBILE_DATA"] = "1";
		using (Process app = Process.Start(info)) {
			app.BeginErrorReadLine();
			Task<string> output = app.StandardOutput.ReadToEndAsync();
			app.StandardInput.Write(input);
			app.StandardInput.Close();
			Assert.True(app.WaitForExit(60000));
			return output.Result;
		}
	}

	static int Count(string text, string pattern) { return Regex.Matches(text, Regex.Escape(pattern)).Count; }

	[Fact]
	public void StartListsTheContentsThenTheLocalCopyOffline()
	{
		foreach (bool online in new bool[] { true, false }) {
			string output = Run("wait\n", online);
			Assert.Contains("02_Index", output);
			Assert.Contains("Title \"Raw en\"", output);
			Assert.Contains("ListImage texture=b1.jpg", output);
			Assert.Equal(1, Count(output, "Featured texture= alpha=1"));
			Assert.Contains("ItemText \"COMING SOON\"", output);
			Assert.Equal(2, Count(output, "Play sprite"));
			Assert.DoesNotContain("Outside", output);
		}
	}
}
