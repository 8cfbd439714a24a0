using UnityEngine;
using SimpleJSON;
using UnityEngine.UI;

public class AppTexts : MonoBehaviour
{
	public GameObject[] buttons;
    public Sprite	sprite_selected;
    public Sprite	sprite_lang;

	private static string			defLang = "es";
	private static string			lang    = string.Empty;
	private static JSONNode			texts	= new JSONNode();
	private static bool				loaded	= false;

	void Awake()
	{
        // Only the first instance with no saved language picks the device language; IsLangSet
        // restores a saved one as a side effect.
        if (!loaded && !IsLangSet())
            SetSystemLang();
	}

	/**
	 * Language setter
	 * @param lang 	Language in short format
	 * 					en - English
	 * 					es - Spanish
	 * 					pt - Portuguese
	 * 					it - Italian
	 * 					de - German, etc ...
	 * 				To set Catalan: ca
	 */
	public static void SetLang(string lang)
	{
		// Setting the same language again skips the save and the reload.
		if (lang != AppTexts.lang) {
			AppTexts.lang = lang;
			PlayerPrefs.SetString("lang", lang);
			PlayerPrefs.Save();
			LoadLiterals();
			Debug.Log("LANG: " + lang);
		}
	}

	/**
	 * Get current language
	 * return Language in short format (es, en, pt, ...)
	 */
	public static string GetLang() { return lang; }

	public static string GetText(string key)
	{
		string text = (string)texts[key];
		// A missing key shows as "[key]" on screen instead of failing.
		return text == null ? "[" + key + "]" : text;
	}

	private static void LoadLiterals()
	{
		Debug.Log("Load literals for " + lang);
		// With no language set, the current texts are kept.
		if (lang == string.Empty) return;

		try {
			TextAsset jsonFile = Resources.Load("Literals/literals_" + lang) as TextAsset;
			// A missing resource leaves jsonFile null; the exception is caught, so texts and
			// loaded keep their earlier values.
			texts = JSON.Parse(jsonFile.text);
			loaded = true;
		} catch {
			Debug.Log("Error loading literals file for " + lang);
		}
	}

    public void SetAppLang(string lang)
    {
        SetLang(lang);
    }

	public void UpdateButtons()
	{
		// Buttons match by name suffix, e.g. "btn_en" is highlighted when lang is "en".
		foreach (GameObject button in buttons)
			if (button.name.EndsWith("_" + lang))
				button.GetComponent<Image>().sprite = sprite_selected;
			else
                button.GetComponent<Image>().sprite = sprite_lang;
	}

	/**
	 * Returns true when the app lang was properly set, false otherwise
	 */
	public static bool IsLangSet()
	{
		if (lang == string.Empty) {
			string l = PlayerPrefs.GetString("lang");
			// GetString returns "" when no language was saved.
			if (l == string.Empty) return false;
			SetLang(l);
		}
		return true;
	}

	/**
	 * Set language system to default
	 */
	public static void SetSystemLang()
	{
		string lang = defLang;

		// Any other device language falls back to defLang.
		switch (Application.systemLanguage) {
			case SystemLanguage.English:	lang = "en";	break;
			case SystemLanguage.Portuguese:	lang = "pt";	break;
			case SystemLanguage.Spanish:	lang = "es";	break;
			default:						lang = defLang;	break;
		}
		SetLang(lang);
	}

}
