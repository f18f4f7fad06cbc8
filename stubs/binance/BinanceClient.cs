// Stand-in for the Binance client library (Binance.API.Csharp.Client, not served by any registry): only the
// members the worker calls, doing their work against the exchange over REST and WebSocket.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Binance.API.Csharp.Client.Models.Enums;
using Binance.API.Csharp.Client.Models.WebSocket;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Binance.API.Csharp.Client
{
	public class BinanceClient
	{
		public BinanceClient (string apiUrl, string streamUrl)
		{
			FuturesClient = new FuturesClient(apiUrl);
			WebSocketApi = new WebSocketApi(streamUrl);
		}
		public FuturesClient FuturesClient { get; }
		public WebSocketApi WebSocketApi { get; }
	}

	public class FuturesClient
	{
		public FuturesClient (string apiUrl) { _apiUrl = apiUrl; }
		private readonly string _apiUrl;
		private readonly HttpClient _http = new HttpClient();

		// a refused request throws with the exchange's message
		private async Task<JToken> Send (HttpMethod method, FormattableString endPoint)
		{
			var resp = await _http.SendAsync(new HttpRequestMessage(method, _apiUrl + FormattableString.Invariant(endPoint)));
			JToken body = JToken.Parse(await resp.Content.ReadAsStringAsync());
			if (! resp.IsSuccessStatusCode)
				throw new HttpRequestException((string) body["msg"], null, resp.StatusCode);
			return body;
		}
		public async Task<IEnumerable<PositionInformation>> GetPositionInformation ()
		{
			return (await Send(HttpMethod.Get, $"/fapi/v2/positionRisk")).ToObject<List<PositionInformation>>();
		}
		public Task ChangeLeverage (string symbol, int leverage)
		{
			return Send(HttpMethod.Post, $"/fapi/v1/leverage?symbol={symbol}&leverage={leverage}");
		}
		public async Task<OrderResponse> CreateOrder (string symbol, OrderSide side, FuturesOrderType type,
			TimeInForce timeInForce, decimal quantity, decimal price, string newClientOrderId = null)
		{
			string param = type == FuturesOrderType.LIMIT ? $"&timeInForce={timeInForce}&price={price}" : "";
			param += newClientOrderId == null ? "" : $"&newClientOrderId={newClientOrderId}";
			return (await Send(HttpMethod.Post, $"/fapi/v1/order?symbol={symbol}&side={side}&type={type}&quantity={quantity}{param}"))
				.ToObject<OrderResponse>();
		}
		public async Task<OrderResponse> CancelOrder (string symbol, string origClientOrderId)
		{
			return (await Send(HttpMethod.Delete, $"/fapi/v1/order?symbol={symbol}&origClientOrderId={origClientOrderId}"))
				.ToObject<OrderResponse>();
		}
	}

	public class OrderResponse
	{
		[JsonProperty("clientOrderId")] public string ClientOrderId { get; set; }
		[JsonProperty("status")] public string Status { get; set; }
		public override string ToString () { return $"{ClientOrderId} {Status}"; }
	}
	public class PositionInformation
	{
		[JsonProperty("symbol")] public string Symbol { get; set; }
		[JsonProperty("positionAmt")] public decimal PositionAmount { get; set; }
	}

	public class WebSocketApi
	{
		public WebSocketApi (string streamUrl)
		{
			var sockets = new List<ClientWebSocket>();
			UserDataWebSocketClient = new UserDataWebSocketClient(streamUrl, sockets);
			MarketWebSocketClient = new MarketWebSocketClient(streamUrl, sockets);
		}
		public UserDataWebSocketClient UserDataWebSocketClient { get; }
		public MarketWebSocketClient MarketWebSocketClient { get; }
	}

	public class WebSocketClient
	{
		public WebSocketClient (string streamUrl, List<ClientWebSocket> sockets)
		{
			_streamUrl = streamUrl;
			_sockets = sockets;
		}
		private readonly string _streamUrl;
		private readonly List<ClientWebSocket> _sockets;

		// opens {streamUrl}/ws/{stream} and hands each event to onEvent until the socket closes
		protected async Task<bool> Open (string stream, Action<JObject> onEvent)
		{
			var ws = new ClientWebSocket();
			await ws.ConnectAsync(new Uri($"{_streamUrl}/ws/{stream}"), CancellationToken.None);
			lock (_sockets)
				_sockets.Add(ws);
			_ = Task.Run(async () =>
			{
				var buf = new byte[1 << 16];
				try
				{
					for (WebSocketReceiveResult r; (r = await ws.ReceiveAsync(buf, CancellationToken.None)).MessageType == WebSocketMessageType.Text; )
						onEvent(JObject.Parse(Encoding.UTF8.GetString(buf, 0, r.Count)));
				}
				catch (WebSocketException)
				{
				}
			});
			return true;
		}
		public void CloseAllWebSockets ()
		{
			lock (_sockets)
			{
				_sockets.ForEach(ws => ws.Abort());
				_sockets.Clear();
			}
		}
	}

	public class UserDataWebSocketClient : WebSocketClient
	{
		public UserDataWebSocketClient (string streamUrl, List<ClientWebSocket> sockets) : base(streamUrl, sockets) { }
		public Task<bool> SubscribeOnOrderUpdated (string apiKey, string listenKey, Action<OrderUpdatedMessage> handler)
		{
			return Open(listenKey, ev =>
			{
				if ((string) ev["e"] == "ORDER_TRADE_UPDATE")
					handler(ev["o"].ToObject<OrderUpdatedMessage>());
			});
		}
		public Task<bool> SubscribeOnBalanceUpdated (string apiKey, string listenKey, Action<WebSocketEventInfo<BalanceUpdateMessage>> handler)
		{
			return Open(listenKey, ev =>
			{
				if ((string) ev["e"] == "ACCOUNT_UPDATE")
					foreach (JToken balance in ev["a"]["B"])
						handler(new WebSocketEventInfo<BalanceUpdateMessage> { Data = balance.ToObject<BalanceUpdateMessage>() });
			});
		}
	}

	public class MarketWebSocketClient : WebSocketClient
	{
		public MarketWebSocketClient (string streamUrl, List<ClientWebSocket> sockets) : base(streamUrl, sockets) { }
		public Task<bool> SubscribeAggregateTradeWebSocket (string symbol, Action<AggregateTradeMessage> handler)
		{
			return Open($"{symbol.ToLower()}@aggTrade", ev => handler(ev.ToObject<AggregateTradeMessage>()));
		}
	}
}

namespace Binance.API.Csharp.Client.Models.Enums
{
	public enum OrderSide { BUY, SELL }
	public enum FuturesOrderType { LIMIT, MARKET }
	public enum TimeInForce { GTC }
}

namespace Binance.API.Csharp.Client.Models.WebSocket
{
	public class WebSocketEventInfo<T>
	{
		public T Data { get; set; }
	}
	public class OrderUpdatedMessage
	{
		[JsonProperty("c")] public string orderId { get; set; }
		[JsonProperty("s")] public string symbol { get; set; }
		[JsonProperty("S")] public string side { get; set; }
		[JsonProperty("X")] public string orderStatus { get; set; }
		[JsonProperty("p")] public decimal price { get; set; }
		[JsonProperty("ap")] public decimal avgPrice { get; set; }
	}
	public class BalanceUpdateMessage
	{
		[JsonProperty("a")] public string Asset { get; set; }
		[JsonProperty("wb")] public decimal WalletBalance { get; set; }
	}
	public class AccountUpdateData
	{
	}
	public class AggregateTradeMessage
	{
		[JsonProperty("a")] public long AggregateTradeId { get; set; }
		[JsonProperty("p")] public decimal Price { get; set; }
	}
}
