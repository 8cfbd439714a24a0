/*
 * Runs the app's menu: it fetches a remote config that lists content packages, builds a list with
 * thumbnails, and shows a detail screen where a package can be downloaded, deleted or launched.
 * Awake maps each Screens value to a screen's Animator, and Start runs BuildList, which on first
 * load saves the config and thumbnails under persistentDataPath and then reads them back from
 * disk. Static pkgName and pkgInfo hold the selected package, shared by Detail, the download,
 * delete and run paths. Download reports through the downloadError field, which callers check
 * after each yield. A package counts as downloaded only once its package.json has "completed" set
 * to true, which crDownloadPackage writes as its last step.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using SimpleJSON;

using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.IO;

using VoxelBusters.NativePlugins.UI;


public class PackageManager : MonoBehaviour {

	/// <summary>
	/// Each value is a key into the screens dictionary; ScreenManager.OpenPanel receives the
	/// matching Animator.
	/// </summary>
	enum Screens { Intro, List, Detail, VRMode, Config, Loading }; 

        public GameObject listItem; // UI element to be replicated in each list item
        /// <summary>
        /// Awake activates these before any lookups, because GameObject.Find only returns active
        /// objects.
        /// </summary>
        public GameObject[] activate; // UI elements to be de/activated at config

        /// <summary>
        /// Detail shows this only for a package whose download has completed.
        /// </summary>
        public GameObject deletePackage;

	// ***
	// *** VARS
	public string confURL = "http://widgets.news.example/apps/news-vr/{lang}/stable-config.js2";
	/// <summary>
	/// Used instead of confURL when Debug.isDebugBuild is true; BuildList replaces {lang} with
	/// AppTexts.GetLang().
	/// </summary>
	public string dev_confURL = "http://widgets.news.example/apps/news-vr/{lang}/dev-config.js2";
	/// <summary>
	/// HasConnection assigns this to Network.connectionTesterIP before each test.
	/// </summary>
	public string testURL = "http://www.google.com"; // Used to test for connection
	
	/// <summary>
	/// Filled once in Awake and read by every screen-switching method.
	/// </summary>
	Dictionary<Screens, Animator> screens = new Dictionary<Screens, Animator>();
	ScreenManager sm; // Change between screens
	float initTime;
	Text tx;
	
	// ****
	//  Install Building List
	//
	static bool firstLoad = true;
	/// <summary>
	/// Keyed by package id, holding that package's node from config "contents"; crRunPackage also
	/// stores a runtime "loaded" flag on these nodes.
	/// </summary>
	public static Dictionary<string, JSONNode> packages = new Dictionary<string, JSONNode>();

		
	// ***
	// *** PACKAGE DOWNLOADING


	
	bool downloaded = false;
	
	// ** Play info
	public static string rawVideo = string.Empty;
	/// <summary>
	/// For raw packages, crRunPackage fills rawVideo, rawSubs and rawSubsColor before loading the
	/// rawPlayer scene; BuildList clears rawVideo and rawSubs when the menu is rebuilt.
	/// </summary>
	public static string rawSubs = string.Empty;
	public static string rawSubsColor = string.Empty;


	// ***
	// *** IS READY?
	void Awake(){
		sm = GetComponent<ScreenManager>();
                Screen.orientation = ScreenOrientation.Portrait;

                // **** Activate elements that should be active when
                //      using the Unity editor
                foreach( GameObject el in this.activate ){
                  el.SetActive( true );
                }
		// Each screen object must exist under these exact names. Dictionary.Add throws on a
		// repeated key, so this setup relies on Awake running once per instance.
		screens.Add(
			Screens.Loading, 
			GameObject.Find("00_Loading").GetComponent<Animator>()
		);

		screens.Add(
                  Screens.Intro,
                  GameObject.Find("01_Intro").GetComponent<Animator>()
                  );
		screens.Add(Screens.List, GameObject.Find("02_Index").GetComponent<Animator>());
		screens.Add(Screens.Detail, GameObject.Find("03_Detail").GetComponent<Animator>());
		screens.Add(Screens.VRMode, GameObject.Find("04_Mode").GetComponent<Animator>());
		screens.Add(Screens.Config, GameObject.Find("00_Config").GetComponent<Animator>());

		// Hide every screen but the intro
		foreach(KeyValuePair<Screens, Animator> pair in screens){
			// Only the Canvas is disabled, and the objects stay active, so later GameObject.Find
			// calls still reach elements inside hidden screens.
			if(pair.Key != Screens.Intro)
				pair.Value.gameObject.GetComponent<Canvas>().enabled = false;
		}
		
		// **** BUTTONS
		// Detail
		btDownload = GameObject.Find("DetailDownload");
		btGetting = GameObject.Find("DetailGetting");
		btGettingOvl = GameObject.Find("DetailGettingOvl");
		btPlay = GameObject.Find("DetailPlay");
                // References are kept in fields because, once hidden, these buttons can no longer
                // be found with GameObject.Find.
                GameObject[] btns = new GameObject[]{btDownload, btGetting, btGettingOvl, btPlay};
                foreach(GameObject btn in btns){
                  print( btn.name );
                  btn.SetActive(false);
                }
        }

	// **** Create package manager
	IEnumerator Start(){
        	Screen.sleepTimeout = SleepTimeout.NeverSleep;
	
		// Start itself waits until the whole list has been built.
		yield return StartCoroutine(BuildList());
	}
	
		// **** Build list of elements
	IEnumerator BuildList(){
		// When offline, or on any run after the first, the config and thumbnails already on disk
		// are reused.
		if(HasConnection() && firstLoad){
			string _url = Debug.isDebugBuild ? dev_confURL : confURL;
			_url = _url.Replace("{lang}", AppTexts.GetLang());
			Debug.Log("Is debug build? " + Debug.isDebugBuild);
			Debug.Log("Config URL: " + _url);
			// Saved with overwrite as persistentDataPath/ui/config.js2.
			yield return StartCoroutine(Download(_url, "config.js2", "ui", true));
			// Reset here and refilled in the loop below while firstLoad is still true. If the
			// download failed, the copy already on disk is read instead.
			packages = new Dictionary<string, JSONNode>();
			if(downloadError != null){
				Debug.Log("Using local copy");
			}
			
		}
		
		// Reads the local copy, whether it was just fetched or left from an earlier run.
		JSONNode config = ReadDef(GetBasePath("ui") + "config.js2");
		JSONNode info = null;
		
		// **** Clean the list
		GameObject wrapper = GameObject.Find("ListWrapper");
		List<GameObject> children = new List<GameObject>();
		// Existing items are collected first and then destroyed, so each rebuild starts from an
		// empty wrapper.
		foreach(Transform child in wrapper.transform) children.Add(child.gameObject);
		foreach(GameObject child in children) Destroy(child);
		
			
		/* BEGIN CYCLE */
		for(int i = 0; i < config["contents"].Count;i ++){
			info = config["contents"][i];
			// Ids become folder names for downloads and deletes. An id that resolves outside
			// persistentDataPath is skipped: for example, "../x" gives a full path in the parent
			// folder that fails the prefix check.
			if( !IsInsideFolder(Application.persistentDataPath, GetBasePath((string) info["id"])) ){
				Debug.Log("Skipping package with invalid id: " + (string) info["id"]);
				continue;
			}
			
			// If is the first load, add package to the packages dictionary
			if(firstLoad)
				packages[ (string) info["id"] ] = info;
			
			// **** Download image
			Debug.Log(info.ToString());
			GameObject item = Instantiate(listItem) as GameObject;
			if(HasConnection() && firstLoad){
				// Saved as ui/<id>.jpg, the same path read just below and in Detail.
				yield return StartCoroutine(
					Download((string) info["picture"], (string) info["id"] + ".jpg", "ui", true)
				);
			}
				
			// The thumbnail is always loaded from disk through a file URL and polled every 0.05 s
			// until it is done.
			WWW www = new WWW("file:///" + GetBasePath("ui")+ (string) info["id"] + ".jpg");
			while (!www.isDone)
				yield return new WaitForSeconds(0.05f);
			
			
			// **** Set texture and button
			Transform listWrap = item.transform.Find("ListWrap");
			Transform listImage = listWrap.transform.Find("ListImage");
			RawImage image = listImage.GetComponent<RawImage>();
			image.texture = www.texture;
			
			// **** If it is a Coming Soon package
			if( info["comingsoon"].AsBool ){
				listWrap.Find("Play").gameObject.SetActive(false);
				listWrap.Find("ItemText").gameObject.GetComponent<Text>().text = AppTexts.GetText("PRÓXIMAMENTE");
			} else {
				AddButtonEvent(listWrap.GetComponent<Button>(), (string) info["id"]);
			}
			
			
			if(info["featured"].AsBool){
				RawImage feat = listImage.Find("Featured").GetComponent<RawImage>();
				// The featured badge becomes visible by setting its alpha to 1 and keeping its
				// RGB.
				feat.color = new Color(feat.color.r, feat.color.g, feat.color.b, 1);
			}
			// **** Set strings
			item.transform.Find("Title").GetComponent<Text>().text = (string) info["title"];
			item.transform.Find("Subtitle").GetComponent<Text>().text = (string) info["subtitle"];
			
			
			// **** Activate
			item.transform.SetParent(wrapper.transform, false);
			
			// Yields after each item so the list fills in over several frames.
			yield return info;
		}
		/* END CYCLE */
		
		
		yield return new WaitForSeconds(1);
		
		// The first build opens the list. On a later scene load, firstLoad is already false, so
		// the detail of the last selected package opens again.
		if( firstLoad ){ 
			sm.OpenPanel(screens[Screens.List]);
		}else{
			if( pkgName != null )
				Detail( pkgName );
		}
		firstLoad = false;
		// Resets the raw player
		rawVideo = string.Empty;
		rawSubs = string.Empty;
		
		yield return true;
	}
	
	/// <summary>
	/// The lambda captures this parameter, which hides the static pkgName, so each list button
	/// opens its own package.
	/// </summary>
	void AddButtonEvent(Button bt, string pkgName){
		// Adds a listener to show the details of the package.
		bt.onClick.AddListener( 
			delegate { Detail(pkgName); } 
		);
	}
	
	// **** Show details, or update the status of the package
	public void Detail(string pkgName){
		// Passing an empty string redisplays the current selection held in the static pkgName.
		if(pkgName == string.Empty)
			pkgName = PackageManager.pkgName;
			
		Debug.Log("Details for " + pkgName);
		// The id must be a key in packages; the indexer throws if it is not.
		JSONNode info = packages[pkgName];
		if(Screen.orientation != ScreenOrientation.Portrait )
			Screen.orientation = ScreenOrientation.Portrait;
		
		PackageManager.pkgName = pkgName;
		PackageManager.pkgInfo = info;
		
		GameObject infoText = GameObject.Find("DetailInfoText");
	
		// **** Check whether it is downloaded
		Text message = infoText.GetComponent<Text>();
		btGetting.SetActive(false);
		btGettingOvl.SetActive(false);
		
		if( IsPackageDownloaded( pkgName ) ){
			Debug.Log(" ** ALREADY DOWNLOADED ** " );
			btPlay.SetActive(true);
			btDownload.SetActive(false);
                        message.text = AppTexts.GetText("Comenzar experiencia");

                        // *** Delete button
                        deletePackage.SetActive( true );
                        GameObject.Find("DeleteText").GetComponent<Text>().text =
                          AppTexts.GetText( "Eliminar contenido");
                        GameObject.Find("DeleteSizeTx").GetComponent<Text>().text =
                          "(" + (info[ "size" ].AsInt / 1048576).ToString() + " Mb)";

		} else {
			Debug.Log(" -- Not downloaded -- ");
			btPlay.SetActive(false);
			btDownload.SetActive(true);
			string pattern = AppTexts.GetText("Descargar {size} Mb");
			// Same MiB conversion as the delete label, inserted into the localized {size} pattern.
			pattern = pattern.Replace("{size}", (info["size"].AsInt/1048576).ToString());
			message.text = pattern;
                        deletePackage.SetActive( false );
		}
		
		// ** Get the image
		WWW www = new WWW("file:///" + GetBasePath("ui")+ (string) info["id"] + ".jpg");
		while(!www.isDone)
			new WaitForSeconds(0.05f);
		
		RawImage image = GameObject.Find("DetailImage").GetComponent<RawImage>();
		image.texture = www.texture;
		
		// ** Set UI items
		GameObject.Find("DetailTitle").GetComponent<Text>().text = (string) info["title"];
		GameObject.Find("DetailSubtitle").GetComponent<Text>().text = (string) info["subtitle"];
		GameObject.Find("DetailText").GetComponent<Text>().text = (string) info["summary"];
		
		// **** Show the detail of the item
		sm.OpenPanel(screens[Screens.Detail]);
	}
	
	// **** Show "Select mode" screen
	public void VRModeScreen(){
		// The mode screen is landscape; Detail switches back to portrait.
		Screen.orientation = ScreenOrientation.LandscapeLeft;
		GameObject.Find("MobileModeTx").GetComponent<Text>().text = AppTexts.GetText("Móvil");
		sm.OpenPanel(screens[Screens.VRMode]);
	}
	
	// **** Select format
	public void SetVRMode(){
		// SetVRMode and SetPhoneMode differ only in the flag passed to SceneControl before the
		// package runs.
		SceneControl.SetVRMode(true);
		RunPackage();
	}
	
	public void SetPhoneMode(){
		SceneControl.SetVRMode(false);
		RunPackage();
	}
	
	// **** Back to menu
	public void MenuScreen(){
		// Going back to the list is blocked while a download shows progress.
		if( showProgress ){
		  return;
		}
		sm.OpenPanel(screens[Screens.List]);
	}

	// **** Config
	public void ConfigScreen(){
		GetComponent<AppTexts>().UpdateButtons();
		GameObject.Find("tx_select_lang").GetComponent<Text>().text =
		  AppTexts.GetText("Selecciona un idioma");
		sm.OpenPanel(screens[Screens.Config]);
	}

	public void CloseConfigScreen(){
		sm.OpenPanel(screens[Screens.List]);
	}
	
	public void SelectLanguage( string lang ){
		// Clears Unity's cache, which holds the bundles loaded through LoadFromCacheOrDownload,
		// then rebuilds with firstLoad set so the config is fetched again in the new language.
		Caching.CleanCache();
		AppTexts.SetLang( lang );
		sm.OpenPanel(screens[Screens.Intro]);
		PackageManager.firstLoad = true;
	  StartCoroutine(BuildList());
  }
	
	// ***
	// *** DOWNLOAD
	// ****
	// **** PACKAGE LEVEL
	// ****
	int totalBytes = 1;

	/// <summary>
	/// There are three outcomes: no connection shows an alert, a connection without LAN
	/// reachability asks first, and LAN starts the download at once.
	/// </summary>
	public void DownloadPackage(){
		// **** Test connection

		// No connection
		if( !HasConnection() ){
			Alert( AppTexts.GetText("Conexión"), 
			       AppTexts.GetText("Necesitas una conexión para poder descargar este contenido."));
			       
		// Not connected to wifi
		}else if( !HasWifi() ){
		  string tYes = AppTexts.GetText("Si");
		  string tNo = AppTexts.GetText("No");
		  string[] buttons = new string[]{ tYes, tNo };
			NPBinding.UI.ShowAlertDialogWithMultipleButtons( AppTexts.GetText("Descarga"),
			       AppTexts.GetText("No estás conectado a una red Wifi ¿Quieres descargar éste contenido?"),
			       buttons,
			       delegate(string _buttonPressed){
			         if( _buttonPressed == tYes ){
			           // The enumerator is stored so CancelPackageDownloadConfirmed can stop this
			           // exact coroutine.
			           dlPkgCoroutine = crDownloadPackage();
			           StartCoroutine( dlPkgCoroutine );
			         }
			       });
			       
		// Connected to wifi
		}else{
		  dlPkgCoroutine = crDownloadPackage();
		  StartCoroutine( dlPkgCoroutine );
		}
	}

	public void RunPackage(){
		StartCoroutine(crRunPackage());
	}

	public void DeletePackage(){
		string tYes = AppTexts.GetText("Si");
		string tNo = AppTexts.GetText("No");
		string[] buttons = new string[]{ tYes, tNo };
		string tQ = AppTexts.GetText("¿Quieres eliminar éste contenido?") + "\n\n"
		            + (string) pkgInfo[ "title" ] + "\n" + (string) pkgInfo[ "subtitle" ];
		NPBinding.UI.ShowAlertDialogWithMultipleButtons(
		  AppTexts.GetText("Eliminar contenido"),
		  tQ,
		  buttons,
		  delegate (string _buttonPressed){
		    if( _buttonPressed == tYes ){
		      DeletePackageConfirmed();
		    }
		  });
	}

	/// <summary>
	/// Reads the package's own package.json to learn which root-level files belong to it; without
	/// that file, nothing is deleted.
	/// </summary>
	void DeletePackageConfirmed(){
	  string pkgName = PackageManager.pkgName;
    JSONNode N = ReadPackageDef(pkgName);
    if( N == null )
      return;
    bool isRaw = (string) N["type"] == "raw";

	  // If it is a raw package, just delete the video,
	  // otherwise delete all assetBundles
	  if( isRaw ){
	    // Until the download ends, package.json holds the video's URL
	    string video = ((string) N["video"]).Split('/').Last();
	    DeleteFile(video);

	  }else{
	    string bundle = string.Empty;
	    // Videos of bundle packages sit directly in persistentDataPath, so each is deleted by
	    // name. The bundles live in the package folder, which is removed below.
	    for(int i = 0; i < N["videos"].Count; i++){
	      bundle = (string) N["videos"][i];
	      DeleteFile(bundle);
	    }
	  }
	  // Removes the package folder recursively, but only when it resolves inside
	  // persistentDataPath.
	  if( IsInsideFolder(Application.persistentDataPath, GetBasePath(pkgName)) && Directory.Exists(GetBasePath(pkgName)) ){
	    Directory.Delete(GetBasePath(pkgName), true);
	  }
	  print("Package " + pkgName + " deleted");
	  // Refreshes the detail screen so it shows the Download button again.
	  Detail(pkgName);
  }

  IEnumerator dlPkgCoroutine;

  IEnumerator crDownloadPackage(){
    print("DOWNLOADED PACKAGE ");
    SceneControl.Log("Downloading...");
  	Screen.sleepTimeout = SleepTimeout.NeverSleep;
		// Clears leftovers from any earlier attempt first. This matters because streamed downloads
		// append to existing files.
		DeletePackageConfirmed();
    resetProgress();
  	downloadingPackage = true;
	  showProgress = true;
	  btDownload.SetActive(false);
	  btGetting.SetActive(true);
	  btGettingOvl.SetActive(true);
		
		Text info_tx = GameObject.Find("DetailInfoText").GetComponent<Text>();
		info_tx.text = AppTexts.GetText("Por favor, no salgas de la aplicación durante la descarga.");
		
		string pkgName = PackageManager.pkgName;
    // For raw packages this is the video file's URL; otherwise it is a base URL prefixed to
    // package.json, the bundles and the videos/ folder.
    string baseURL = (string) pkgInfo["video"];
    bool isRaw = (string) pkgInfo["type"] == "raw";

    JSONNode N;
    if( isRaw ){
      // **** CREATE FOLDER FOR THIS PACKAGE
			string _path = GetBasePath(pkgName);
			if(!Directory.Exists(_path)){
				Directory.CreateDirectory(_path);
			}

			// Write package info
			File.WriteAllText(GetBasePath(pkgName) + "package.json", pkgInfo.ToString());
			
			// ***
			//	*** READ PACKAGE JSON
			N = ReadPackageDef(pkgName);
			if( N == null ){
			  ShowDownloadError();
			  yield break;
			}

			// ***
			// ***	GET TOTAL SIZE
			totalBytes = N["size"].AsInt;


      // *** Download video
      string _url = (string) N["video"];
      // A non-zero size makes Download use streaming with progress; the video is saved at the root
      // of persistentDataPath.
      int _size = totalBytes;
      string _fileName = _url.Split('/').Last();
      yield return StartCoroutine(
        Download(_url, _fileName, string.Empty, false, null, _size )
      );
			if(downloadError != null){
			  ShowDownloadError();
			  yield break;
      }
      // The URL is replaced by the local file name that crRunPackage later plays. It reaches disk
      // only in the final write of package.json.
      N["video"] = _fileName;

      // *** Download subs
      _url = (string) N["subs"];
      if( _url != null && _url != string.Empty ){
        _fileName = _url.Split('/').Last();
        // Subtitles are saved inside the package folder, using the buffered path because no size
        // is passed.
        yield return StartCoroutine(
          Download(_url, _fileName, pkgName, false )
        );
			  if(downloadError != null){
			    ShowDownloadError();
			    yield break;
        }
        N["subs"] = _fileName;
      }
    }else{
			// **** BASE PATH
			yield return StartCoroutine(Download(baseURL + "package.json", "package.json", pkgName));
			if(downloadError != null){
			  ShowDownloadError();
			  yield break;
      }

			// ***
			//	*** READ PACKAGE JSON
			N = ReadPackageDef(pkgName);
			if( N == null ){
			  ShowDownloadError();
			  yield break;
			}

			// ***
			// ***	GET TOTAL SIZE
			totalBytes = N["size"].AsInt; // JSON
				

			// ***
			// *** DOWNLOAD ASSETBUNDLES
			// ***

			// ** ASSETBUNDLE FOR CURRENT PLATFORM
			yield return StartCoroutine(DownloadAssetBundle( baseURL, AssetBundles.Utility.GetPlatformName() ));
			if(downloadError != null){
			  ShowDownloadError();
			  yield break;
      }

			// **** ASSETBUNDLES
			string bundle = string.Empty;
			for(int i = 0; i < N["assetBundles"].Count; i++){
				bundle = (string) N["assetBundles"][i];
				int _size = N["sizes"][bundle].AsInt;
				// Sizes are keyed by file name in "sizes", and a non-zero value selects streaming.
				yield return StartCoroutine(DownloadAssetBundle( baseURL, bundle, _size ));
				if(downloadError != null){
				  ShowDownloadError();
				  yield break;
				}
			}

			// ***
			// ***	ASSETS FOLDER
			// ***
				
			// **** VIDEOS
			
				string video = string.Empty;
				for(int i = 0; i < N["videos"].Count; i++){
					video = (string) N["videos"][i];
					string _url = baseURL + "videos/" + video;
					int _size = N["sizes"][ video ].AsInt;
					// Videos go to the root of persistentDataPath, where DeletePackageConfirmed
					// looks for them.
					yield return StartCoroutine(Download(_url, video, string.Empty, false, null, _size));
					if(downloadError != null){
					  ShowDownloadError();
					  yield break;
					}
				}
				
		} //else isRaw
		
		
		// DONE!
		SceneControl.Log("Done!");
		showProgress = false;
		downloadingPackage = false;
		btDownload.SetActive(false);
		btGetting.SetActive(false);
		btGettingOvl.SetActive(false);
		btPlay.SetActive(true);
		
		// Set to completed
                N[ "completed" ].AsBool = true;
                File.WriteAllText(GetBasePath(pkgName) + "package.json", N.ToString());
                Screen.sleepTimeout = SleepTimeout.SystemSetting;

		// Show detail
		Detail(pkgName);
  }

  public void CancelPackageDownload(){
    string tYes = AppTexts.GetText("Si");
    string tNo = AppTexts.GetText("No");
	string[] buttons = new string[]{ tYes, tNo };
    NPBinding.UI.ShowAlertDialogWithMultipleButtons(
      AppTexts.GetText("Cancelar"),
      AppTexts.GetText("¿Quieres cancelar esta descarga?"),
      buttons,
      delegate (string _buttonPressed){
        if( _buttonPressed == tYes ){
          CancelPackageDownloadConfirmed();
        }
      });
  }

  void CancelPackageDownloadConfirmed(){
    // Stop coroutines
    StopCoroutine( dlPkgCoroutine );
    if( request != null ){
      request.Abort();
      request = null;
    }
    resetProgress();
	  Screen.sleepTimeout = SleepTimeout.SystemSetting;

    // Delete files
    downloadingPackage = false;
    showProgress = false;
    // Partial files are removed as in the error path, so a retry starts clean.
    DeletePackageConfirmed();
  }


  // ***
  // *** DOWNLOAD ERROR
  //
  void ShowDownloadError(){
    // Resets the download state, shows the error alert and removes partial files, so a failed
    // package returns to the not-downloaded state.
    downloadingPackage = false;
    showProgress = false;
	  Alert( AppTexts.GetText("Descarga"), 
	         AppTexts.GetText("Ha ocurrido un error durante la descarga del contenido."));
    resetProgress();

    // Stop coroutines
    downloadingPackage = false;
    showProgress = false;
	  Screen.sleepTimeout = SleepTimeout.SystemSetting;

    // Delete files
    DeletePackageConfirmed();
  }

  // *** RUN PACKAGE
  IEnumerator crRunPackage(){
    // The Loading screen stays up while the bundle loads and the next scene loads asynchronously.
    sm.OpenPanel(screens[Screens.Loading]);
		string pkgName = PackageManager.pkgName;
		JSONNode N = ReadPackageDef(pkgName);
    bool isRaw = (string) N["type"] == "raw";
    if( isRaw ){
      rawVideo = (string) N["video"];
      rawSubs = (string) N["subs"];
      rawSubsColor = (string) N["subscolor"];
      SceneManager.LoadSceneAsync("rawPlayer", LoadSceneMode.Single);
    }else{
      // The flag exists only in memory, so the scenes bundle is loaded once per session and reused
      // on later runs.
      if( ! packages[ pkgName ]["loaded"].AsBool ){
        // LoadAssetBundle waits for the cached load, after which the bundle's scenes can be loaded
        // by name.
        yield return LoadAssetBundle( pkgName, (string) N["scenesBundle"] );
        packages[pkgName]["loaded"].AsBool = true;
      }
	  	SceneManager.LoadSceneAsync((string) N["firstScene"], LoadSceneMode.Single);
    }
  }
	
	bool IsPackageDownloaded(string pkgName){
		// Returns false when package.json is missing or lacks "completed" set to true.
		JSONNode N = ReadPackageDef(pkgName);
		if( N == null )
			return false;

		if( N["completed"].AsBool ){
			return true;
		}
		return false;
	}
	
	JSONNode ReadPackageDef(string pkgName){
    return ReadDef( GetBasePath(pkgName) + "package.json" );
  }

  string GetBasePath(string pkgName){
    // For example, "pkg1" maps to "<persistentDataPath>/pkg1/"; "ui" is used the same way for the
    // config and thumbnails.
    return Application.persistentDataPath + "/" + pkgName + "/";
  }

  bool IsInsideFolder(string baseDir, string path){
    // A separator is appended so a sibling such as "<root>2/x" fails the prefix test. The root
    // itself, trimmed to "<root>", also fails, so only paths strictly inside the root pass.
    string root = Path.GetFullPath(baseDir).TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
    string full = Path.GetFullPath(path).TrimEnd('/', '\\');
    return full.StartsWith(root, System.StringComparison.Ordinal);
  }

  IEnumerator DownloadAssetBundle( string baseURL, string bundleName, int size=0){
    // The URL has the form baseURL + platform name + "/" + bundle; the bundle and its ".manifest"
    // are both saved in the package folder.
    string _url = baseURL + AssetBundles.Utility.GetPlatformName() + "/" + bundleName;
	  yield return StartCoroutine(Download( _url, bundleName, pkgName, false, null, size));
	  if( downloadError != null )
	    yield break;
	  yield return StartCoroutine(
	    Download( _url + ".manifest", bundleName + ".manifest", pkgName )
	  );
	}

  IEnumerator LoadAssetBundle(string pkgName, string bundleName){
    string _path = "file:///" + GetBasePath(pkgName) + bundleName;

		// WWW way, using cache
		var www = WWW.LoadFromCacheOrDownload(_path, 0); // version 0

		// iterate until end
		while( !www.isDone )
 			yield return new WaitForSeconds(0.05f);

	  yield return www.assetBundle;
	}
	
	void UnloadAssetBundles(){
	}


	/// <summary>
	/// Returns null when the file is missing; otherwise it returns the parsed text.
	/// </summary>
	SimpleJSON.JSONNode ReadDef(string _path){
	  if( ! File.Exists( _path ) ){
	    return null;
    }
		string text = "{}";
		using(StreamReader sr = new StreamReader(_path)){
			
			text = sr.ReadToEnd();
		}
		return SimpleJSON.JSON.Parse(text);
	}

	// ****
	// **** FILE LEVEL
	// ****
	public IEnumerator Download(string _URL, string _fileName, string _extrapath = "", bool overwrite = false, string _path=null, int _size=0){
		// The root defaults to persistentDataPath, and _extrapath names a subfolder under it.
		if(_path == null)
			_path = Application.persistentDataPath;
		string _root = _path;

		if(_extrapath != string.Empty)
			_path = _path + "/" + _extrapath;

		// Rejects names that resolve outside the root, such as "../a", before any folder is
		// created.
		if( !IsInsideFolder(_root, _path + "/" + _fileName) ){
			downloadError = "Invalid file name: " + _fileName;
			Debug.Log( "Error downloading " + _fileName + ": " + downloadError );
			yield break;
		}
			
		// If it doesn't, create the path for download
		if(!Directory.Exists(_path)){
			Directory.CreateDirectory(_path);
		}
		
		_path = _path + "/" + _fileName;
		// Cleared here so that callers checking downloadError after the yield see only this call's
		// result.
		downloadError = null;
		downloaded = false;
		currentBytes = 0;
		
		// BEST HTTP Way
		if( _size == 0 ){
		  request = new BestHTTP.HTTPRequest(
		    new System.Uri( _URL ),
		    delegate(BestHTTP.HTTPRequest req, BestHTTP.HTTPResponse resp ){
	        switch( req.State )
        	{
            case BestHTTP.HTTPRequestStates.Finished:
            	if( showProgress )
              	StopCoroutine( Progress() );
            	if(resp.IsSuccess){
              	// Replaces any existing file and adds its length to the package byte total.
              	File.WriteAllBytes(_path, req.Response.Data);
								bytesDownloaded += req.Response.Data.Length;
                downloaded = true;
            	} else {
              	downloadError = resp.Message;
            	}
            	break;
         		case BestHTTP.HTTPRequestStates.Error:
           		downloadError = req.Exception != null? req.Exception.Message:"No Exception" ;
            	break;
         		case BestHTTP.HTTPRequestStates.ConnectionTimedOut:
            	downloadError = "Connection Timed Out" ;
            	break;
            }
            if( downloadError != null ){
              Debug.Log( "Error downloading " + _fileName +": "+ downloadError );
              request = null;
              StopCoroutine( Progress() );
            }
          }
        );
        request.Send();
        // HTTPRequest can be yielded as a coroutine, so this waits for completion before callers
        // check downloadError.
        yield return StartCoroutine( request );
      // **** Streaming
      }else{
        print(" Downloading " + _fileName + " using BEST HTTP" );
        if( showProgress )
          StartCoroutine( Progress() );
        request = new BestHTTP.HTTPRequest(
          new System.Uri( _URL ),
          delegate( BestHTTP.HTTPRequest req, BestHTTP.HTTPResponse resp ){
            if( req.State == BestHTTP.HTTPRequestStates.Error ){
              downloadError = req.Exception != null? req.Exception.Message : "No Exception";
            }else if( req.State == BestHTTP.HTTPRequestStates.ConnectionTimedOut ){
              downloadError = "Connection Timed Out" ;
            }else if( !resp.IsSuccess ){
              downloadError = resp.Message;
            }
            if( downloadError != null ){
              Debug.Log( "Error downloading " + _fileName +": "+ downloadError );
              request = null;
              if( showProgress )
                StopCoroutine( Progress() );
              return;
            }
            List<byte[]> fragments = resp.GetStreamedFragments();
            // Each callback appends its batch of fragments to the file, which is why earlier
            // partial files must be deleted first.
            using( FileStream fs = new FileStream( _path, FileMode.Append ) ){
              foreach( byte[] f in fragments ){
                fs.Write( f, 0, f.Length );
                currentBytes += f.Length;
              }
            }
            if( resp.IsStreamingFinished ){
              // This file's bytes move into the package total, and currentBytes is reset for the
              // next file.
              bytesDownloaded += currentBytes;
              currentBytes = 0;
              downloaded = true;
            }
          }
        );
        request.UseStreaming = true;
        // Fragments are 1 MiB each, so progress advances in roughly 1 MiB steps.
        request.StreamFragmentSize = 1 * 1024 * 1024;
        request.DisableCache = true;
        request.Send();
        yield return StartCoroutine( request );

      } // if (size = 0 ) ... else
	}

  /// <summary>
  /// Each pass waits for the end of the frame, sets the overlay fill to (bytesDownloaded +
  /// currentBytes) / totalBytes clamped to 0..1, and starts itself again until downloaded is true.
  /// For example, 50 of 200 MiB gives 0.25.
  /// </summary>
  IEnumerator Progress(){
	  if( !showProgress )
	    yield break;
	  if( ! downloaded ){
      yield return new WaitForEndOfFrame();
      int current = bytesDownloaded + currentBytes;
      float pc = (float)current / totalBytes;
      pc = Mathf.Clamp( pc, 0f, 1f );
  	  btGettingOvl.GetComponent<Image>().fillAmount = pc;
  	  if( !downloaded )
	        StartCoroutine( Progress() );
	  }
  }

  /// <summary>
  /// Zeroes both byte counters and the overlay fill before a download starts or after it stops.
  /// </summary>
  void resetProgress(){
    bytesDownloaded = 0;
    currentBytes = 0;
    btGettingOvl.GetComponent<Image>().fillAmount = 0;
	}

	// ****
	// **** DELETE FILE
	// ****
	void DeleteFile(string _fileName){
		
		// File names are resolved directly under persistentDataPath, and deletion happens only if
		// the path stays inside it.
		string _path = Application.persistentDataPath + "/" + _fileName;
		
		if(IsInsideFolder(Application.persistentDataPath, _path) && File.Exists(_path)){
			File.Delete(_path);
		}
	}


  // ****
  // **** CONNECTION
  // ****
  bool HasConnection(){
  	try {
      // Any UnityException from the test counts as no connection.
      Network.connectionTesterIP = testURL;
      return Network.TestConnection() != ConnectionTesterStatus.Error;
    }
    catch(UnityException) {
      return false;
    }
  }

  bool HasWifi(){
    // Wi-Fi is judged from local-area-network reachability, after the general connection test.
    return (HasConnection() && Application.internetReachability == NetworkReachability.ReachableViaLocalAreaNetwork);
  }

  void Alert(string title, string message, string buttonText = ""){
    // An empty button text falls back to the localized "Aceptar".
    if( buttonText == string.Empty ){
      buttonText = AppTexts.GetText("Aceptar");
    }
    NPBinding.UI.ShowAlertDialogWithSingleButton(title, message
        , buttonText, delegate(string _buttonPressed)
        {
            Debug.Log("Alert dialog closed");
            Debug.Log("ButtonPressed=" + _buttonPressed);
        });
  }

  static AlertDialogCompletion js;

  static AlertDialogCompletion jt;

  void Confirm(string title, string message){
    string tYes = AppTexts.GetText("Si");
    string tNo = AppTexts.GetText("No");
    string[] buttons = new string[]{ tYes, tNo };
    NPBinding.UI.ShowAlertDialogWithMultipleButtons(title, message
        , buttons
        , delegate (string _buttonPressed)
        {
            // Only logs the chosen button and returns nothing to the caller.
            Debug.Log("Confirm: " + _buttonPressed);
        });
  }

  /// <summary>
  /// Static, so the selection survives a scene reload and BuildList can reopen its detail screen.
  /// </summary>
  public static string pkgName;
  /// <summary>
  /// Set by Detail and read by crDownloadPackage and DeletePackage for the package's URL, type and
  /// titles.
  /// </summary>
  static JSONNode pkgInfo;

  // ***
  // *** DOWNLOAD STATE
  // ***
  private GameObject btDownload, btGetting, btGettingOvl, btPlay;
  /// <summary>
  /// While true, Progress keeps updating the overlay and MenuScreen ignores back navigation.
  /// </summary>
  bool showProgress = false;
  /// <summary>
  /// Null means the last Download call succeeded; otherwise it holds the error message.
  /// </summary>
  string downloadError = null;
  /// <summary>
  /// Total for the current package across finished files; with currentBytes, it feeds Progress.
  /// </summary>
  int bytesDownloaded = 0;
  int currentBytes = 0;
  bool downloadingPackage = false;
  /// <summary>
  /// The request in flight: the error callbacks clear it, and cancel aborts it.
  /// </summary>
  BestHTTP.HTTPRequest request;
}
