/*
 * Spins its object about Z each frame; speed 10 gives 300 degrees per second, negative when
 * clockwise.
 */
using UnityEngine;

public class Rotator : MonoBehaviour {
  public float speed = 10f;
  public bool clockwise = true;

	void Start () {
	
	}
	
	void Update () {
	  float _rotate = ((clockwise) ? -1 : 1) * speed * 30f;
    transform.Rotate(0, 0, _rotate*Time.deltaTime);
	}


}
