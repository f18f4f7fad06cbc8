/*
 * Keeps a storage root path; Do stores the event reporter and reloads fileItems from that root's
 * files.json listing, but only when the reporter returns at least one file id.
 */
using System;
using System.Threading.Tasks;

namespace calbeTia
{
	public class JEventData
	{
		public JEventData (string rootPath)
		{
			this.rootPath = rootPath;
		}
		private ClsEventReporter er;

		public async Task Do (ClsEventReporter er)
		{
			this.er = er;
			await Noti();
		}

		private async Task RefreshListFiles()
		{
			string[] fileIds = er.GetFileIds();
			if (fileIds.Length != 0)
			{
				CmGStor gs = new CmGStor(rootPath, "files.json");
				JInfoResp rs = await gs.Do();
				fileItems = rs.items;
			}
		}

		public async Task Noti()
		{
			await RefreshListFiles();

		}

		public string rootPath;
		public JGStorItem[] fileItems;
	}
}
