/*
 * Converts IObjectCacheable objects to bytes and back on top of an IKeyValueCache, both for single
 * objects and for lists. A list value is a run of records. Each record is a 4-byte BitConverter
 * Int32 length followed by that many bytes of object data, and a length of 0 stands for a null
 * element. A companion key, key + "_count", holds the element count as an 8-byte long. Append adds
 * one record, bumps the count, and trims the list through ResizeList once the list grows well past
 * maxSize.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;

namespace Pulse.Caching
{
	public class ObjectCache
	{
		private readonly IKeyValueCache _cache;
		/// <summary>
		/// Four zero bytes, used both as the placeholder length prefix and as the whole record of a
		/// null element.
		/// </summary>
		private byte[] _zeroBytes = BitConverter.GetBytes(0);

		public ObjectCache(IKeyValueCache cache)
		{
			_cache = cache;
		}

		public void Add(string key, IObjectCacheable o, int ttl)
		{
			using (var ms = new MemoryStream())
			{
				o.WriteBytes(ms);
				_cache.Add(key, ms.ToArray(), ttl);
			}
		}

		public void Set(string key, IObjectCacheable o, int ttl)
		{
			using (var ms = new MemoryStream())
			{
				o.WriteBytes(ms);
				_cache.Set(key, ms.ToArray(), ttl);
			}
		}

		public T Get<T>(string key) where T : IObjectCacheable, new()
		{
            var data = _cache.Get(key);
            return getValue<T>(data);
		}

        private static T getValue<T>(ArraySegment<byte> data) where T : IObjectCacheable, new()
        {
            // Both stores report a miss as a null Array, so the result is default(T).
            if (data.Array == null)
            {
                return default(T);
            }
            var a = new T();

            // The stream is bounded to the segment, so ReadBytes cannot read past Count.
            using (var ms = new MemoryStream(data.Array, data.Offset, data.Count))
            {
                a.ReadBytes(ms);
            }
            return a;

        }

        public List<T> ListGet<T>(string key) where T : IObjectCacheable, new()
		{
            var data = _cache.Get(key);
            return getValues<T>(data);
            
        }

        private static List<T> getValues<T>(ArraySegment<byte> data) where T : IObjectCacheable, new()
        {
            if (data.Array == null)
            {
                // A missing key gives a null list, not an empty one.
                return null;
            }
            var l = new List<T>();
            using (var ms = new MemoryStream(data.Array, data.Offset, data.Count))
            {
                var buffer = new byte[4];
                while (ms.Read(buffer, 0, buffer.Length) > 0)
                {
                    // The bytes [10,0,0,0], then 10 object bytes, then [0,0,0,0] yield the object
                    // followed by default(T).
                    var v = BitConverter.ToInt32(buffer, 0);
                    if (v > 0)
                    {
                        var a = new T();
                        var nextStart = (int)ms.Position + v;
                        a.ReadBytes(ms);

                        // ReadBytes must consume exactly the prefixed length; any other end
                        // position means the record boundaries no longer line up.
                        if (nextStart != ms.Position) throw new InvalidDataException("List is corrupted");
                        l.Add(a);
                    }
                    else
                    {
                        l.Add(default(T));
                    }
                }
            }
            return l;
        }

		/// <summary>
		/// objects is enumerated twice, once by the loop and once by LongCount, so both passes must
		/// give the same elements.
		/// </summary>
		public void Add(string key, IEnumerable<IObjectCacheable> objects, int ttl)
		{
			using (var ms = new MemoryStream())
			{
				foreach (var o in objects)
                {
                    ms.Write(_zeroBytes, 0, _zeroBytes.Length);
				    if (o != null)
                    {
    					// After the object is written, the stream seeks back and overwrites the
    					// placeholder with the real length, then returns to the end. For example,
    					// 10 bytes written from position 4 set bytes 0 to 3 to 10 and leave the
    					// position at 14.
    					var start = (int)ms.Position;
    					o.WriteBytes(ms);
    					var length = (int)ms.Length - start;
    					var lengthBytes = BitConverter.GetBytes(length);
    					ms.Position = start - lengthBytes.Length;
    					for (int i = 0; i < lengthBytes.Length; i++)
    					{
    						ms.WriteByte(lengthBytes[i]);
    					}
    					ms.Position = start + length;
				    }
				}
                // The count key is added first, so an existing count key stops the call before the
                // list itself is stored.
                _cache.Add(key + "_count", BitConverter.GetBytes(objects.LongCount()), ttl);
				_cache.Add(key, ms.ToArray(), ttl);
			}
		}

		public void Set(string key, IEnumerable<IObjectCacheable> objects, int ttl)
		{
            using (var ms = new MemoryStream())
			{
				foreach (var o in objects)
				{
                    ms.Write(_zeroBytes, 0, _zeroBytes.Length);
                    if (o != null)
                    {
    					var start = (int)ms.Position;
    					o.WriteBytes(ms);
    					var length = (int)ms.Length - start;
    					var lengthBytes = BitConverter.GetBytes(length);
    					ms.Position = start - lengthBytes.Length;
    					for (int i = 0; i < lengthBytes.Length; i++)
    					{
    						ms.WriteByte(lengthBytes[i]);
    					}
    					ms.Position = start + length;
                    }
				}
				// Uses the same record layout as the list Add, but both keys are overwritten.
				_cache.Set(key + "_count", BitConverter.GetBytes(objects.LongCount()), ttl);
				_cache.Set(key, ms.ToArray(), ttl);
			}
		}

	    /// <summary>
	    /// Keeps only the last size elements of the list.
	    /// </summary>
	    public void ResizeList(string key, int size)
	    {
            var data = _cache.Get(key);

            if (data.Array == null)
            {
                throw new KeyNotFoundException();
            }

            var chunks = new List<ArraySegment<byte>>();

            using (var ms = new MemoryStream(data.Array, data.Offset, data.Count))
	        {
	            var buffer = new byte[4];
	            while (ms.Read(buffer, 0, buffer.Length) > 0)
	            {
	                var v = BitConverter.ToInt32(buffer, 0);
	                // Each chunk spans one whole record, prefix included; skipping v bytes lands
	                // on the next prefix, and a null element makes a 4-byte chunk.
	                chunks.Add(new ArraySegment<byte>(data.Array, (int)ms.Position - buffer.Length, v + buffer.Length));
	                ms.Position = ms.Position + v;
	            }
	        }

            // With 15 records and size 10, start is 5, so records 5 to 14 are copied as one
            // contiguous block; when size is at or above the count, nothing is rewritten.
            var start = chunks.Count - size;
	        if (start > 0)
	        {
	            var startChunk = chunks[start];
	            var lastChunk = chunks[chunks.Count - 1];
	            var b = new byte[lastChunk.Offset + lastChunk.Count - startChunk.Offset];

	            Array.Copy(data.Array, startChunk.Offset, b, 0, b.Length);
	            // Both keys are rewritten with ttl 0, which replaces any earlier expiry, and the
	            // count is reset to size.
	            _cache.Set(key, b, 0);
                _cache.Set(key + "_count", BitConverter.GetBytes((long)size), 0);
	        }
	    }

		/// <summary>
		/// For the in-memory store, both the list key and its _count key must already exist,
		/// because Increment and Append there throw KeyNotFoundException for a missing key.
		/// </summary>
		public void Append(string key, IObjectCacheable o, int maxSize = -1)
		{
		    if (o == null)
		    {
                _cache.Append(key, _zeroBytes);
		        return;
		    }
			using (var ms = new MemoryStream())
			{
                ms.Write(_zeroBytes, 0, _zeroBytes.Length);

                o.WriteBytes(ms);

				var b = ms.ToArray();
                // Overwrites the record's first four bytes with the object's length; an object of
                // 12 bytes gives a 16-byte record with prefix 12.
                var lengthBytes = BitConverter.GetBytes(b.Length - _zeroBytes.Length);
				for (int i = 0; i < lengthBytes.Length; i++)
				{
					b[i] = lengthBytes[i];
				}

			    var count = _cache.Increment(key + "_count");
			    _cache.Append(key, b);

                // Trimming waits until count passes one and a half times maxSize, so the list is
                // rewritten about once per maxSize/2 appends. With maxSize 10, the 16th element
                // triggers a trim back to 10. A maxSize of -1 disables trimming.
                if (maxSize != -1 && maxSize * 3 / 2 < count)
                {
                    ResizeList(key, maxSize);
                }
            }
            
		}


		/// <summary>
		/// Fetches all keys in one store call and deserializes each value in key order, giving
		/// default(T) for a miss.
		/// </summary>
		public List<T> MultiGet<T>(string[] keys) where T : IObjectCacheable, new()
		{
			var a = _cache.MultiGet(keys);

            var l = new List<T>();

            foreach (var data in a)
            {
                l.Add(getValue<T>(data));
            }

		    return l;
		}

	    /// <summary>
	    /// Works like MultiGet but parses each value as a list, giving a null entry for a missing
	    /// key.
	    /// </summary>
	    public List<List<T>> MultiListGet<T>(string[] keys) where T : IObjectCacheable, new()
	    {
            var a = _cache.MultiGet(keys);

            var l = new List<List<T>>();

            foreach (var data in a)
            {
                l.Add(getValues<T>(data));
            }

            return l;
        }
	}
}
