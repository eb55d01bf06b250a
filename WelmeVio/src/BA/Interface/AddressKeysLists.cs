using System;
using System.Collections.Specialized;

namespace WelmeVio.BA.Interface
{
	/// <summary>Keys of entries in the global e-mail list.</summary>
	[Serializable]
	public class EmailAddressKeysList : StringCollection
	{
	}

	/// <summary>Keys of entries in the global net send list.</summary>
	[Serializable]
	public class NetSendAddressKeysList : StringCollection
	{
	}

	/// <summary>Keys of entries in the global printer list.</summary>
	[Serializable]
	public class PrinterAddressKeysList : StringCollection
	{
	}
}
