/*
 * Click actions: None 0, which is the default, and OpenUrl 1.
 */
namespace SolvoMex.AndroidCore
{
	internal enum NotifyIconClickEventType
	{
		None = 0,
		OpenUrl = 1
	}
}
