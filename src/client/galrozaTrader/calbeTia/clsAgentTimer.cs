/*
 * On each elapsed event of the timer, awaits the agent's IncTimeout.
 */
using System.Timers;

namespace calbeTia
{
	public partial class ClsAgent
	{
		protected Timer _timer;
		private async void t_Tick (object sender, ElapsedEventArgs e)
		{
			await IncTimeout();
		}
	}
}
