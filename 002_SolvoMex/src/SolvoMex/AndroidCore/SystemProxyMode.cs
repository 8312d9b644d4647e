/*
 * Serializable two-way choice: NativeProxy 0, which is the default, and CSharpProxy 1.
 */
using System;

namespace SolvoMex.AndroidCore
{
    [Serializable]
    public enum SystemProxyMode
    {
		NativeProxy,
		CSharpProxy
	}
}
