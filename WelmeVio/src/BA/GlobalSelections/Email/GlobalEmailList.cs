/*
 * Defines an e-mail recipient entry and the shared list of them. Instance goes through
 * GlobalList.Loaded, which creates the list through its private constructor and loads its settings
 * the first time it is read.
 */
using System;
using System.Runtime.Serialization;
using WelmeVio.Web.Mail;

namespace WelmeVio.BA.GlobalSelections.Email
{
	/// <summary>An e-mail recipient, "Name &lt;address&gt;"; equal when address and content type are.</summary>
	[Serializable]
	public class BAMailAddress : AddressEntry
	{
		private MailContentType contentType;

		public BAMailAddress(string address, MailContentType contentType) : base(address)
		{
			this.contentType = contentType;
		}

		public MailContentType ContentType
		{
			get { return contentType; }
		}

		/// <summary>
		/// The GUID Key is left out of the comparison, so two entries with different keys but the
		/// same address and content type are equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			BAMailAddress other = obj as BAMailAddress;
			return other != null && other.Address == Address && other.contentType == contentType;
		}

		public override int GetHashCode()
		{
			// The hash uses only Address, which fits Equals because equal entries share an
			// address. A null Address makes this call throw.
			return Address.GetHashCode();
		}
	}

	[Serializable]
	public class GlobalEmailList : GlobalList<BAMailAddress>
	{
		private static GlobalEmailList instance;

		private GlobalEmailList()
		{
		}

		protected GlobalEmailList(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}

		public static GlobalEmailList Instance
		{
			get { return Loaded(ref instance); }
		}
	}
}
