/*
 * On Awake, points the attached MediaPlayerCtrl at the file name held in PackageManager.rawVideo.
 */
using UnityEngine;

public class LoadRawVideo : MonoBehaviour
{
	void Awake()
	{
		// Load the video file
		Debug.Log(">>>>> Loading video " + PackageManager.rawVideo);
		GetComponent<MediaPlayerCtrl>().m_strFileName = PackageManager.rawVideo;
	}
}
