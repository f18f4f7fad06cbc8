/*
 * Loads the JSON settings file into static globals, builds the shared realtime database and
 * exchange clients, and returns the account section to the caller. Load must run before anything
 * reads g.Setting, since ClsCRDB builds its paths from the agent name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Binance.API.Csharp.Client;
using Firebase;
using Newtonsoft.Json.Linq;

namespace calbeTia
{
	// settings and shared clients, loaded once by the start
	public static class g
	{
		public static JSetting Setting;
		public static JRestful Restful;
		public static JAgentSetting Agent;
		public static ClsCRDB CRDB;
		public static BinanceClient client;

		public static ClsAccount Load (string settingFile)
		{
			// All four sections must exist; a missing key gives a null token, and the ToObject
			// call on it throws.
			JObject jo = JObject.Parse(File.ReadAllText(settingFile));
			Setting = jo["Setting"].ToObject<JSetting>();
			Restful = jo["Restful"].ToObject<JRestful>();
			Agent = jo["Agent"].ToObject<JAgentSetting>();
			CRDB = new ClsCRDB(Setting.rtdb);
			// The REST server is given as a host name and gets an https scheme here; the WebSocket
			// address is used as written.
			client = new BinanceClient($"https://{Restful.server}", Restful.wsserver);
			return jo["Account"].ToObject<ClsAccount>();
		}
	}
	public class JSetting
	{
		public string agent;
		public double agentTimeout;
		public string symbol;
		public string rtdb;
	}
	public class JRestful
	{
		public string server;
		public string wsserver;
	}
	public class JAgentSetting
	{
		public int arraySeconds;
		public int arrayLimit;
	}

	public static class gLog
	{
		public static void Verbose (string msg) { Console.WriteLine($"VERBOSE {msg}"); }
		public static void Debug (string msg) { Console.WriteLine($"DEBUG {msg}"); }
		public static void Trace (string msg) { Console.WriteLine($"TRACE {msg}"); }
	}

	public enum CmBroker { BINANCE, FTX }
	public class ClsAccount
	{
		public CmBroker broker;
		public string apiKey;
		public string secretKey;
		public List<string> workSymbols;
	}

	// the agents' realtime database
	public class ClsCRDB
	{
		public ClsCRDB (string file)
		{
			RTDB = new FirebaseClient(file);
		}
		public FirebaseClient RTDB;
		public async Task AddConcludeRunOrder (ClsRunOrder ro)
		{
			// The node path is agents, then the configured agent name, then runOrders, then the
			// run order id, so each run order id has its own node.
			await RTDB.Child($"/agents/{g.Setting.agent}/runOrders/{ro.roId}").SetAsync(ro);
		}
	}
}
