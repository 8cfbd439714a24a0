/*
 * Runs the example program as a separate dotnet process against a temporary content site, then
 * checks the trees it prints and the files it leaves in its data folder. Each AppTests instance
 * makes a temporary folder, picks a free loopback port, and writes under site/ three language
 * configs, pictures, a subtitle, a plain video and an asset-bundle package. Run passes the site
 * folder and port, or nothing for an offline run, and sets XDG_DATA_HOME so the app's data lands
 * in data/vrplayer. It then types the input lines, which Program turns into taps and method calls.
 * BehaviourTests drives behaviours directly through Engine.Frame, whose static lists are shared,
 * so the assembly runs its tests one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the example as a new start would, on a content site it writes.
public class AppTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance for each test, so each test gets its own site and data folder,
	/// and Dispose deletes them.
	/// </summary>
	string m_Dir = Directory.CreateTempSubdirectory().FullName;
	int m_Port;

	string Site { get { return Path.Combine(m_Dir, "site"); } }

	public AppTests()
	{
		// Port 0 lets the system choose a free port; the listener is stopped at once so the
		// example's HttpListener can bind that port.
		TcpListener free = new TcpListener(IPAddress.Loopback, 0);
		free.Start();
		m_Port = ((IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		string url = "http://127.0.0.1:" + m_Port + "/";
		// The sizes 3145728 and "2097152" are 3 and 2 Mb, which the detail texts show as "Download
		// 3 Mb" and "(2 Mb)". b1 gives its size and comingsoon as strings, which JSONNode reads
		// like numbers and booleans.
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
		// Each of these files holds its own path as text, so a downloaded copy can be checked
		// against it, as with "subs/r1.srt".
		foreach (string name in new string[] { "pics/r1.jpg", "pics/b1.jpg", "pics/c1.jpg", "subs/r1.srt" }) Write(name, name);
		// 3,200,000 bytes, the length expected for the downloaded r1.mp4.
		Write("videos/r1.mp4", new string('v', 3200000));
		// The test and the app run on the same machine, so both get the same platform folder name.
		string platform = AssetBundles.Utility.GetPlatformName();
		// The sizes add up to 1500, the same as the files written below: 1000 bytes for scenes and
		// 500 for b1.mp4.
		Write("b1/package.json", """
			{"size": 1500, "assetBundles": ["scenes"], "sizes": {"scenes": 1000, "b1.mp4": 500}, "videos": ["b1.mp4"],
			 "scenesBundle": "scenes", "firstScene": "b1Scene"}
			""");
		foreach (string name in new string[] { platform, platform + ".manifest", "scenes.manifest" }) Write("b1/" + platform + "/" + name, name);
		Write("b1/" + platform + "/scenes", new string('s', 1000));
		Write("b1/videos/b1.mp4", new string('b', 500));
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
		// With no arguments the example starts no server and its URLs point at port 8000.
		if (online) {
			info.ArgumentList.Add(Site);
			info.ArgumentList.Add(m_Port.ToString());
		}
		info.Environment["XDG_DATA_HOME"] = Path.Combine(m_Dir, "data");
		// The stub reads LANG for Application.systemLanguage and MOBILE_DATA=1 for a connection
		// over mobile data.
		info.Environment["LANG"] = lang;
		if (mobile) info.Environment["MOBILE_DATA"] = "1";
		using (Process app = Process.Start(info)) {
			// Standard error is read and discarded, and standard output is read from the start, so
			// a full pipe never blocks the app while input is written.
			app.BeginErrorReadLine();
			Task<string> output = app.StandardOutput.ReadToEndAsync();
			app.StandardInput.Write(input);
			// Closing input ends the example's reader thread, so the app exits once it settles.
			app.StandardInput.Close();
			Assert.True(app.WaitForExit(60000));
			return output.Result;
		}
	}

	string Data(string name) { return Path.Combine(m_Dir, "data", "vrplayer", name); }

	/// <summary>
	/// Counts literal occurrences; the pattern is escaped, so brackets and quotes match as written.
	/// </summary>
	static int Count(string text, string pattern) { return Regex.Matches(text, Regex.Escape(pattern)).Count; }

	[Fact]
	public void StartListsTheContentsThenTheLocalCopyOffline()
	{
		// The offline run comes second and uses the data folder the online run has just written.
		foreach (bool online in new bool[] { true, false }) {
			string output = Run("wait\n", online);
			Assert.Contains("02_Index", output);
			Assert.Contains("Title \"Raw en\"", output);
			Assert.Contains("ListImage texture=b1.jpg", output);
			// Only r1 has featured set to true.
			Assert.Equal(1, Count(output, "Featured texture= alpha=1"));
			Assert.Contains("ItemText \"COMING SOON\"", output);
			Assert.Equal(2, Count(output, "Play sprite"));
			Assert.DoesNotContain("Outside", output);
		}
	}

	[Fact]
	public void DetailOfAContentNotDownloaded()
	{
		// "Detail r1" calls a public Detail method with "r1", and "item 2" taps the second list
		// item. Each command prints a tree, so the output holds r1's detail and then the second
		// item's, whose picture is b1.jpg.
		string output = Run("wait\nDetail r1\nitem 2\n");
		Assert.Contains("DetailTitle \"Raw en\"\n  DetailSubtitle \"Plain\"\n  DetailText \"About r1\"\n  DetailInfoText \"Download 3 Mb\"", output);
		Assert.Contains("DetailImage texture=b1.jpg", output);
		Assert.Equal(2, Count(output, "DetailDownload"));
		Assert.DoesNotContain("DetailPlay", output);
		Assert.DoesNotContain("deletePackage", output);
	}

	[Fact]
	public void DownloadAPlainVideo()
	{
		// The second "wait" holds until the download has ended; EndsWith checks only the last
		// printed tree.
		string output = Run("wait\nDetail r1\nDownloadPackage\nwait\n");
		Assert.EndsWith("DetailInfoText \"Start experience\"\n  DetailPlay sprite= fill=1\n  deletePackage sprite= fill=1\n"
			+ "    DeleteText \"Delete content\"\n    DeleteSizeTx \"(3 Mb)\"\n", output);
		// The video goes to the data root; the subtitle and the rewritten package.json, with local
		// file names and "completed":true, go under r1/.
		Assert.Equal(3200000, new FileInfo(Data("r1.mp4")).Length);
		Assert.Equal("subs/r1.srt", File.ReadAllText(Data("r1/r1.srt")));
		Assert.Contains("\"video\":\"r1.mp4\",\"subs\":\"r1.srt\",\"subscolor\":\"#fff\",\"completed\":true", File.ReadAllText(Data("r1/package.json")));
	}

	[Fact]
	public void DownloadAnAssetBundlePackage()
	{
		string output = Run("wait\nDetail b1\nDownloadPackage\nwait\n");
		Assert.EndsWith("DeleteSizeTx \"(2 Mb)\"\n", output);
		string platform = AssetBundles.Utility.GetPlatformName();
		foreach (string name in new string[] { platform, platform + ".manifest", "scenes", "scenes.manifest" })
			Assert.True(File.Exists(Data("b1/" + name)), name);
		Assert.Equal(500, new FileInfo(Data("b1.mp4")).Length);
		Assert.Contains("\"completed\":true", File.ReadAllText(Data("b1/package.json")));
	}

	[Fact]
	public void AFailedDownloadRemovesItsFiles()
	{
		// Removing a file the downloads need makes ContentServer answer 404 for it.
		File.Delete(Path.Combine(Site, "subs/r1.srt"));
		File.Delete(Path.Combine(Site, "b1", AssetBundles.Utility.GetPlatformName(), "scenes"));
		// "Accept" answers the first error dialog before b1's download starts.
		string output = Run("wait\nDetail r1\nDownloadPackage\nwait\nAccept\nDetail b1\nDownloadPackage\nwait\n");
		Assert.Equal(2, Count(output, "[Download] An error occurred while downloading the content. [Accept]"));
		Assert.EndsWith("DetailDownload sprite= fill=1\n", output);
		// After both failures only PlayerPrefs.json and ui are left in the data folder.
		Assert.Equal(new string[] { Data("PlayerPrefs.json"), Data("ui") }, Directory.GetFileSystemEntries(Data("")).OrderBy(n => n));
	}

	[Fact]
	public void CancelADownloadThenDownloadAgain()
	{
		// "Yes" is taken as the answer to the pending cancel dialog.
		string output = Run("wait\nDetail r1\nDownloadPackage\nCancelPackageDownload\nYes\nwait\n");
		Assert.Contains("[Cancel] Do you want to cancel this download? [Yes/No]", output);
		Assert.EndsWith("DetailDownload sprite= fill=1\n", output);
		Assert.False(File.Exists(Data("r1.mp4")));
		Assert.False(Directory.Exists(Data("r1")));
		// A second run in the same data folder downloads r1 from scratch.
		Run("wait\nDetail r1\nDownloadPackage\nwait\n");
		Assert.Equal(3200000, new FileInfo(Data("r1.mp4")).Length);
	}

	[Fact]
	public void DeleteAContent()
	{
		string output = Run("wait\nDetail r1\nDownloadPackage\nwait\nDeletePackage\nNo\nDeletePackage\nYes\n");
		Assert.Contains("[Delete content] Do you want to delete this content?  Raw en Plain [Yes/No]", output);
		// DetailPlay is printed in four trees: after the download, after the first DeletePackage,
		// after "No" and after the second DeletePackage. "Yes" then shows DetailDownload.
		Assert.Equal(4, Count(output, "DetailPlay"));
		Assert.EndsWith("DetailDownload sprite= fill=1\n", output);
		Assert.False(File.Exists(Data("r1.mp4")));
		Assert.False(Directory.Exists(Data("r1")));
	}

	[Fact]
	public void DownloadAsksOnMobileDataAndAlertsWithNoConnection()
	{
		string config = Path.Combine(Site, "en/dev-config.js2");
		// Removing r1's subtitle URL from the English config leaves package.json as the only file
		// in r1/.
		File.WriteAllText(config, File.ReadAllText(config).Replace("http://127.0.0.1:" + m_Port + "/subs/r1.srt", ""));
		// With mobile: true the download first asks a question; "No" declines it, so no video is
		// written.
		string output = Run("wait\nDetail r1\nDownloadPackage\nNo\nwait\n", mobile: true);
		Assert.Contains("[Download] You are not connected to a Wi-Fi network. Do you want to download this content? [Yes/No]", output);
		Assert.False(File.Exists(Data("r1.mp4")));
		Run("wait\nDetail r1\nDownloadPackage\nYes\nwait\n", mobile: true);
		Assert.Equal(3200000, new FileInfo(Data("r1.mp4")).Length);
		Assert.Equal(new string[] { Data("r1/package.json") }, Directory.GetFiles(Data("r1")));
		// Offline, b1 was never downloaded, so the app shows the connection alert.
		output = Run("wait\nDetail b1\nDownloadPackage\nAccept\nwait\n", online: false);
		Assert.Contains("[Connection] You need a connection to download this content. [Accept]", output);
		Assert.False(Directory.Exists(Data("b1")));
	}

	[Fact]
	public void PlayAPlainVideoAndComeBack()
	{
		string output = Run("wait\nDetail r1\nDownloadPackage\nwait\nVRModeScreen\nSetPhoneMode\nwait\nCancel\nwait\n");
		// BuildPlayer makes three roots, so the rawPlayer tree spans the three lines matched
		// before "== menu".
		Assert.Contains("04_Mode\n  MobileModeTx \"Phone\"\n== menu\nApp\n00_Loading\n", output);
		Assert.Contains("Playing " + Data("r1.mp4") + " (3200000 bytes)\n== rawPlayer\n", output);
		Assert.Matches("== rawPlayer\n(.*\n){3}== menu\nApp\n03_Detail\n  DetailImage texture=r1.jpg", output);
	}

	[Fact]
	public void PlayAnAssetBundlePackage()
	{
		string output = Run("wait\nDetail b1\nDownloadPackage\nwait\nSetVRMode\nwait\n");
		// The bundle's first scene has no builder in Engine.scenes, so its tree is only the
		// header, marked as VR.
		Assert.EndsWith("== b1Scene (VR)\n", output);
	}

	[Fact]
	public void TheDeviceLanguageFirstThenTheSavedOne()
	{
		// With a French LANG the list comes in Spanish.
		Assert.Contains("Title \"Raw es\"", Run("wait\n", lang: "fr_FR.UTF-8"));
		// The language set here is kept in PlayerPrefs.json, so the next run shows Portuguese
		// until that file is deleted.
		Assert.Contains("ItemText \"PRÓXIMAMENTE\"", Run("wait\nSetAppLang pt\n"));
		Assert.Contains("ItemText \"EM BREVE\"", Run("wait\n"));
		File.Delete(Data("PlayerPrefs.json"));
		Assert.Contains("Title \"Raw en\"", Run("wait\n"));
	}

	[Fact]
	public void SettingsScreenAndBackToTheMenu()
	{
		string output = Run("wait\nConfigScreen\nCloseConfigScreen\nConfigScreen\nMenuScreen\n", lang: "pt_BR.UTF-8");
		// The settings screen is printed twice, once for each ConfigScreen, each time followed by
		// the menu.
		Assert.Equal(2, Count(output, "00_Config\n  tx_select_lang \"Selecione um idioma\"\n  btn_es sprite=lang fill=1\n"
			+ "  btn_en sprite=lang fill=1\n  btn_pt sprite=selected fill=1\n== menu\nApp\n02_Index\n"));
	}

	[Fact]
	public void SelectLanguageRebuildsTheList()
	{
		string output = Run("wait\nSelectLanguage es\nwait\n");
		// Only the last printed list is checked.
		Assert.Contains("Title \"Raw es\"", output.Substring(output.LastIndexOf("02_Index")));
		// Offline after choosing pt, the list keeps the Spanish titles, the texts turn Portuguese
		// and only the language is saved.
		output = Run("wait\nSelectLanguage pt\nwait\n", online: false);
		string list = output.Substring(output.LastIndexOf("02_Index"));
		Assert.Contains("Title \"Raw es\"", list);
		Assert.Contains("ItemText \"EM BREVE\"", list);
		Assert.Equal("{\"lang\":\"pt\"}", File.ReadAllText(Data("PlayerPrefs.json")));
	}
}

// Behaviours run by the engine's frames.
public class BehaviourTests
{
	[Fact]
	public void RotatorTurnsAtSpeedTimes30DegreesASecond()
	{
		// An object made outside a scene becomes a root of the shared Engine, and the next Frame
		// calls Start on it.
		GameObject spinner = new GameObject("Spinner");
		Rotator rotator = (Rotator)spinner.AddComponent(typeof(Rotator));
		rotator.speed = 2;
		float seconds = 0;
		// The sleeps give each frame a nonzero deltaTime; their sum is the time the rotation is
		// checked against.
		for (int i = 0; i < 5; i++) {
			Thread.Sleep(10);
			Engine.Frame();
			seconds += Time.deltaTime;
		}
		// Speed 2 turns clockwise at -60 degrees a second: 0.05 s gives -3.
		Assert.Equal(-60 * seconds, spinner.transform.eulerAngles.z, 0.01f);
		rotator.clockwise = false;
		Engine.Frame();
		// One counterclockwise frame adds 60 times its deltaTime to the earlier -60 * seconds.
		Assert.Equal(60 * (Time.deltaTime - seconds), spinner.transform.eulerAngles.z, 0.01f);
	}

	[Fact]
	public void FlasherPulsesTheAlphaBetweenMinAndMax()
	{
		GameObject pointer = new GameObject("Pointer");
		Renderer renderer = (Renderer)pointer.AddComponent(typeof(Renderer));
		pointer.AddComponent(typeof(Flasher));
		float[] alphas = new float[60];
		for (int i = 0; i < alphas.Length; i++) {
			Thread.Sleep(5);
			Engine.Frame();
			alphas[i] = renderer.material.color.a;
		}
		Assert.True(alphas[0] < 1);
		Assert.All(alphas, a => Assert.InRange(a, 0.3f, 1f));
		// Once the alpha has reached 0.3, it must reach 1 again later.
		Assert.Contains(1f, alphas.Skip(Array.IndexOf(alphas, 0.3f)));
	}

	[Fact]
	public void AKeyWithNoTextShowsInBrackets()
	{
		// A fresh temporary folder, so anything saved under persistentDataPath stays out of the
		// user's data.
		Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
		AppTexts.SetLang("en");
		Assert.Equal("Yes", AppTexts.GetText("Si"));
		// A key with no text comes back inside brackets, while "Si" reads "Yes" in English.
		Assert.Equal("[Nada]", AppTexts.GetText("Nada"));
	}
}
