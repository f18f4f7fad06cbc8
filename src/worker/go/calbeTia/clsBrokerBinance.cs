/*
 * Binance futures broker. DoLogin gets a user-data listen key over REST, subscribes to balance and
 * order updates, subscribes aggregate trades for each symbol with a nonzero position, sets
 * position and margin mode, then arms a timer that renews the key at each half hour and rebuilds
 * the per-second array. Order updates go into a message history, are mirrored into State.order,
 * and on fills are matched to run orders under _lockRunOrder. DoMarketOrder and DoLimitOrder send
 * an order with a fresh client id, then poll every millisecond until the update handler moves
 * State.order out of NEW or PARTIALLY_FILLED.
 */
using Binance.API.Csharp.Client;
using Binance.API.Csharp.Client.Models.Enums;
using Binance.API.Csharp.Client.Models.WebSocket;
using Google.Apis.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using log4net.Layout;
using Google.Cloud.PubSub.V1;

namespace calbeTia
{
	public partial class ClsBrokerBinance : ClsBroker
	{
		/// <summary>
		/// Every REST call through _cliApi carries the account's API key header. The run-order list
		/// is created here because the base class leaves it null.
		/// </summary>
		public ClsBrokerBinance(ClsAccount account, ClsAgent agent) : base (CmBroker.BINANCE, account, agent)
		{
			_cliApi = new HttpClient();
			_cliApi.DefaultRequestHeaders.Add("X-MBX-APIKEY", account.apiKey);

			_ecBalanceUpdated = new ClsEventCaster<EmAccountEventType, WebSocketEventInfo<BalanceUpdateMessage>>();

			_listRunOrder = new List<ClsRunOrder>();
		}
		public HttpClient _cliApi;
		private string _listenKey;

		public string urlApi { get { return $"https://{g.Restful.server}"; } }
		public string urlStream { get { return $"{g.Restful.wsserver}/ws"; } }

		public void AddServerInfo(string msg)
		{
			var jmsg = JObject.Parse(msg);
			long time = (long) jmsg["serverTime"];
			// serverTime is in milliseconds; dividing by 1000.0 keeps the fraction. A server time
			// of 1000500 ms against a local 1000000 ms gives og_lastNetTime 0.5, which is later
			// stamped on orders as lifeTime.
			DateTime serverTime = DateTime.UnixEpoch.AddSeconds(time / 1000.0);
			TimeSpan diff = serverTime - DateTime.UtcNow;
			og_lastNetTime = diff.TotalSeconds;
			Console.Write($"array append time delta: {og_lastNetTime}... ");
		}

