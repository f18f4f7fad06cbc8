/*
 * Plain data types for orders, quotes, run orders and trade records, plus a parser that takes the
 * numeric id out of a prefixed id such as a run-order id.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace calbeTia
{
	public enum CmOrderSide { Buy, Sell }
	public class ClsOrder
	{
		public bool isLong;
		public string symbol;
		public decimal volume;
	}
	public class JOrder
	{
		public string orderId;
		public string orderStatus;
		public decimal avgPrice;
		public double lifeTime;
	}
	public class JCryptoOrder
	{
		public string OrderId;
		public string OrderStatus;
		public decimal AvgPrice;
		public double OrderLifeTime;
	}
	public class QuoteEntry
	{
		public string Sym;
		public decimal[] A;	// asks
		public decimal[] B;	// bids
	}

	public class ClsRunOrder
	{
		public Int64 roId;
		public QuoteEntry ePrice;
		public decimal orderQty;
		public int qtyPyramidCount;
		public CmOrderSide side;
		public bool opener;
		public List<JCryptoOrder> liveOrders = new List<JCryptoOrder>();

		/// <summary>
		/// Order ids already handled by this run order; adding an id that is already there leaves
		/// the set and its count unchanged.
		/// </summary>
		private readonly HashSet<string> _hashedOrders = new HashSet<string>();
		public bool IsRunOrderUsed (string orderId) { return _hashedOrders.Contains(orderId); }
		public void AddHashedOrder (string orderId) { _hashedOrders.Add(orderId); }
		public int HashedOrderCount => _hashedOrders.Count;

		/// <summary>
		/// Copies status, average price and lifetime from an exchange reply onto the matching live
		/// order, changing jo in place.
		/// </summary>
		public void DoConclude (JCryptoOrder jo, JOrder jorder)
		{
			jo.OrderStatus = jorder.orderStatus;
			jo.AvgPrice = jorder.avgPrice;
			jo.OrderLifeTime = jorder.lifeTime;
		}
	}

	public class CmInt64
	{
		public Int64 i;
	}
	public class ClsTradeHash
	{
		public Dictionary<string, CmInt64> tradeRecord = new Dictionary<string, CmInt64>();
		public DateTime created = DateTime.UtcNow;
	}
	public class ClsQuoteHash
	{
	}

	public static class CmPrefix
	{
		public const string RUN_ORDER = "RO";
	}
	public static class CmUtil
	{
		// the number that follows prefix at the start of id ("RO42-1" => 42), else -1
		public static long DecodeId (string id, string prefix)
		{
			if (id == null || ! id.StartsWith(prefix))
				return -1;
			// Takes only the digits right after the prefix, so "RO" gives an empty string and
			// "RO7x" gives "7"; an empty run of digits, or one too long for a long, fails TryParse
			// and yields -1.
			string digits = new string(id.Substring(prefix.Length).TakeWhile(char.IsDigit).ToArray());
			return long.TryParse(digits, out long n) ? n : -1;
		}
	}
}
