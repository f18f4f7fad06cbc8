// Stand-in for the Firebase Realtime Database (a cloud server): Child(path).SetAsync(value) stores the value at
// that path of one local JSON tree file, one writer at a time.
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Firebase
{
	public class FirebaseClient
	{
		public FirebaseClient (string file, string path = "")
		{
			_file = file;
			_path = path;
		}
		private readonly string _file;
		private readonly string _path;
		private static readonly object _lock = new object();

		public FirebaseClient Child (string path)
		{
			return new FirebaseClient(_file, $"{_path}/{path}");
		}
		public Task SetAsync (object value)
		{
			string[] keys = _path.Split('/', StringSplitOptions.RemoveEmptyEntries);
			lock (_lock)
			{
				JObject root = File.Exists(_file) ? JObject.Parse(File.ReadAllText(_file)) : new JObject();
				JObject node = root;
				foreach (string key in keys[..^1])
				{
					if (node[key] is not JObject)
						node[key] = new JObject();
					node = (JObject) node[key];
				}
				node[keys[^1]] = JToken.FromObject(value);
				File.WriteAllText(_file + ".tmp", root.ToString());
				File.Move(_file + ".tmp", _file, true);
			}
			return Task.CompletedTask;
		}
	}
}