		// this function is called when connecting to server
		public override async Task<bool> DoLogin ()
		{
			string endPoint = "/fapi/v1/listenKey";
			// One empty JSON body per attempt; cInit[2-retry] picks index 0, 1, 2 as retry goes 2,
			// 1, 0 after each decrement.
			var cInit = new HttpContent[] {
				new StringContent("", UTF8Encoding.UTF8, "application/json"),
				new StringContent("", UTF8Encoding.UTF8, "application/json"),
				new StringContent("", UTF8Encoding.UTF8, "application/json"),
			};

			// At most three attempts. A thrown request waits 500 ms, a non-200 reply waits 1000
			// ms, and the first 200 reply stores the key and ends the loop.
			for (int retry = 3; retry-- != 0; )
			{
				HttpResponseMessage resp;
				try
				{
					gLog.Verbose("\tWait UserDataStream StartAsync...");
					resp = await _cliApi.PostAsync(urlApi+endPoint, cInit[2-retry]);
				}
				catch (Exception ex)
				{
					gLog.Verbose($"ERROR ({ex.GetType().Name}):{ex.Message}");
					await Task.Delay(500);
					continue;
				}
				if (resp.StatusCode != System.Net.HttpStatusCode.OK)
				{
					gLog.Debug($"Retry get listen key ({resp.StatusCode}).");
					await Task.Delay(1000);
					continue;
				}
				string body = await resp.Content.ReadAsStringAsync();
				JObject jo = JObject.Parse(body);
				_listenKey = jo["listenKey"].Value<string>();
				break;
			}
			// If no attempt got a 200 reply, _listenKey is still null and login fails before
			// anything is subscribed.
			if (_listenKey == null)
				return false;

			gLog.Verbose("\tGot valid listen-key.");
			// The cast's task is discarded, so the callback returns without waiting for listeners.
			await apiSetBalanceUpdated((msg)=>{
					_ = _ecBalanceUpdated.Cast(EmAccountEventType.BalanceUpdated, msg);
			});

			await g.client.WebSocketApi.UserDataWebSocketClient.SubscribeOnOrderUpdated(
				_account.apiKey,
				_listenKey,
				msg => OnSubscribeOnOrderUpdated(msg)
			);

			// 拿到現在所有的 positions
			var poss = await g.client.FuturesClient.GetPositionInformation();
			// Only symbols with a nonzero position are subscribed; sym is declared inside the
			// loop, so each handler keeps its own symbol.
			foreach(var pos in poss)
			{
				decimal amt = pos.PositionAmount;
				if (amt == 0)
					continue;
				var sym = pos.Symbol;
				await g.client.WebSocketApi.MarketWebSocketClient.SubscribeAggregateTradeWebSocket(
					sym,
					msg=>SubscribeAggregateTradeHandler(msg, sym)
				);
				Console.WriteLine($"前部小遊庫存, {sym}: {amt}");
			}

			await apiPositionMode_Set(false);
			await apiMarginType_Set(State.symbol, false);

			msgReset();
			// One-shot timer (infinite period) first due at the next half-hour boundary;
			// tm_ListenKey_Proc re-arms it after every run.
			tmListenKey = new System.Threading.Timer( tm_ListenKey_Proc, null,
				GetNextListenKeyAlive() - DateTime.Now, Timeout.InfiniteTimeSpan);

			isLogin = true;

			// ArrList must exist before arrTimeInit adds slots to it and msgToArray reads them.
			ArrList = new ArrayList();
			arrTimeInit();
			msgToArray();

			return true;
		}
		public override void DoLogout ()
		{
			// orderUpdatedHistory is created only on the first order update, so it can still be
			// null here.
			orderUpdatedHistory?.Stop();
			g.client.WebSocketApi.UserDataWebSocketClient.CloseAllWebSockets();
		}
		public override void DoKeepAlive ()
		{
			// The renewal runs fire-and-forget; its task is discarded.
			_ = apiKeepListenKey(_listenKey);
		}
		private async void OnSubscribeOnOrderUpdated(OrderUpdatedMessage msg)
		{
			gLog.Verbose("OnSubscribeOnOrderUpdated:" +
				$"{msg.orderId},{msg.symbol},{msg.orderStatus},{msg.price}");

			// The history is created lazily on the first update and started once.
			if (orderUpdatedHistory == null)
			{
				orderUpdatedHistory = new ClsMessageHistory<OrderUpdatedShot>();
				orderUpdatedHistory.broker = "binance";
				orderUpdatedHistory.tag = "orderUpdated";
				orderUpdatedHistory.Start();
			}

			OrderUpdatedShot updatedShot = new OrderUpdatedShot(msg);
			orderUpdatedHistory.PushMessage(updatedShot);
			// State.order is replaced, not edited, and only when the update's id equals the
			// pending order's id; this replacement is what releases the polling loops in
			// DoMarketOrder and DoLimitOrder.
			if (State.order?.orderId == updatedShot.orderId)
				State.order = new JOrder { orderId = updatedShot.orderId, orderStatus = updatedShot.orderStatus.ToString(),
					avgPrice = updatedShot.avgPrice, lifeTime = og_lastNetTime };

			// Only FILLED and PARTIALLY_FILLED updates go on to run-order matching.
			if (updatedShot.orderStatus == EmCryptoOrderStatus.FILLED ||
					updatedShot.orderStatus == EmCryptoOrderStatus.PARTIALLY_FILLED)
			{
				await 執行成交回報(updatedShot);
			}
		}

