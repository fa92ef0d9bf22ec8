// Stand-in for the Couchbase .NET client 1.x, which no package registry serves. It holds only the
// members that Pulse.Caching calls and hands the work to a memcached server over memcached's text
// protocol; stubs/couchbase-server.sh starts one where the Couchbase server would be.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Couchbase.Configuration;
using Enyim.Caching.Memcached;

namespace Enyim.Caching.Memcached
{
	/// <summary>
	/// Add stores only when the key is absent; Set stores always.
	/// </summary>
	public enum StoreMode
	{
		Add,
		Set
	}
}

namespace Couchbase.Configuration
{
	/// <summary>
	/// The client connects to the host and port of the first of Urls.
	/// </summary>
	public class CouchbaseClientConfiguration
	{
		public string Bucket { get; set; }
		public string BucketPassword { get; set; }
		public IList<Uri> Urls { get; } = new List<Uri>();
	}
}

namespace Couchbase
{
	/// <summary>
	/// One connection to the server, one request at a time.
	/// </summary>
	public class CouchbaseClient
	{
		private readonly NetworkStream _output;
		private readonly BufferedStream _input;

		public CouchbaseClient(CouchbaseClientConfiguration config)
		{
			var url = config.Urls[0];
			_output = new TcpClient(url.Host, url.Port).GetStream();
			_input = new BufferedStream(_output);
		}

		public bool Store(StoreMode mode, string key, object value, TimeSpan validFor)
		{
			var command = mode == StoreMode.Add ? "add " : "set ";
			return Call(command + key + " 0 " + (long)validFor.TotalSeconds, (byte[])value) == "STORED";
		}

		public bool Append(string key, ArraySegment<byte> data)
		{
			return Call("append " + key + " 0 0", data.ToArray()) == "STORED";
		}

		public object Get(string key)
		{
			Get(new[] { key }).TryGetValue(key, out var value);
			return value;
		}

		/// <summary>
		/// Holds only the keys found.
		/// </summary>
		public IDictionary<string, object> Get(IEnumerable<string> keys)
		{
			lock (_output)
			{
				var found = new Dictionary<string, object>();
				var line = Call("get " + string.Join(" ", keys), null);
				while (line.StartsWith("VALUE "))
				{
					// VALUE <key> <flags> <bytes>, then the data and a line end.
					var parts = line.Split(' ');
					var data = new byte[int.Parse(parts[3]) + 2];
					_input.ReadExactly(data);
					found[parts[1]] = data[..^2];
					line = ReadLine();
				}
				return found;
			}
		}

		public ulong Increment(string key, ulong defaultValue, ulong delta)
		{
			return Count("incr ", key, defaultValue, delta);
		}

		public ulong Decrement(string key, ulong defaultValue, ulong delta)
		{
			return Count("decr ", key, defaultValue, delta);
		}

		/// <summary>
		/// A missing key is stored with defaultValue, which is returned; so is defaultValue where the
		/// server can't count the value.
		/// </summary>
		private ulong Count(string command, string key, ulong defaultValue, ulong delta)
		{
			lock (_output)
			{
				var request = command + key + " " + delta;
				var reply = Call(request, null);
				if (reply == "NOT_FOUND")
				{
					if (Store(StoreMode.Add, key, Encoding.ASCII.GetBytes(defaultValue.ToString()), TimeSpan.Zero))
					{
						return defaultValue;
					}
					reply = Call(request, null);
				}
				return ulong.TryParse(reply, out var value) ? value : defaultValue;
			}
		}

		/// <summary>
		/// Sends a command line, with data and its length where there is data, and returns the
		/// first line of the reply.
		/// </summary>
		private string Call(string command, byte[] data)
		{
			lock (_output)
			{
				var request = new MemoryStream();
				request.Write(Encoding.ASCII.GetBytes(data == null ? command + "\r\n" : command + " " + data.Length + "\r\n"));
				if (data != null)
				{
					request.Write(data);
					request.Write("\r\n"u8);
				}
				_output.Write(request.ToArray());
				return ReadLine();
			}
		}

		private string ReadLine()
		{
			var line = new StringBuilder();
			int b;
			while ((b = _input.ReadByte()) != '\n')
			{
				if (b < 0)
				{
					throw new IOException("The server closed the connection");
				}
				line.Append((char)b);
			}
			return line.ToString().TrimEnd('\r');
		}
	}
}
