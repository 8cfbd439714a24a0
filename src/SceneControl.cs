using UnityEngine;
using UnityEngine.VR;

public static class SceneControl
{
	// VR rendering on (VR mode) or off (phone mode)
	public static void SetVRMode(bool enabled)
	{
		VRSettings.enabled = enabled;
	}

	public static void Log(string message)
	{
		Debug.Log(message);
	}
}