		public async Task<JAccountInfo> apiAccount()
		{
			// recvWindow is 5000 ms; the parameter string with the current millisecond timestamp
			// is signed by msgAddSign before sending.
			long recvWindow = 5000;
			long timestamp = og_Timestamp;

			string param = $"recvWindow={recvWindow}&timestamp={timestamp}";
			var resp = await _cliApi.GetAsync(urlApi+"/fapi/v2/account?"+msgAddSign(param));

			string body = await resp.Content.ReadAsStringAsync();
			return JsonConvert.DeserializeObject<JAccountInfo>(body);
		}
		public async Task<DateTime> apiServerTime()
		{
			long recvWindow = 5000;
			long timestamp = og_Timestamp;

			string param = $"recvWindow={recvWindow}&timestamp={timestamp}";
			var resp = await _cliApi.GetAsync(urlApi+"/fapi/v2/account?"+msgAddSign(param));

			string body = await resp.Content.ReadAsStringAsync();
			JObject jo = JObject.Parse(body);
			long ut = jo["updateTime"].Value<long>();

			// updateTime is in milliseconds and converted with its fraction kept.
			return DateTime.UnixEpoch.AddSeconds(ut / 1000.0);
		}
		public async Task apiSetLeverage(string symbol, int leverage)
		{
			await g.client.FuturesClient.ChangeLeverage(symbol, leverage);
		}

		public override async Task<JOrder> DoMarketOrder(ClsOrder order)
		{
			bool isLong = order.isLong;
			string symbol = order.symbol;
			decimal volume = order.volume;
			decimal offPrice = 0;
			// State.counter counts the 1 ms polling rounds for the order sent below.
			State.counter = 0;

			OrderResponse resp;
			State.order = new JOrder();
			State.order.orderId = Guid.NewGuid().ToString("N");	// known before its updates arrive
			try
			{
				gLog.Verbose($"cliApi CreateOrder (market {volume})");
				resp = await g.client.FuturesClient.CreateOrder(
					symbol, isLong ? OrderSide.BUY : OrderSide.SELL,
					FuturesOrderType.MARKET, timeInForce:TimeInForce.GTC,
					quantity:volume, price:(isLong ? 0.001M : 0.01M),
					newClientOrderId:State.order.orderId
				);
				// A null response or an HttpRequestException returns null without polling; other
				// exceptions propagate to the caller.
				if (resp == null)
					return null;
			}
			catch (HttpRequestException ex)
			{
				Console.WriteLine($"HttpRequestException: {ex.Message}");
				return null;
			}

			// Waits for as long as no matching update replaces State.order with a status other
			// than null, NEW or PARTIALLY_FILLED.
			while (State.order.orderStatus is null or "NEW" or "PARTIALLY_FILLED")
			{
				await Task.Delay(1);
				++State.counter;
			}

			// Each round waits at least 1 ms, so the count is a lower bound on the wait in ms.
			string strWhy = $"order fill... {State.counter}(ms)";
			Trace($"{symbol}, {(isLong ? "LO" : "LC")}, {volume}@{State.prev.A}, e=ls[{State.ls}]-off[{offPrice}]={State.eslip}...{strWhy}");
			slips.Append(State.eslip);
			return State.order;
		}

