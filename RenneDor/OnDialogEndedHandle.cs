/*
 * Callback with a dialog ID and whether to close the session if last.
 */
namespace RenneDor
{
	
	public delegate void OnDialogEndedHandle(string dialogID, bool closeSessionIfLastDialog);
}
