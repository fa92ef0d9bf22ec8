/*
 * An object that serializes itself to and from a stream for caching.
 */
using System.IO;

namespace Pulse.Caching
{
	public interface IObjectCacheable
	{
		void ReadBytes(Stream s);
		void WriteBytes(Stream s);
	}
}
