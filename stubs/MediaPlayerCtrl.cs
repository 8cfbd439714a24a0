// Stand-in for the video player plug-in: it plays nothing, it reports the file it would play.
using System.IO;
using UnityEngine;

public class MediaPlayerCtrl : MonoBehaviour
{
	public string m_strFileName;

	void Start()
	{
		string path = Application.persistentDataPath + "/" + m_strFileName;
		System.Console.WriteLine("Playing " + path + " (" + new FileInfo(path).Length + " bytes)");
	}
}
