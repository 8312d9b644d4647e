/*
 * Parameterless void delegate for language change notifications; handlers get no details with the
 * call.
 */
namespace SolvoMex.AndroidCore
{
	internal delegate void LanguageChangedEventHandler();
}
