using Common.Interfaces.Core.Common;
using System;

namespace Cores.Core.Common
{
	/// <summary>
	///     Implements the INotifyHardwareChanged interface to pass on events from e.g. a mediator
	/// </summary>
	public class NotifyHardwareChanged : INotifyHardwareChanged
	{
		/// <inheritdoc />
		public event Action<object, HardwareChangedEventArgs> HardwareChanged;

		/// <inheritdoc />
		public void OnHardwareChanged(object sender, HardwareChangedEventArgs args)
		{
			HardwareChanged?.Invoke(sender, args);
		}
	}
}
