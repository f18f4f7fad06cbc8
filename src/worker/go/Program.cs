/*
 * Console entry point that loads settings from the first argument, logs the agent in and starts
 * its timer. It then reads commands line by line until end of input or quit, and finally stops the
 * timer and logs out.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace calbeTia
{
	public class Program
	{
		// go SETTINGFILE: logs in, keeps the heartbeat and runs the typed commands until quit
		public static async Task<int> Main (string[] args)
		{
			ClsAccount account = g.Load(args[0]);
			ClsAgent agent = new ClsAgent();
			try
			{
				await agent.DoLogin(account);
			}
			catch (Exception ex)
			{
				Console.WriteLine($"{ex.GetType().Name}: {ex.Message}");
			}
			// Login exceptions are only printed; the exit code 1 comes from IsLogin still being
			// false.
			if (! agent.IsLogin)
			{
				Console.WriteLine($"Log-in to {account.broker} failed.");
				return 1;
			}
			await agent.StartTimer();

			string line;
			while ((line = Console.ReadLine()) != null && line != "quit")
			{
				string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
				// A failing command, such as one missing its arguments or holding a bad number,
				// prints the exception and the loop goes on.
				try
				{
					switch (w.Length == 0 ? "" : w[0])
					{
						case "buy":
						case "sell":
							JOrder jo = await agent.DoMarketOrder(new ClsOrder { isLong = w[0] == "buy", symbol = w[1], volume = decimal.Parse(w[2]) });
							Console.WriteLine(jo == null ? "order failed" : $"order {jo.orderId} {jo.orderStatus} {jo.avgPrice}");
							break;
						case "run":
							// The JSON is everything after the first three characters of the line,
							// the word run.
							await agent.SubmitRunOrder(JsonConvert.DeserializeObject<ClsRunOrder>(line.Substring(3)));
							break;
						case "save":
							await agent.DoSaveTradeRecord(w[1]);
							break;
						case "coin":
							Console.WriteLine(agent.IsTradeCoin(w[1]));
							break;
						case "work":
							Console.WriteLine(agent.IsWorkSymbol(w[1]));
							break;
						case "keep":
							agent.DoKeepAlive();
							break;
						case "files":
							JEventData data = new JEventData(w[1]);
							await data.Do(new ClsEventReporter(w[2..]));
							// A listing with no items prints nothing.
							foreach (JGStorItem item in data.fileItems ?? new JGStorItem[0])
								Console.WriteLine(item.name);
							break;
						default:
							Console.WriteLine("usage: buy|sell SYMBOL QTY, run JSON, save FILE, coin TOKEN, work SYMBOL, keep, files ROOT ID..., quit");
							break;
					}
				}
				catch (Exception ex)
				{
					Console.WriteLine($"{ex.GetType().Name}: {ex.Message}");
				}
			}
			agent.StopTimer();
			agent.DoLogout();
			return 0;
		}
	}
}
