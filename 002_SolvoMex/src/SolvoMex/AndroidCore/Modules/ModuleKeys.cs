using System;

namespace SolvoMex.AndroidCore.Modules
{
	[Serializable]
	internal enum ModuleKeys
	{
		KanColle,
		GranblueFantasy,
		Global,
		/// <summary>
		/// Max is one past the last module, 3, and can serve as a count.
		/// </summary>
		Max
	}
}
