/*
 * Declares ImageState with three values; None is zero and the default.
 */
using System.IO.Compression;
using System.Web;

namespace WebSupergoo.ContentExtract
{
	public enum ImageState {
		None = 0,
		Loading = 1,
		Error = 2
	}
}
