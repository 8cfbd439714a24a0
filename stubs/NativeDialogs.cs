// Stand-in for the native dialogs plug-in: a dialog is printed on standard output with its
// buttons, and the host hands it the next input line as the button pressed.
namespace VoxelBusters.NativePlugins.UI
{
	public delegate void AlertDialogCompletion(string _buttonPressed);

	public class NPBinding
	{
		public static NPBinding UI = new NPBinding();

		public AlertDialogCompletion pending;	// the dialog waiting for an answer

		public void ShowAlertDialogWithSingleButton(string _title, string _message, string _button, AlertDialogCompletion _onCompletion)
		{
			ShowAlertDialogWithMultipleButtons(_title, _message, new string[] { _button }, _onCompletion);
		}

		public void ShowAlertDialogWithMultipleButtons(string _title, string _message, string[] _buttons, AlertDialogCompletion _onCompletion)
		{
			System.Console.WriteLine("[" + _title + "] " + _message.Replace("\n", " ") + " [" + string.Join("/", _buttons) + "]");
			pending = _onCompletion;
		}
	}
}
