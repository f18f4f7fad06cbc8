/*
 * Base broker that ClsBrokerBinance and ClsBrokerFtx extend. It keeps the account's work symbols,
 * a trade hash, the ask/bid book and a run-order list, and supplies default virtual members: login
 * only marks the broker logged in, while the order, cancel, submit and save members throw until
 * overridden. _lockRunOrder is static, so one semaphore is shared by every broker instance;
 * AddRunOrder, ClearRunOrder and RemoveRunOrderId do not take it themselves.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using Binance.API.Csharp.Client;
using Newtonsoft.Json;

namespace calbeTia
{
	public class ClsBroker
	{
		public ClsBroker (CmBroker broker, ClsAccount account, ClsAgent agent)
		{
			_broker = broker;
			_account = account;
			_agent = agent;
			workSymbols = account.workSymbols;
			tradeHash = new ClsTradeHash();
		}
		public bool isLogin { get; protected set; }
		public CmBroker _broker;
		protected ClsAccount _account;
		protected ClsAgent _agent;

		public ClsAskBid[] asks;
		public ClsAskBid[] bids;

		public int timeoutQuoteCount = 0;
		public int timeoutDepthCount = 0;
		public List<string> workSymbols;

		public int runOrderCount => _listRunOrder.Count;
		public ClsRunOrder[] GetRunOrders () { return _listRunOrder.ToArray(); }
		public ClsRunOrder GetRunOrder (int idx) { return _listRunOrder[idx]; }

		protected static readonly SemaphoreSlim _lockRunOrder = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Left null here; a subclass constructor must create it before any run-order member or
		/// runOrderCount is used.
		/// </summary>
		protected List<ClsRunOrder> _listRunOrder;

		public virtual async Task<bool> DoLogin ()
		{
			isLogin = true;
			return true;
		}
		public virtual void DoLogout ()
		{
		}
		public virtual void DoKeepAlive ()
		{
		}

		protected static readonly SemaphoreSlim _lock執行報價 = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Locks are taken as _lock執行報價 then _lockRunOrder and released in reverse; overrides that
		/// keep this order avoid two tasks each holding one lock while waiting for the other.
		/// </summary>
		public virtual async Task 執行報價 (QuoteEntry qe)
		{
			await _lock執行報價.WaitAsync();
			try
			{
				await _lockRunOrder.WaitAsync();
				try
				{
				}
				finally
				{
					_lockRunOrder.Release();
				}
			}
			finally
			{
				_lock執行報價.Release();
			}
		}
		public virtual async Task<JOrder> DoMarketOrder (ClsOrder order)
		{
			throw new Exception("DoMarketOrder not implemented...");
		}
		public virtual async Task<JOrder> DoLimitOrder (ClsRunOrder ro)
		{
			throw new Exception("DoLimitOrder not implemented...");
		}
		public virtual async Task<JOrder> DoCancelOrder (string symbol, string orderId)
		{
			throw new Exception("DoCancelOrder not implemented...");
		}
		public virtual async Task SubmitRunOrder (ClsRunOrder order)
		{
			throw new Exception("SubmitRunOrder not implemented...");
		}
		public virtual async Task DoSaveTradeRecord (string fileName)
		{
			throw new Exception("DoSaveTradeRecord not implemented...");
		}
		public void AddRunOrder (ClsRunOrder ro)
		{
			_listRunOrder.Add(ro);
		}
		public void ClearRunOrder ()
		{
			_listRunOrder.Clear();
		}
		public void RemoveRunOrderId (Int64 roId)
		{
			// Only the first run order with a matching roId is removed; an unknown id leaves the
			// list unchanged.
			int idx = _listRunOrder.FindIndex(ro => (ro.roId == roId));
			if (idx >= 0)
				_listRunOrder.RemoveAt(idx);
		}
		public ClsTradeHash tradeHash;
		public ClsQuoteHash quoteHash;
		public bool IsTradeCoin (string coin)
		{
			foreach(string sym in workSymbols)
			{
				// For "BTC/USDT" the last slash gives selbase "/USDT" and token "BTC". A symbol
				// with no slash gets selbase "/"+sym, which it can never end with, so it is
				// skipped.
				int slash = sym.LastIndexOf('/');
				string selbase = slash < 0 ? "/"+sym : sym.Substring(slash);
				if (! sym.EndsWith(selbase))
				{
					continue;
				}
				string token = sym.Substring(0, sym.Length-selbase.Length);
				if (coin == token)
				{
					return true;
				}
			}
			return false;
		}
	}
}
