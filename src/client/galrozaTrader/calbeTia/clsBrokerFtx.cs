/*
 * Broker tagged with the FTX enum value, which starts with an empty run-order list.
 */
using System.Collections.Generic;

namespace calbeTia
{
	public class ClsBrokerFtx : ClsBroker
	{
		public ClsBrokerFtx (ClsAccount account, ClsAgent agent) : base (CmBroker.FTX, account, agent)
		{
			_listRunOrder = new List<ClsRunOrder>();
		}
	}
}
