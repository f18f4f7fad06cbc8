/*
 * Wraps one broker connection for the agent. DoLogin picks ClsBrokerBinance or ClsBrokerFtx from
 * the account, and every other member forwards to that broker, so DoLogin must run before any of
 * them. StartTimer first pushes the agent's timeout deadline, then starts a one-second timer that
 * StopTimer stops and disposes. DoSaveTradeRecord dumps the broker's trade-record map to a file as
 * one flat JSON object.
 */
using System.IO;
using System.Threading.Tasks;
using System;
using System.Linq;

using Google.Protobuf.WellKnownTypes;
using Newtonsoft.Json;

namespace calbeTia
{
	public partial class ClsAgent
	{
		protected ClsBroker _broker;
		public bool IsLogin => _broker.isLogin;
		public async Task DoLogin (ClsAccount account)
		{
			// Any broker value other than BINANCE gets ClsBrokerFtx, not only FTX.
			if(account.broker == CmBroker.BINANCE)
				_broker = new ClsBrokerBinance(account, this);
			else
				_broker = new ClsBrokerFtx(account, this);

			if(! (await _broker.DoLogin()))
				return;
		}
		public void DoLogout ()
		{
			_broker.DoLogout();
		}
		public void DoKeepAlive()
		{
			_broker.DoKeepAlive();
		}
		public async Task StartTimer ()
		{
			await IncTimeout();
			_timer = new System.Timers.Timer(1000); // 1 seconds
			_timer.Elapsed += t_Tick;
			_timer.Start();
		}
		public void StopTimer ()
		{
			_timer.Stop();
			_timer.Dispose();
		}
		public async Task IncTimeout ()
		{
			// The deadline is now plus agentTimeout seconds in UTC, so with a setting of 30 a call
			// at time t stores t+30s.
			DateTime dtd = DateTime.UtcNow.AddSeconds(g.Setting.agentTimeout);
			await g.CRDB.RTDB.Child($"/agents/{g.Setting.agent}/timeout").SetAsync(dtd);
		}
		public async Task<JOrder> DoMarketOrder (ClsOrder order)
		{
			return await _broker.DoMarketOrder(order);
		}
		public async Task SubmitRunOrder (ClsRunOrder ro)
		{
			await _broker.SubmitRunOrder(ro);
		}
		public async Task DoSaveTradeRecord (string fileName)
		{
			TextWriter tw = new StreamWriter(fileName);

			tw.Write('{');
			bool bAdded = false;
			foreach(string sid in _broker.tradeHash.tradeRecord.Keys)
			{
				CmInt64 rec = _broker.tradeHash.tradeRecord[sid];
				// A space goes before the first pair and a comma before each later one, giving
				// output like { "a":1,"b":2}; an empty map writes {}.
				tw.Write($"{(bAdded ? ',' : ' ')}\"{sid}\":{rec.i}");
				bAdded = true;
			}
			tw.Write('}');

			tw.Close();
		}
		public bool IsTradeCoin (string coin)
		{
			return _broker.IsTradeCoin(coin);
		}
		public bool IsWorkSymbol (string symbol)
		{
			return _broker.workSymbols.Contains(symbol);
		}
	}
}
