using System.Collections;
using UnityEngine;
using VRStandardAssets.Utils;
using UnityEngine.SceneManagement;

public class BackScene : MonoBehaviour
{
    public string scene;

	private VRCameraFade m_CameraFade;				// This fades the scene out when a new scene is to be loaded.
	private SelectionRadial m_SelectionRadial;		// This controls when the selection is complete.


	private void Update()
	{
        // Cancel loads the named scene at once, without the camera fade.
        if (scene != null && Input.GetButtonDown("Cancel"))
            Application.LoadLevel(scene);
	}


	private IEnumerator LoadScene()
	{
		// If the camera is already fading, ignore.
		if (m_CameraFade.IsFading)
			yield break;

		// Wait for the camera to fade out.
		yield return StartCoroutine(m_CameraFade.BeginFadeOut(true));

		// Single mode unloads every open scene first.
		SceneManager.LoadScene(scene, LoadSceneMode.Single);
	}
}
