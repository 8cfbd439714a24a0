// The engine's part for the app's scripts: serves a content folder, builds the menu and player
// scenes, runs frames and takes each input line as a tap. Usage: [CONTENT_FOLDER [PORT]]
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using VoxelBusters.NativePlugins.UI;

public static class Program
{
	static string s_URL;

	public static void Main(string[] args)
	{
		// Numbers printed by Show, such as fill=1 or rotation=-60.5, and numbers parsed from input
		// use a dot on any machine, so the printed tree is the same wherever it runs.
		CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
		int port = args.Length > 1 ? int.Parse(args[1]) : 8000;
		if (args.Length > 0) ContentServer.Start(args[0], port);
		s_URL = "http://127.0.0.1:" + port + "/";
		// Builders must be registered before the first Frame, because Load looks the scene name up
		// in this table and builds nothing for a name it lacks.
		Engine.scenes["menu"] = BuildMenu;
		Engine.scenes["rawPlayer"] = BuildPlayer;
		// LoadScene only records the name; the Frame below builds the menu at its end and runs
		// every Awake, so the first Start and Update calls happen on the next frame.
		UnityEngine.SceneManagement.SceneManager.LoadScene("menu");
		Engine.Frame();

		BlockingCollection<string> lines = new BlockingCollection<string>();
		// Console.ReadLine blocks, so input is read on its own thread and frames keep running
		// between lines; as a background thread it does not keep the process alive once Main
		// returns.
		new Thread(() => {
			string line;
			while ((line = Console.ReadLine()) != null) lines.Add(line);
			// Marks the end of input, which lets the loop below exit once the app has settled with
			// nothing new to print.
			lines.CompleteAdding();
		}) { IsBackground = true }.Start();

		// changed starts true so the first settled state is printed; waiting holds further input
		// until the engine stops being busy.
		bool changed = true, waiting = false;
		string shown = null;
		for (;;) {
			string line;
			// At most one input line is taken per frame, and none while waiting.
			if (!waiting && lines.TryTake(out line)) {
				// A "wait" line holds the following lines until no coroutine runs and no behaviour
				// waits for Start, for example until a download ends.
				if (line == "wait") waiting = true;
				else {
					Command(line);
					changed = true;
				}
			}
			// Print what a person sees each time the app settles.
			if (!Engine.Busy) {
				waiting = false;
				// A tree is printed only when a command ran or the scene changed since the last
				// print. For "wait\nDetail r1\n", the app prints after the wait, prints again
				// after Detail, then returns on the next settled frame because input is complete.
				if (changed || shown != Engine.scene) Show();
				else if (lines.IsCompleted) return;
				changed = false;
				shown = Engine.scene;
			}
			Engine.Frame();
			// Game time comes from the clock, so this only sets how often frames run.
			Thread.Sleep(15);
		}
	}

	// Answers a dialog, taps a list item, presses the back key or calls a behaviour's method.
	static void Command(string line)
	{
		// The first word is the command and the rest, spaces kept, is one argument:
		// "SelectLanguage es" gives ["SelectLanguage", "es"].
		string[] words = line.Split(' ', 2);
		try {
			// An open dialog takes the whole line as the button pressed, before any command is
			// matched; it is cleared first, so its callback can open another dialog.
			AlertDialogCompletion dialog = NPBinding.UI.pending;
			NPBinding.UI.pending = null;
			if (dialog != null) dialog(line);
			else if (words[0] == "item")
				GameObject.Find("ListWrapper").transform.GetChild(int.Parse(words[1]) - 1).Find("ListWrap").GetComponent<Button>().onClick.Invoke();
			else if (words[0] == "Cancel") {
				// The press lasts only for this frame: Frame clears pressed buttons at its end,
				// after the Update calls have seen it.
				Input.Press("Cancel");
				Engine.Frame();
			} else {
				// Behaviours are tried in creation order, and the first that has a public method
				// with this name gets the argument as one string, or no arguments.
				foreach (MonoBehaviour b in Engine.behaviours) {
					MethodInfo m = b.GetType().GetMethod(words[0]);
					if (m != null) {
						m.Invoke(b, words.Length > 1 ? new object[] { words[1] } : null);
						return;
					}
				}
				Console.WriteLine("Unknown command: " + line);
			}
		} catch (Exception e) {
			// Errors go to standard error, so they never mix with the tree printed on standard
			// output.
			Debug.Log(e);
		}
	}

	static void Show()
	{
		// The header line reads like "== b1Scene (VR)" when VR rendering is on.
		Console.WriteLine("== " + Engine.scene + (UnityEngine.VR.VRSettings.enabled ? " (VR)" : ""));
		foreach (GameObject root in Engine.roots) {
			Canvas canvas = root.GetComponent<Canvas>();
			// A root with a disabled Canvas is skipped with everything under it; roots without a
			// Canvas are always walked.
			if (canvas == null || canvas.enabled) Show(root.transform, "");
		}
	}

