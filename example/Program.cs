/*
 * Runs an ObjectCache over the store picked by the first argument. It stores the first text as one
 * Note, then appends every text to a list capped by maxSize 2 and prints the list after each
 * append. Last, it reads a stored key and a never-stored key together.
 */
using System;
using System.IO;
using System.Linq;
using Pulse.Caching;

namespace Pulse.Caching.Example
{
	/// <summary>
	/// One text, written as BinaryWriter writes a string.
	/// </summary>
	public class Note : IObjectCacheable
	{
		public string Text;

		public void ReadBytes(Stream s)
		{
			Text = new BinaryReader(s).ReadString();
		}

		public void WriteBytes(Stream s)
		{
			new BinaryWriter(s).Write(Text);
		}

		public override string ToString()
		{
			return Text;
		}
	}

	/// <summary>
	/// Usage: memory|couchbase TEXT...; couchbase needs stubs/couchbase-server.sh running.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			// An empty args gives null here, which leads to the usage error.
			IKeyValueCache store = args.FirstOrDefault() switch
			{
				"memory" => new MemoryKeyValueCache(),
				"couchbase" => new CouchbaseKeyValueCache(),
				_ => null
			};
			if (store == null || args.Length < 2)
			{
				Console.Error.WriteLine("usage: memory|couchbase TEXT...");
				return 2;
			}
			var cache = new ObjectCache(store);

			cache.Set("note", new Note { Text = args[1] }, 0);
			Console.WriteLine("note: " + cache.Get<Note>("note"));

			cache.Set("notes", new Note[0], 0);
			foreach (var text in args.Skip(1))
			{
				// With texts a b c d, the list prints a; then a, b; then a, b, c; then c, d, as
				// ObjectCacheTests expects of trimming.
				cache.Append("notes", new Note { Text = text }, maxSize: 2);
				Console.WriteLine("notes: " + string.Join(", ", cache.ListGet<Note>("notes")));
			}

			var found = cache.MultiGet<Note>(new[] { "note", "never-stored" });
			Console.WriteLine("note, never-stored: " + string.Join(", ", found.Select(n => n?.Text ?? "(null)")));
			return 0;
		}
	}
}
