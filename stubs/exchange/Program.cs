// Stand-in for the Binance USDⓈ-M futures exchange: REST and WebSocket streams on https://localhost:PORT.
// exchange [PORT [START_PRICE]]; writes its self-signed certificate for localhost to cert.pem (trusted through SSL_CERT_FILE).
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

int port = args.Length > 0 ? int.Parse(args[0]) : 8443;
decimal startPrice = args.Length > 1 ? decimal.Parse(args[1], CultureInfo.InvariantCulture) : 100;

var certRequest = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
certRequest.CertificateExtensions.Add(names.Build());
var cert = certRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText("cert.pem", cert.ExportCertificatePem());

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, o => o.UseHttps(cert)));
var app = builder.Build();
app.UseWebSockets();

var prices = new ConcurrentDictionary<string, decimal>();	// last price per symbol
var positions = new ConcurrentDictionary<string, decimal>();
var orders = new ConcurrentDictionary<string, Order>();	// by client order id
var listenKeys = new ConcurrentDictionary<string, bool>();
var sockets = new ConcurrentDictionary<WebSocket, string>();	// socket => stream name
var sendLock = new SemaphoreSlim(1, 1);
var orderLock = new object();
decimal wallet = 10000;	// USDT
long lastId = 0;

long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
IResult Refuse(int code, string msg) => Results.Json(new { code, msg }, statusCode: 400);
object Positions() => positions.Select(p => new { symbol = p.Key, positionAmt = p.Value }).ToArray();
object Reply(Order o) => new { orderId = o.Id, clientOrderId = o.ClientId, symbol = o.Symbol, side = o.Side, type = o.Type,
	status = o.Status, price = o.Price, avgPrice = o.AvgPrice, origQty = o.Qty, updateTime = Now() };

async Task Push(Func<string, bool> toStream, JsonObject ev)
{
	byte[] data = Encoding.UTF8.GetBytes(ev.ToJsonString());
	await sendLock.WaitAsync();
	foreach (var (ws, stream) in sockets.Where(s => toStream(s.Value)))
	{
		try { await ws.SendAsync(data, WebSocketMessageType.Text, true, default); }
		catch (Exception) { sockets.TryRemove(ws, out _); }
	}
	sendLock.Release();
}
// the order's update to the user-data streams shortly after its reply, with the account's for a fill or cancel;
// a fill also to the aggregate-trade stream
async Task Report(Order o)
{
	await Task.Delay(100);
	long t = Now();
	await Push(listenKeys.ContainsKey, new JsonObject { ["e"] = "ORDER_TRADE_UPDATE", ["E"] = t, ["T"] = t, ["o"] = new JsonObject {
		["s"] = o.Symbol, ["c"] = o.ClientId, ["S"] = o.Side, ["o"] = o.Type, ["q"] = o.Qty, ["p"] = o.Price, ["ap"] = o.AvgPrice,
		["X"] = o.Status, ["i"] = o.Id } });
	if (o.Status == "NEW")
		return;
	await Push(listenKeys.ContainsKey, new JsonObject { ["e"] = "ACCOUNT_UPDATE", ["E"] = t, ["T"] = t, ["a"] = new JsonObject {
		["m"] = "ORDER", ["B"] = new JsonArray(new JsonObject { ["a"] = "USDT", ["wb"] = wallet }),
		["P"] = new JsonArray(new JsonObject { ["s"] = o.Symbol, ["pa"] = positions.GetValueOrDefault(o.Symbol) }) } });
	if (o.Status == "FILLED")
		await Push(s => s == $"{o.Symbol.ToLower()}@aggTrade", new JsonObject { ["e"] = "aggTrade", ["E"] = t, ["s"] = o.Symbol,
			["a"] = o.Id, ["p"] = o.AvgPrice, ["q"] = o.Qty, ["T"] = t, ["m"] = o.Side == "SELL" });
}