		public override async Task<JOrder> DoLimitOrder (ClsRunOrder ro)
		{
			QuoteEntry qe = ro.ePrice;
			string symbol = qe.Sym;
			// The order quantity is split evenly over qtyPyramidCount, e.g. 0.3 over 3 gives 0.1
			// per order.
			decimal volume = ro.orderQty / ro.qtyPyramidCount;

			{
				// Converts the pair to the exchange symbol: "BTC/USD" and "BTC/USDT" both become
				// "BTCUSDT". A symbol with none of these suffixes returns null and no order is
				// sent.
				string[] baseTokens = { "/USD", "/USDT", "/BUSD", "/USDC" };
				string selbase = baseTokens.FirstOrDefault(token => symbol.EndsWith(token));
				if (selbase == null)
				{
					return null;
				}
				else
				{
					symbol = symbol.Substring(0, symbol.Length-selbase.Length)+"USDT";
				}
			}

			bool isLong = ro.side == CmOrderSide.Buy;
			// A closing run order (opener false) trades the side opposite to ro.side.
			if (! ro.opener)
			{
				isLong = !isLong;
			}

			decimal offPrice;
			// A buy is priced at qe.A[0] and a sell at qe.B[0].
			if (isLong)
			{
				offPrice = qe.A[0];
			}
			else
			{
				offPrice = qe.B[0];
			}
			State.counter = 0;

			OrderResponse resp;
			State.order = new JOrder();
			State.order.orderId = Guid.NewGuid().ToString("N");

			try
			{
				resp = await g.client.FuturesClient.CreateOrder(
					symbol, isLong ? OrderSide.BUY : OrderSide.SELL,
					FuturesOrderType.LIMIT, timeInForce:TimeInForce.GTC,
					quantity:volume, price:offPrice,
					newClientOrderId:State.order.orderId
				);
				if (resp == null)
					return null;
			}
			catch (HttpRequestException ex)
			{
				Console.WriteLine($"HttpRequestException: {ex.Message}");
				return null;
			}

			while (State.order.orderStatus is null or "NEW" or "PARTIALLY_FILLED")
			{
				await Task.Delay(1);
				++State.counter;
			}
			return State.order;
		}

		public override async Task<JOrder> DoCancelOrder (string symbol, string orderId)
		{
			var resp = await g.client.FuturesClient.CancelOrder(
				symbol, origClientOrderId: orderId);

			// The reply is only logged; a blank JOrder is returned whatever it says.
			string ty = resp.ToString();
			Debug.WriteLine($"CancelOrder resp: {ty}");

			return new JOrder();
		}

		public override async Task SubmitRunOrder(ClsRunOrder ro)
		{
			// The add happens under the shared run-order lock so it cannot interleave with fill
			// matching; isRunning is set afterwards.
			await _lockRunOrder.WaitAsync();
			try
			{
				_listRunOrder.Add(ro);
			}
			finally
			{
				_lockRunOrder.Release();
			}

			isRunning = true;
		}

		/// <summary>
		/// Waits 10 ms, copies the update into a new JOrder, decodes the run-order id from the
		/// order id with the RUN_ORDER prefix, then under _lockRunOrder looks for the run order
		/// with that roId.
		/// </summary>
		async Task 執行成交回報(OrderUpdatedShot order)
		{
			await Task.Delay(10);

			// deep copy recieved/emulated order data
			JOrder jorder = new JOrder();
			jorder.orderId = order.orderId;
			jorder.orderStatus = order.orderStatus.ToString();
			jorder.avgPrice = order.avgPrice;
			jorder.lifeTime = og_lastNetTime;

			// find corresponding run... order
			long roId = CmUtil.DecodeId(jorder.orderId, CmPrefix.RUN_ORDER);
			await _lockRunOrder.WaitAsync();
			try
			{
				gLog.Trace($"POST processing (order.id = {jorder.orderId})");

				// for each run orders
				foreach (ClsRunOrder ro in _listRunOrder)
				{
					// a run order to match ?
					if (ro.roId != roId)
						continue;

					// Once an order id is hashed on a run order, any later update with that id
					// stops here.
					if (ro.IsRunOrderUsed(jorder.orderId))
					{
						gLog.Trace("  Already Processed...");
						break;
					}

					ro.AddHashedOrder(jorder.orderId);
					gLog.Trace($"POST processed (order.id = {jorder.orderId}, {ro.HashedOrderCount})");

					// update orderStatus
					foreach (JCryptoOrder jo in ro.liveOrders)
					{
						// cope with partial fillage
						if (jo.OrderId != jorder.orderId)
							continue;

						// A live order already holding this status needs no change.
						if (jo.OrderStatus == jorder.orderStatus)
						{
							gLog.Trace("  Already Processed...");
							break;
						}

						// NEW only copies status, average price and life time; any other status
						// goes to DoConclude. Either way the run order is then saved through
						// AddConcludeRunOrder and the search stops.
						if (jorder.orderStatus == "NEW")
						{
							jo.OrderStatus = jorder.orderStatus;
							jo.AvgPrice = jorder.avgPrice;
							jo.OrderLifeTime = jorder.lifeTime;
						}
						else
							ro.DoConclude(jo, jorder);

						await g.CRDB.AddConcludeRunOrder(ro);
						break;
					}
				}
			}
			finally
			{
				_lockRunOrder.Release();
			}
		}

