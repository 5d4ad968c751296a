/*
 * Wraps the base audiometer with a VU meter bound to this instance and routes pulse-filter sound
 * changes through the WPF dispatcher captured at construction. Errors from resuming updates are
 * shown in a message box rather than thrown to the caller.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Cores.AudCore;
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Hardware;
using Common.SuiteTools;
using Cores.Core.Common;

namespace Cores.Core.Aud
{
    public class Audiometer : AudCore.BaseAudiometer, IAudiometer
    {
        public Audiometer(IHardware hardware, IntPtr hWnd) 
            :base(hardware, hWnd)
        {
            VuMeter = new AudVuMeter(hardware.Device, this);
            // Null when no WPF Application exists, which makes sound-change notifications run
            // synchronously on the calling thread instead of being queued.
            m_dispatcher = Application.Current?.Dispatcher;
        }

        protected override void OnPulseFilterSoundChanged(bool soundOn)
        {
            if (m_dispatcher != null)
                m_dispatcher.BeginInvoke(new Action(() => { base.OnPulseFilterSoundChanged(soundOn); }));
            else
            {
                base.OnPulseFilterSoundChanged(soundOn);
            }
        }

        public override void ResumeUpdate(bool doUpdate)
        {
            try
            {
                base.ResumeUpdate(doUpdate);
            }
            catch (Exception ex)
            {
                SuiteProps.ExceptionMessageBox(ex, "Audiometer");
            }
        }

        private readonly Dispatcher m_dispatcher;
    }
}