app.MapPost("/fapi/v1/listenKey", (HttpRequest r) =>
{
	if (string.IsNullOrEmpty(r.Headers["X-MBX-APIKEY"]))
		return Refuse(-2015, "Invalid API-key, IP, or permissions for action.");
	string key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
	listenKeys[key] = true;
	return Results.Json(new { listenKey = key });
});
app.MapPut("/fapi/v1/listenKey", (string listenKey) =>
	listenKeys.ContainsKey(listenKey) ? Results.Json(new { }) : Refuse(-1125, "This listenKey does not exist."));
app.MapGet("/fapi/v2/account", () => Results.Json(new { totalWalletBalance = wallet, availableBalance = wallet, canTrade = true,
	assets = new[] { new { asset = "USDT", walletBalance = wallet, availableBalance = wallet } }, positions = Positions(), updateTime = Now() }));
app.MapGet("/fapi/v2/positionRisk", () => Results.Json(Positions()));
app.MapGet("/fapi/v1/openInterest", (string symbol) =>
	Results.Json(new { symbol, openInterest = Math.Abs(positions.GetValueOrDefault(symbol)), time = Now() }));
// Every setting call gets the same success reply and no parameter is checked; Binance answers a
// leverage change with the leverage set instead.
foreach (string setting in new[] { "positionSide/dual", "marginType", "leverage" })
	app.MapPost($"/fapi/v1/{setting}", () => Results.Json(new { code = 200, msg = "success" }));

// Orders are taken without the timestamp and signature Binance requires, and a limit order that
// does not cross the last price stays NEW until cancelled, since nothing here fills it later.
app.MapPost("/fapi/v1/order", (HttpRequest r) =>
{
	var q = r.Query;
	decimal.TryParse(q["quantity"], CultureInfo.InvariantCulture, out decimal qty);
	if (qty <= 0)
		return Refuse(-4003, "Quantity less than or equal to zero.");
	Order o;
	lock (orderLock)
	{
		o = new Order { Id = ++lastId, Symbol = q["symbol"], Side = q["side"], Type = q["type"], Qty = qty, Status = "NEW" };
		o.ClientId = q["newClientOrderId"].FirstOrDefault() ?? $"stand-in-{o.Id}";
		decimal.TryParse(q["price"], CultureInfo.InvariantCulture, out o.Price);
		decimal last = prices.GetOrAdd(o.Symbol, startPrice);
		bool buy = o.Side == "BUY";
		// a market order fills at the last price, a limit order at its price when it crosses the last price
		if (o.Type == "MARKET" || (buy ? o.Price >= last : o.Price <= last))
		{
			o.AvgPrice = prices[o.Symbol] = o.Type == "MARKET" ? last : o.Price;
			positions[o.Symbol] = positions.GetValueOrDefault(o.Symbol) + (buy ? qty : -qty);
			wallet -= qty * o.AvgPrice * 0.0004m;	// taker fee
			o.Status = "FILLED";
		}
		orders[o.ClientId] = o;
	}
	_ = Report(o);
	return Results.Json(Reply(o));
});
app.MapDelete("/fapi/v1/order", (string origClientOrderId) =>
{
	lock (orderLock)
	{
		if (! orders.TryGetValue(origClientOrderId, out Order o) || o.Status != "NEW")
			return Refuse(-2011, "Unknown order sent.");
		o.Status = "CANCELED";
		_ = Report(o);
		return Results.Json(Reply(o));
	}
});
app.Map("/ws/{stream}", async (HttpContext ctx, string stream) =>
{
	using WebSocket ws = await ctx.WebSockets.AcceptWebSocketAsync();
	sockets[ws] = stream;
	try
	{
		while (! (await ws.ReceiveAsync(new byte[256], default)).CloseStatus.HasValue) { }
	}
	catch (Exception) { }
	sockets.TryRemove(ws, out _);
});
app.Run();

class Order
{
	public long Id;
	public string ClientId, Symbol, Side, Type, Status;
	public decimal Qty, Price, AvgPrice;
}