		// handling user data stream
		protected int state;
		protected void msgReset()
		{
			// Called at login and at each listen-key renewal.
			state = 7;
		}
		/// <summary>
		/// Removes nDel / arraySeconds slots from the front, e.g. nDel 500 with arraySeconds 5
		/// removes 100 and a quotient of 0 removes none. It then appends one status line to a
		/// per-broker .clr file named from og_pre and og_pre2, and sets og_pre2 to og_pre.
		/// </summary>
		protected void trimArray(int nDel)
		{
			for (int cnt = nDel / g.Agent.arraySeconds; cnt-- != 0; )
				ArrList.RemoveAt(0);

			StreamWriter w;
			string path = $"/home/operator/Project/trader/worker2/{_account.broker.ToString().ToLower()}";
			if (File.Exists($"{path}/{og_pre}-{og_pre2}.clr"))
				w = File.AppendText($"{path}/{og_pre}-{og_pre2}.clr");
			else
				w = File.CreateText($"{path}/{og_pre}-{og_pre2}.clr");

			og_pre2 = og_pre;
			// Concatenates the text of five bools, e.g. "TrueTrueFalseTrueTrue".
			string tag = "";
			tag += ((bids != null) && (asks != null));
			tag += ((_tickListRead && _tickListWrite) || (!_tickListRead && !_tickListWrite));
			tag += (_agentState == "Idle");
			tag += (_listRunOrder.Count == 0);
			tag += (_tmRunOrderTick == 0);
			w.Write($"[{tag},{og_event}"+"{");
			// When the read and write flags agree, the agent state is written; otherwise "*" marks
			// read cleared and "!" marks write set.
			if ((_tickListRead && _tickListWrite) || (!_tickListRead && !_tickListWrite))
				w.Write($"\"state\":\"{_agentState}\"");
			else
				w.Write($"{( _tickListRead ? "" : "*" )}{( _tickListWrite ? "!" : "" )}");

			// "*" is written unless _diff is below -0.5 s.
			w.Write($",{(_diff.TotalSeconds < -0.5 ? "" : "*")}");

			w.Write($",\"{og_time:f2}\"");

			long lt = 0;
			if (o1 != null)
				lt = o1.Value<long>("T");
			w.Write($",\"{lt}\"");

			if (depths != null)
				lt = (long) depths.Last()["T"];
			w.Write($",\"{lt}\"");

			w.Write($",\"{og_wt:f1}\"");
			w.Write($",\"{_timeDelay:f1}\"");
			w.Write($",\"{og_netDelay:f1}\"");

			// Packs ask×1000 plus bid×1000000 into one integer, e.g. ask 2.5 and bid 2.4 give
			// 2500+2400000=2402500. A side that is missing or whose first quantity is 0 adds
			// nothing, and lt keeps its earlier value.
			if (asks != null && asks.First().quantity > 0)
				lt = (long) (asks.First().price * 1000);
			if (bids != null && bids.First().quantity > 0)
				lt += (long) (bids.First().price * 1000000);
			w.Write($",\"{lt}\"");

			w.Write($",\"{_listRunOrder.Count}\"");
			w.Write($",\"{_tmRunOrderTick}\"");
			w.Write($",\"{_timerWaitCountSec}\"");
			w.Write("}]");
			w.WriteLine();
			w.Close();
		}
		protected void arrTimeInit()
		{
			long _time;
			og_pretime = 0;

			// _time is og_time/1000 truncated. The loop adds one zero slot per second, max(_time,
			// 0) in all: _time 3 runs i = -2, -1, 0 for three slots, and _time 0 adds none.
			_time = (long) (og_time / 1000);
			for (long i = -1 * _time; ++i <= 0; )
			{
				og_point = new double[3] { 0, 0, 0 };
				ArrList.Add(og_point);
			}

			og_pretime = _time;
		}
		protected void msgToArray()
		{
			// myDiff is the whole seconds since the previous call; a gap over 10000 clears
			// _tickListRead, and a gap of zero or less does nothing more.
			long _time = (long) (og_time / 1000);
			long myDiff = _time - og_pretime;
			og_pretime = _time;

			if (myDiff > 10000)
			{
				_tickListRead = false;
			}

			if (myDiff > 0)
			{
				_tickListWrite = true;

				if (ArrList.Count > g.Agent.arrayLimit)
				{
					trimArray(ArrList.Count);
				}

				string page;
				double _xyz;
				lock(ArrList)
				{
					// Reads the slot at index myDiff-1; a point {1,2,3} gives _xyz 1+2*3=7 in the
					// CSV page.
					og_point = (double[]) ArrList[(int)myDiff - 1];
					_xyz = og_point[0] + og_point[1] * og_point[2];

					page = $"{_time:d10},{og_point[0]:f6}," +
						$"{og_point[1]:f6},{og_point[2]},{_xyz:f3}"; 

					og_point = new double[3] { 0, 0, 0 };
					ArrList.Add(og_point);
					// Past 86400 slots, trimArray(500) removes 500/arraySeconds from the front.
					if (ArrList.Count > 86400)
					{
						Trace($"DELETE TRUNK500 (over num. 24 hour rec. {ArrList.Count})");
						trimArray(500);
					}
				}

				// The page is queued to _shjob only when the read/write flags agree, the agent is
				// Idle, no run orders are held and _tmRunOrderTick is zero.
				if (((_tickListRead && _tickListWrite) || (!_tickListRead && !_tickListWrite)) && _agentState == "Idle" &&
					_listRunOrder.Count == 0 && _tmRunOrderTick == 0)
				{
					lock(_shjob)
					{
						_shjob.Add(page);
					};
				}

			}
		}
		protected DateTime GetNextListenKeyAlive()
		{
			// Before minute 30 it returns half past the current hour, otherwise the next full
			// hour, e.g. 10:17 gives 10:30 and 10:45 gives 11:00.
			DateTime now = DateTime.Now;
			bool oclock = now.Minute < 30;
			return new DateTime(now.Year, now.Month, now.Day,
					now.Hour, oclock ? 30 : 0, 0).AddHours(oclock ? 0 : 1);
		}

