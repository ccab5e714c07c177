using System;
using System.Web.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace AlneVia
{
	/// <summary>
	/// Summary description for _iAES.
	/// </summary>
	[Guid("B4E80763-05DD-4425-B1A5-5A76859AA92E")]
	public interface _iAES
	{
		string  decryptHex( string hexString );	
	}
}