	static void Show(Transform t, string indent)
	{
		GameObject g = t.gameObject;
		// Checking activeSelf is enough here because inactive parents have already stopped the
		// walk.
		if (!g.activeSelf) return;
		string line = indent + g.name;
		Text text = g.GetComponent<Text>();
		Image image = g.GetComponent<Image>();
		RawImage raw = g.GetComponent<RawImage>();
		Renderer renderer = g.GetComponent<Renderer>();
		if (text != null) line += " \"" + text.text + "\"";
		// A missing sprite prints as an empty name, as in "Play sprite= fill=1".
		if (image != null) line += " sprite=" + (image.sprite == null ? "" : image.sprite.name) + " fill=" + image.fillAmount;
		if (raw != null) line += " texture=" + (raw.texture == null ? "" : raw.texture.name) + " alpha=" + raw.color.a;
		if (renderer != null) line += " alpha=" + renderer.material.color.a;
		if (t.eulerAngles.z != 0) line += " rotation=" + t.eulerAngles.z;
		Console.WriteLine(line);
		// Each level adds two spaces, so a screen's children print as "  DetailTitle".
		foreach (Transform child in t) Show(child, indent + "  ");
	}

	static GameObject Make(string name, GameObject parent, params Type[] components)
	{
		GameObject g = new GameObject(name);
		// A new object starts as a root; SetParent takes it out of Engine.roots and puts it under
		// the parent.
		if (parent != null) g.transform.SetParent(parent.transform, false);
		// Adding a MonoBehaviour registers it in Engine.behaviours, and Load calls its Awake after
		// the builder returns.
		foreach (Type type in components) g.AddComponent(type);
		return g;
	}

	static void BuildMenu()
	{
		// App is made first, so its behaviours head Engine.behaviours and Command tries them
		// before any others.
		GameObject app = Make("App", null, typeof(PackageManager), typeof(ScreenManager), typeof(AppTexts));
		string[] names = { "00_Loading", "01_Intro", "02_Index", "03_Detail", "04_Mode", "00_Config" };
		GameObject[] screens = new GameObject[names.Length];
		// Every screen is a root with a Canvas, so ScreenManager can hide it and Show can skip it.
		for (int i = 0; i < names.Length; i++) screens[i] = Make(names[i], null, typeof(Animator), typeof(Canvas));

		Make("Spinner", screens[0], typeof(Image), typeof(Rotator));
		Make("ListWrapper", screens[2]);
		GameObject detail = screens[3];
		Make("DetailImage", detail, typeof(RawImage));
		foreach (string name in new string[] { "DetailTitle", "DetailSubtitle", "DetailText", "DetailInfoText" })
			Make(name, detail, typeof(Text));
		foreach (string name in new string[] { "DetailDownload", "DetailGetting", "DetailGettingOvl", "DetailPlay" })
			Make(name, detail, typeof(Image));
		GameObject delete = Make("deletePackage", detail, typeof(Image));
		Make("DeleteText", delete, typeof(Text));
		Make("DeleteSizeTx", delete, typeof(Text));
		Make("MobileModeTx", screens[4], typeof(Text));
		Make("tx_select_lang", screens[5], typeof(Text));

		// The list item prefab, kept out of sight
		GameObject prefabs = Make("Prefabs", null);
		// Inactive, so Show and GameObject.Find pass over the template item and its children.
		prefabs.SetActive(false);
		GameObject item = Make("ListItem", prefabs);
		GameObject wrap = Make("ListWrap", item, typeof(Button));
		GameObject image = Make("ListImage", wrap, typeof(RawImage));
		// The Featured overlay starts fully transparent (alpha 0).
		Make("Featured", image, typeof(RawImage)).GetComponent<RawImage>().color = new Color(1, 1, 1, 0);
		Make("Play", wrap, typeof(Image));
		Make("ItemText", wrap, typeof(Text));
		Make("Title", item, typeof(Text));
		Make("Subtitle", item, typeof(Text));

		PackageManager pm = app.GetComponent<PackageManager>();
		pm.listItem = item;
		pm.activate = new GameObject[0];
		pm.deletePackage = delete;
		pm.confURL = s_URL + "{lang}/stable-config.js2";
		pm.dev_confURL = s_URL + "{lang}/dev-config.js2";
		pm.testURL = s_URL;
		// This must be set before Load runs ScreenManager.Awake, which opens this screen.
		app.GetComponent<ScreenManager>().initiallyOpen = screens[1].GetComponent<Animator>();
		AppTexts texts = app.GetComponent<AppTexts>();
		// The tests expect the buttons in this order: es, en, pt.
		texts.buttons = new GameObject[] {
			Make("btn_es", screens[5], typeof(Image)), Make("btn_en", screens[5], typeof(Image)), Make("btn_pt", screens[5], typeof(Image))
		};
		// The names are what Show prints, as "sprite=selected" or "sprite=lang".
		texts.sprite_selected = new Sprite { name = "selected" };
		texts.sprite_lang = new Sprite { name = "lang" };
	}

	static void BuildPlayer()
	{
		// The player scene has three roots, so its printed tree is three lines under the header.
		Make("Player", null, typeof(MediaPlayerCtrl), typeof(LoadRawVideo));
		Make("Back", null, typeof(BackScene)).GetComponent<BackScene>().scene = "menu";
		Make("Pointer", null, typeof(Renderer), typeof(Flasher));
	}
}
