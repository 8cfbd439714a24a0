/*
 * Each frame shifts the material's alpha by speed times frame time, bouncing between min and max
 * so the object pulses.
 */
using UnityEngine;

public class Flasher : MonoBehaviour
{
	private bool	up;

	public float	max = 1f;
	public float	min = 0.3f;
	public float	speed = 10;

	void Update()
	{
		Color color = GetComponent<Renderer>().material.color;
		float delta = speed * Time.deltaTime;
		// up starts false, so the alpha first falls.
		float value = color.a + (up ? delta : -delta);

		if (value > max) {
			value = max;
			up = false;
		}
		if (value < min) {
			value = min;
			up = true;
		}
		GetComponent<Renderer>().material.color = new Color(color.r, color.g, color.b, value);
	}
}
