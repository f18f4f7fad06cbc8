using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Binance.API.Csharp.Client;
using Binance.API.Csharp.Client.Models.Enums;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace calbeTia
{
	// runs against the exchange stand-in that ./run.sh test starts
	public class WorkerTests : IDisposable
	{
		/// <summary>
		/// Exposes the agent's _broker so tests can read login state and make Binance-only calls
		/// such as DoLimitOrder.
		/// </summary>
		public class TestAgent : ClsAgent
		{
			public ClsBroker broker => _broker;
		}
		private readonly ClsAccount account = g.Load("setting.json");
		private readonly TestAgent agent = new TestAgent();

		/// <summary>
		/// A null broker counts as not logged in, because null == true is false, so tests that
		/// never log in skip the logout.
		/// </summary>
		public void Dispose ()
		{
			if (agent.broker?.isLogin == true)
				agent.DoLogout();
		}
		/// <summary>
		/// Parses the whole file on every call, so each read sees the latest write.
		/// </summary>
		private static JObject AgentNode ()
		{
			return (JObject) JObject.Parse(File.ReadAllText(g.Setting.rtdb))["agents"][g.Setting.agent];
		}
		/// <summary>
		/// Price 0 never reaches the exchange, because CreateOrder sends a price only for LIMIT
		/// orders.
		/// </summary>
		private static Task<OrderResponse> Market (string symbol, decimal qty)
		{
			return g.client.FuturesClient.CreateOrder(symbol, OrderSide.BUY, FuturesOrderType.MARKET, TimeInForce.GTC, qty, 0);
		}

		[Fact]
		public async Task LogsInToBinance ()
		{
			account.apiKey = "";	// no listen key: no log-in
			await agent.DoLogin(account);
			Assert.False(agent.IsLogin);
			account.apiKey = "stand-in-key";
			await agent.DoLogin(account);
			Assert.True(agent.IsLogin);
		}

		[Fact]
		public async Task LogsInWithFtxAndAnswersCoinChecks ()
		{
			account.broker = CmBroker.FTX;
			await agent.DoLogin(account);
			Assert.True(agent.IsLogin);
			Assert.True(agent.IsTradeCoin("BTC"));
			Assert.False(agent.IsTradeCoin("USDT"));
			Assert.True(agent.IsWorkSymbol("BTC/USDT"));
			Assert.False(agent.IsWorkSymbol("BTC"));
		}

		[Fact]
		public async Task HeartbeatWritesTimeoutEachSecondUntilStopped ()
		{
			await agent.StartTimer();
			DateTime first = (DateTime) AgentNode()["timeout"];
			// With an agentTimeout of 30, the written timeout must lie 25 to 30 seconds ahead of
			// now.
			Assert.InRange((first - DateTime.UtcNow).TotalSeconds, g.Setting.agentTimeout - 5, g.Setting.agentTimeout);
			await Task.Delay(2500);
			// The 2.5 s allow later ticks, so last > first; the 200 ms pause lets a write that is
			// in flight at the stop land, and the later 1.5 s wait shows that no tick followed.
			agent.StopTimer();
			await Task.Delay(200);
			DateTime last = (DateTime) AgentNode()["timeout"];
			Assert.True(last > first);
			await Task.Delay(1500);
			Assert.Equal(last, (DateTime) AgentNode()["timeout"]);
		}

		[Fact]
		public async Task KeepAliveRenewsOnlyKnownListenKeys ()
		{
			var broker = new ClsBrokerBinance(account, agent);
			var resp = await broker._cliApi.PostAsync(broker.urlApi + "/fapi/v1/listenKey", null);
			string key = (string) JObject.Parse(await resp.Content.ReadAsStringAsync())["listenKey"];
			Assert.True(await broker.apiKeepListenKey(key));
			Assert.False(await broker.apiKeepListenKey("unknown"));
		}

		[Fact]
		public async Task StartRunsTypedCommandsUntilEndOfInput ()
		{
			var output = new StringWriter();
			Console.SetOut(output);
			Console.SetIn(new StringReader("keep\nbuy BTCUSDT 0\nwork ETH/USDT\nhello\n"));
			Assert.Equal(0, await Program.Main(new[] { "setting.json" }));
			Assert.Contains("order failed", output.ToString());
			Assert.Contains("True", output.ToString());
			Assert.Contains("usage:", output.ToString());
		}

		[Fact]
		public async Task MarketOrderWaitsForItsFillAndZeroFails ()
		{
			await agent.DoLogin(account);
			JOrder jo = await agent.DoMarketOrder(new ClsOrder { isLong = true, symbol = "BTCUSDT", volume = 2 });
			Assert.Equal("FILLED", jo.orderStatus);
			Assert.True(jo.avgPrice > 0);
			Assert.Contains(jo.orderId, File.ReadAllText("binance-orderUpdated.log"));
			Assert.Null(await agent.DoMarketOrder(new ClsOrder { isLong = false, symbol = "BTCUSDT", volume = 0 }));
		}

		[Fact]
		public async Task FillReportConcludesRunOrderOnce ()
		{
			await agent.DoLogin(account);
			var ro = new ClsRunOrder { roId = 42 };
			ro.liveOrders.Add(new JCryptoOrder { OrderId = "RO42-1" });
			await agent.SubmitRunOrder(ro);
			using var http = new HttpClient();
			// Places the fill outside the agent with the live order's id, so only the user-data
			// event's c field links it to run order 42.
			string url = $"https://{g.Restful.server}/fapi/v1/order?symbol=BTCUSDT&side=BUY&type=MARKET&quantity=1&newClientOrderId=RO42-1";
			await http.PostAsync(url, null);
			await Task.Delay(500);
			JToken live = AgentNode()["runOrders"]["42"]["liveOrders"][0];
			Assert.Equal("FILLED", (string) live["OrderStatus"]);
			Assert.True((decimal) live["AvgPrice"] > 0);
			// With the file gone, a second fill of the same id must not recreate it, so a
			// concluded run order is written once.
			File.Delete(g.Setting.rtdb);
			await http.PostAsync(url, null);
			await Task.Delay(500);
			Assert.False(File.Exists(g.Setting.rtdb));
			Assert.Equal(-1, CmUtil.DecodeId("XO42-1", CmPrefix.RUN_ORDER));
		}

		[Fact]
		public async Task TradeRecordKeepsLastTradeOfHeldSymbol ()
		{
			await Market("ETHUSDT", 1);
			await agent.DoLogin(account);
			await Market("ETHUSDT", 1);
			await Task.Delay(500);
			await agent.DoSaveTradeRecord("trades.json");
			Assert.True((long) JObject.Parse(File.ReadAllText("trades.json"))["ETHUSDT"] > 0);
		}

		[Fact]
		public async Task LimitOrderPricesFromQuoteAndSymbolBase ()
		{
			await agent.DoLogin(account);
			var broker = (ClsBrokerBinance) agent.broker;
			var ro = new ClsRunOrder { ePrice = new QuoteEntry { Sym = "BTC/USDT", A = new[] { 1000m }, B = new[] { 1m } },
				orderQty = 2, qtyPyramidCount = 2, side = CmOrderSide.Sell, opener = false };
			JOrder jo = await broker.DoLimitOrder(ro);
			Assert.Equal(1000m, jo.avgPrice);	// closing a sell buys at the ask
			ro.ePrice.A[0] = 0.5m;	// rests until cancelled
			// 0.5 is below the last price of 1000, so the buy stays NEW and this task waits on it.
			Task<JOrder> resting = broker.DoLimitOrder(ro);
			await Task.Delay(500);
			string id = (string) JObject.Parse(File.ReadLines("binance-orderUpdated.log").Last())["orderId"];
			await broker.DoCancelOrder("BTCUSDT", id);
			// The 5 s bound makes a lost cancel event fail the test instead of hanging it.
			Assert.Equal("CANCELED", (await resting.WaitAsync(TimeSpan.FromSeconds(5))).orderStatus);
			ro.ePrice.Sym = "BTC/EUR";
			Assert.Null(await broker.DoLimitOrder(ro));
		}

		[Fact]
		public async Task CancelRemovesRestingOrderThenRefuses ()
		{
			var broker = new ClsBrokerBinance(account, agent);
			var resting = await g.client.FuturesClient.CreateOrder("BTCUSDT", OrderSide.BUY, FuturesOrderType.LIMIT, TimeInForce.GTC, 1, 0.5m);
			await broker.DoCancelOrder("BTCUSDT", resting.ClientOrderId);
			var ex = await Assert.ThrowsAsync<HttpRequestException>(() => broker.DoCancelOrder("BTCUSDT", resting.ClientOrderId));
			Assert.Equal("Unknown order sent.", ex.Message);
		}

		[Fact]
		public async Task AccountCallsReadTheExchange ()
		{
			var broker = new ClsBrokerBinance(account, agent);
			await g.client.FuturesClient.CreateOrder("SOLUSDT", OrderSide.SELL, FuturesOrderType.MARKET, TimeInForce.GTC, 3, 0);
			JAccountInfo info = await broker.apiAccount();
			Assert.True(info.assets.Single().walletBalance < 10000);
			Assert.Equal(-3, info.positions.Single(p => p.symbol == "SOLUSDT").positionAmt);
			Assert.InRange((await broker.apiServerTime() - DateTime.UtcNow).TotalSeconds, -5, 5);
			await broker.apiSetLeverage("SOLUSDT", 5);
			await broker.apiOpenInterest("SOLUSDT");
			Assert.Contains(";3 ", File.ReadLines("/srv/kafka/data/SOLUSDT-oi.clr").Last());
			broker.AddServerInfo($"{{\"serverTime\":{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}}}");
		}

		[Fact]
		public void RunOrderListAddsRemovesAndClears ()
		{
			ClsBroker broker = new ClsBrokerFtx(account, agent);
			broker.AddRunOrder(new ClsRunOrder { roId = 1 });
			broker.AddRunOrder(new ClsRunOrder { roId = 2 });
			broker.RemoveRunOrderId(1);
			// Removing an id that is not in the list must change nothing.
			broker.RemoveRunOrderId(7);
			Assert.Equal(2, broker.GetRunOrders().Single().roId);
			broker.ClearRunOrder();
			Assert.Equal(0, broker.runOrderCount);
		}

		[Fact]
		public async Task FileListReadsItemsOnlyForIds ()
		{
			string root = Directory.CreateTempSubdirectory().FullName;
			File.WriteAllText(Path.Combine(root, "files.json"), "{\"items\":[{\"name\":\"a.csv\"},{\"name\":\"b.csv\"}]}");
			var data = new JEventData(root);
			await data.Do(new ClsEventReporter());
			// A reporter without an id must leave fileItems null; with id a, every item is read,
			// b.csv included.
			Assert.Null(data.fileItems);
			await data.Do(new ClsEventReporter("a"));
			Assert.Equal(new[] { "a.csv", "b.csv" }, data.fileItems.Select(item => item.name));
		}
	}
}
