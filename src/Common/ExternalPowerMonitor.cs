/*
 * Polls a hardware device's power state once a second on the dispatcher thread while enabled and
 * exposes it as a change-notifying IsPowered. Enabling reads the state at once. Any exception from
 * the device counts as unpowered, and if it happens while enabling, monitoring is switched back
 * off so the timer runs only after a successful first read.
 */
using Common.Interfaces.Hardware;
using Seldavex.MvvmTools.Helpers.Implementations;
using System;
using System.Windows.Threading;

namespace Cores.Core.Common
{
    public class ExternalPowerMonitor : PropertyChangeHelper, IExternalPowerMonitor
    {
        public ExternalPowerMonitor(IHardwareDevice device)
        {
            m_device = device;
            // A new DispatcherTimer is stopped; only setting IsEnabled starts it.
            m_dispatcherTimer = new DispatcherTimer {Interval = new TimeSpan(0, 0, 0, 1)};
            m_dispatcherTimer.Tick += DispatcherTimerOnTick;
        }

        private void DispatcherTimerOnTick(object sender, EventArgs eventArgs)
        {
            try
            {
                // A device fault while polling reads as no power but leaves the timer running.
                IsPowered = m_device.IsPowered;
            }
            catch
            {
                IsPowered = false;
            }
        }

        public bool IsPowered
        {
            get { return m_isPowered; }
            private set
            {
                SetProperty(value, ref m_isPowered);
            }
        }

        public bool IsEnabled
        {
            get { return m_isEnabled; }
            set
            {
                // Setting the current value again does nothing and raises no notification.
                if (value == m_isEnabled)
                    return;
                m_isEnabled = value;
                try
                {
                    IsPowered = m_device.IsPowered;
                }
                catch
                {
                    IsPowered = false;
                    // A failed first read cancels enabling, so the timer below stays off.
                    m_isEnabled = false;
                }
                m_dispatcherTimer.IsEnabled = m_isEnabled;
                OnPropertyChanged("IsEnabled");
            }
        }

        private readonly IHardwareDevice m_device;
        private bool m_isPowered;
        private bool m_isEnabled;
        private readonly DispatcherTimer m_dispatcherTimer;
    }
}
