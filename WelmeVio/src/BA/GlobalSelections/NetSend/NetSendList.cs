/*
 * Holds net send addresses in a shared list that is loaded the first time Instance is read. The
 * entry adds nothing to AddressEntry, so, unlike BAMailAddress, two entries are equal only when
 * they are the same object.
 */
using System;
using System.Runtime.Serialization;

namespace WelmeVio.BA.GlobalSelections.NetSend
{
	/// <summary>A machine or user that net send messages go to.</summary>
	[Serializable]
	public class BANetSendAddress : AddressEntry
	{
		public BANetSendAddress(string address) : base(address)
		{
		}
	}

	[Serializable]
	public class NetSendList : GlobalList<BANetSendAddress>
	{
		private static NetSendList instance;

		private NetSendList()
		{
		}

		protected NetSendList(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public static NetSendList Instance
		{
			get { return Loaded(ref instance); }
		}
	}
}
