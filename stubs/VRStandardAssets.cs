// Stand-in for the VR standard assets: no camera to fade, so a fade ends at once.
using System.Collections;
using UnityEngine;

namespace VRStandardAssets.Utils
{
	public class VRCameraFade : MonoBehaviour
	{
		public bool IsFading;

		public IEnumerator BeginFadeOut(bool keepFaded) { yield break; }
	}

	public class SelectionRadial : MonoBehaviour { }
}