		/// <summary>
		/// Any exception from renewal, array rebuild or the open-interest fetch is logged, and the
		/// timer is then re-armed for the next half-hour boundary.
		/// </summary>
		private async void tm_ListenKey_Proc(object o)
		{
			msgReset();
			try
			{
				await apiKeepListenKey(_listenKey);

				ArrList = new ArrayList();
				arrTimeInit();
				msgToArray();

				await apiOpenInterest(State.symbol);
			}
			catch (Exception ex)
			{
				gLog.Verbose($"ERROR ({ex.GetType().Name}):{ex.Message}");
			}

			tmListenKey.Change(
					GetNextListenKeyAlive() - DateTime.Now, Timeout.InfiniteTimeSpan);
		}
		protected bool _tickListRead = false;
		protected bool _tickListWrite = false;

		private ClsMessageHistory<OrderUpdatedShot> orderUpdatedHistory;
		/// <summary>
		/// A failed request or an unparsable body just returns. A value is stored only when it
		/// differs from the last stored one, and the history arrays are static, so they are shared
		/// by every instance.
		/// </summary>
		public async Task apiOpenInterest(string symbol)
		{
			// /fapi/v1/openInterest
			var qstr = msgAddSign($"symbol={symbol}");
			HttpResponseMessage resp;
			try
			{
				gLog.Verbose($"\tFuturesClient2...{symbol}");
				resp = await _cliApi.GetAsync(urlApi+$"/fapi/v1/openInterest?{qstr}");
			}
			catch (Exception ex)
			{
				gLog.Verbose($"FuturesClient exception({ex.Message})");
				return;
			}

			string respStr = await resp.Content.ReadAsStringAsync();
			gLog.Verbose($"\tap:fapi/v1/openInterest => {respStr}");
			JObject cont;
			try
			{
				cont = JObject.Parse(respStr);
			}
			catch (JsonReaderException jex)
			{
				Trace($"ERROR: {jex.Message}");
				return;
			}

			// openInterest is read as a double and truncated, e.g. 1234.7 becomes 1234.
			int oi = (int)(double)cont["openInterest"];
			if (arry_oi.Length == 0 || arry_oi[^1] != oi)
			{
				int len = arry_oi.Length;
				Array.Resize<int>(ref arry_oi, len + 1);
				Array.Resize<long>(ref arry_ot, len + 1);
				arry_oi[len] = oi;
				arry_ot[len] = og_Timestamp;

				string path = $"/srv/kafka/data/{symbol}-oi.clr";
				TextWriter tw;
				if (File.Exists(path))
					tw = File.AppendText(path);
				else
					tw = File.CreateText(path);

				tw.Write($"{og_Timestamp};");
				// Writes timestamp;value and a left fold x-y over the last ten values at most,
				// e.g. [10,12,15] gives 10-12-15 = -17; a single value gives itself.
				tw.WriteLine($"{oi} {arry_oi[Math.Max(0, arry_oi.Length - 10)..].Aggregate((x,y)=>(x-y))}");
				tw.Close();
			}
		}

