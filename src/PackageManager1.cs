/*
 * Declares an empty MonoBehaviour with no fields or behaviour of its own.
 */
using UnityEngine;
using UnityEngine.UI;
using SimpleJSON;


using VoxelBusters.NativePlugins.UI;


public class PackageManager1 : MonoBehaviour {
}
