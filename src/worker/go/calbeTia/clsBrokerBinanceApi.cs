/*
 * Part of the Binance broker that holds its trading state and talks to the futures REST API and
 * the WebSocket streams. REST calls go through apiSend, which signs the query string with the
 * account secret, while subscriptions go through the shared g.client. Alongside it sit
 * order-status and event types, a per-message JSON log and an event caster that runs handlers off
 * the calling thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Binance.API.Csharp.Client.Models.WebSocket;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace calbeTia
{
	public partial class ClsBrokerBinance
	{
		public class ClsState
		{
			/// <summary>
			/// Read when the state is created, so g.Load must have run first.
			/// </summary>
			public string symbol = g.Setting.symbol;
			public int counter;
			public JOrder order;
			public QuoteEntry prev = new QuoteEntry();
			public decimal ls;	// last trade price
			public decimal eslip;
		}
		public class ClsSlips : List<decimal>
		{
			public void Append (decimal slip) { Add(slip); }
		}
		protected ClsState State = new ClsState();
		protected ClsSlips slips = new ClsSlips();

		protected bool isRunning;
		protected List<string> _shjob = new List<string>();
		protected string _agentState = "Idle";
		protected int _tmRunOrderTick;
		protected JObject o1;
		protected JArray depths;
		protected double _timeDelay;
		protected double og_netDelay;
		protected string og_event = "";

		protected void Trace (string msg)
		{
			gLog.Trace(msg);
		}
		protected string msgAddSign (string param)
		{
			// HMAC-SHA256 of the exact query string, keyed by the secret key and appended as
			// lowercase hex; the signature comes last because it covers everything before it.
			byte[] sign = HMACSHA256.HashData(Encoding.UTF8.GetBytes(_account.secretKey), Encoding.UTF8.GetBytes(param));
			return $"{param}&signature={Convert.ToHexStringLower(sign)}";
		}
		private async Task<bool> apiSend (HttpMethod method, string endPoint, string param)
		{
			var resp = await _cliApi.SendAsync(new HttpRequestMessage(method, $"{urlApi}{endPoint}?{msgAddSign(param)}"));
			gLog.Verbose($"\t{endPoint} => {await resp.Content.ReadAsStringAsync()}");
			// A refused request is logged and returns false instead of throwing.
			return resp.IsSuccessStatusCode;
		}
		public Task<bool> apiKeepListenKey (string key)
		{
			return apiSend(HttpMethod.Put, "/fapi/v1/listenKey", $"listenKey={key}");
		}
		public Task<bool> apiPositionMode_Set (bool dual)
		{
			// bool.ToString gives True or False, which is lowered here to true or false.
			return apiSend(HttpMethod.Post, "/fapi/v1/positionSide/dual",
				$"dualSidePosition={dual.ToString().ToLower()}&timestamp={og_Timestamp}");
		}
		public Task<bool> apiMarginType_Set (string symbol, bool isolated)
		{
			return apiSend(HttpMethod.Post, "/fapi/v1/marginType",
				$"symbol={symbol}&marginType={(isolated ? "ISOLATED" : "CROSSED")}&timestamp={og_Timestamp}");
		}
		public Task<bool> apiSetBalanceUpdated (Action<WebSocketEventInfo<BalanceUpdateMessage>> handler)
		{
			return g.client.WebSocketApi.UserDataWebSocketClient.SubscribeOnBalanceUpdated(_account.apiKey, _listenKey, handler);
		}
		public void SubscribeAggregateTradeHandler (AggregateTradeMessage msg, string sym)
		{
			// Each new trade overwrites the stored id for its symbol, and ls holds the price of
			// the latest trade, whatever its symbol.
			tradeHash.tradeRecord[sym] = new CmInt64 { i = msg.AggregateTradeId };
			State.ls = msg.Price;
		}
	}

	public enum EmCryptoOrderStatus { NEW, PARTIALLY_FILLED, FILLED, CANCELED, REJECTED, EXPIRED, EXPIRED_IN_MATCH }
	public enum EmAccountEventType { BalanceUpdated }
	public enum EmBinanceEventType { }

	public class OrderUpdatedShot
	{
		public OrderUpdatedShot (OrderUpdatedMessage msg)
		{
			orderId = msg.orderId;
			symbol = msg.symbol;
			// A status name outside EmCryptoOrderStatus, or one in other letter case, makes
			// Enum.Parse throw.
			orderStatus = Enum.Parse<EmCryptoOrderStatus>(msg.orderStatus);
			avgPrice = msg.avgPrice;
		}
		public string orderId;
		public string symbol;
		[JsonConverter(typeof(StringEnumConverter))] public EmCryptoOrderStatus orderStatus;
		public decimal avgPrice;
	}

	// one JSON line a message in {broker}-{tag}.log
	public class ClsMessageHistory<T>
	{
		public string broker;
		public string tag;
		private StreamWriter _writer;
		public void Start ()
		{
			// Start must come before PushMessage; AutoFlush writes each line to the file as soon
			// as it is pushed.
			_writer = File.AppendText($"{broker}-{tag}.log");
			_writer.AutoFlush = true;
		}
		public void PushMessage (T msg)
		{
			// The lock keeps lines from concurrent pushes from interleaving and keeps Stop from
			// closing the writer in the middle of a write.
			lock (this)
				_writer.WriteLine(JsonConvert.SerializeObject(msg));
		}
		public void Stop ()
		{
			lock (this)
				_writer.Close();
		}
	}

	public class ClsEventCaster<TEvent, TMsg>
	{
		public event Action<TEvent, TMsg> Casted;
		public Task Cast (TEvent ev, TMsg msg)
		{
			// Handlers run on the thread pool; with none attached, the task completes without
			// doing anything, and any exception a handler throws ends up in the returned task.
			return Task.Run(() => Casted?.Invoke(ev, msg));
		}
	}

	public class JPosition
	{
		[JsonProperty("symbol")] public string symbol { get; set; }
		[JsonProperty("positionAmt")] public decimal positionAmt { get; set; }
	}
}
