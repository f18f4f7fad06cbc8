/*
 * ClsEventReporter only keeps the file ids it was given, while CmGStor reads the JSON file at
 * rootPath combined with name and turns it into a list of named items.
 */
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace calbeTia
{
	public class ClsEventReporter
	{
		public ClsEventReporter (params string[] fileIds)
		{
			_fileIds = fileIds;
		}
		private readonly string[] _fileIds;
		public string[] GetFileIds () { return _fileIds; }
	}

	// a local folder stands in for the storage bucket
	public class CmGStor
	{
		public CmGStor (string rootPath, string name)
		{
			_path = Path.Combine(rootPath, name);
		}
		private readonly string _path;
		public async Task<JInfoResp> Do ()
		{
			// A missing file makes the read throw.
			return JsonConvert.DeserializeObject<JInfoResp>(await File.ReadAllTextAsync(_path));
		}
	}
	public class JInfoResp
	{
		public JGStorItem[] items;
	}
	public class JGStorItem
	{
		public string name;
	}
}
