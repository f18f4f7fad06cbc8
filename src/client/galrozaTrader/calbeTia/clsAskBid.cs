/*
 * One order-book level: a price and its quantity.
 */
namespace calbeTia
{
	public class ClsAskBid
	{
		public decimal price;
		public decimal quantity;
	}
}
