/*
 * Holds printer addresses in a shared list, loaded from settings the first time Instance is read.
 */
using System;
using System.Runtime.Serialization;

namespace WelmeVio.BA.GlobalSelections.Printer
{
	/// <summary>A printer that reports are printed on.</summary>
	[Serializable]
	public class BAPrinterAddress : AddressEntry
	{
		public BAPrinterAddress(string address) : base(address)
		{
		}
	}

	[Serializable]
	public class GlobalPrinterList : GlobalList<BAPrinterAddress>
	{
		private static GlobalPrinterList instance;

		/// <summary>
		/// This constructor is private, so Instance is the only way to get the list; Loaded passes
		/// true to Activator.CreateInstance so it can call it.
		/// </summary>
		private GlobalPrinterList()
		{
		}

		protected GlobalPrinterList(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public static GlobalPrinterList Instance
		{
			get { return Loaded(ref instance); }
		}
	}
}