		/// <summary>
		/// Milliseconds since the Unix epoch in UTC, recomputed on every read.
		/// </summary>
		protected long og_Timestamp => (long) ((DateTime.UtcNow - DateTime.UnixEpoch).TotalMilliseconds);
		protected string og_Time => DateTime.UtcNow.ToString();
		protected double og_lastNetTime = 0;

		protected double og_time;
		protected double og_wt;
		protected TimeSpan _diff;
		protected double or_tick;
		protected double or_gpos;
		protected double or_bpos;
		protected ClsEventCaster<EmAccountEventType, WebSocketEventInfo<BalanceUpdateMessage>> _ecBalanceUpdated;
		protected ClsEventCaster<EmBinanceEventType, WebSocketEventInfo<AccountUpdateData>> _ecOrderUpdated;
		protected ArrayList ArrList;

		protected double[] og_point;
		protected long og_pretime;

		protected string og_pre;
		protected string og_pre2;
		protected DateTime _objdt;
		public double _objtd;
		protected bool _objt = false; // schedule initialize

		protected double _timestampAggTrade;
		protected long _timerWaitCountSec;

		protected System.Threading.Timer tmRunOrder;

		protected System.Threading.Timer tmListenKey;
		protected System.Threading.Timer tmUserData;

		protected bool _isLocked = false;
		/// <summary>
		/// Static, so every instance appends to the same open-interest history.
		/// </summary>
		static int[] arry_oi = new int[]{};
		static long[] arry_ot = new long[]{};
	}


	public class JServerInfo
	{
		[JsonProperty("serverTime")]
		public long ServerTime { get; set; }
	}

	/// <summary>
	/// Account fields bound by name from the JSON account reply that apiAccount deserializes.
	/// </summary>
	public class JAccountInfo
	{
		[JsonProperty("totalWalletBalance")] public decimal totalWalletBalance { get; set; }
		[JsonProperty("totalUnrealizedProfit")] public decimal totalUnrealizedProfit { get; set; }
		[JsonProperty("availableBalance")] public decimal availableBalance { get; set; }

		[JsonProperty("canTrade")] public bool canTrade { get; set; }
		[JsonProperty("canWithdraw")] public bool canWithdraw { get; set; }
		[JsonProperty("canDeposit")] public bool canDeposit { get; set; }
		public bool dualSide;
		[JsonProperty("assets")] public IEnumerable<JAsset> assets { get; set; }
		[JsonProperty("positions")] public IEnumerable<JPosition> positions { get; set; }
	}
	public class JAsset
	{
		[JsonProperty("asset")] public string asset { get; set; }
		[JsonProperty("walletBalance")] public decimal walletBalance { get; set; }
		[JsonProperty("unrealizedProfit")] public decimal unrealizedProfit { get; set; }
		[JsonProperty("availableBalance")] public decimal availableBalance { get; set; }
	}
}
