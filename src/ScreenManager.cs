using UnityEngine;

// Shows one screen at a time: the one opened last.
public class ScreenManager : MonoBehaviour
{
	public Animator initiallyOpen;	// The screen shown at start

	private Animator m_Open;

	void Awake()
	{
		OpenPanel(initiallyOpen);
	}

	// Screens are hidden through their Canvas, never deactivated: their objects are still found by name.
	public void OpenPanel(Animator anim)
	{
		if (m_Open != null && m_Open != anim) {
			m_Open.SetBool("Open", false);
			m_Open.GetComponent<Canvas>().enabled = false;
		}
		anim.GetComponent<Canvas>().enabled = true;
		anim.SetBool("Open", true);
		m_Open = anim;
	}
}
