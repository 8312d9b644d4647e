using System;

namespace SolvoMex.AndroidCore.Modules
{
	[Serializable]
	internal enum ModuleKeys
	{
		KanColle,
		GranblueFantasy,
		Global,
		PrincessConnectReDive,
		/// <summary>
		/// Max is one past the last module, 4, and can serve as a count.
		/// </summary>
		Max
	}
}
