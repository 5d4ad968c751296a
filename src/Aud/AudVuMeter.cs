/*
 * Reports VU meter levels for the audiometer, overriding level translation so both USB inputs read
 * the audiometer's USB RMS for that ear instead of the supplied level.
 */
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;
using Cores.Core.Common;

namespace Cores.Core.Aud
{
    public class AudVuMeter : Common.VuMeter
    {
        public AudVuMeter(IHardwareDevice device, Audiometer audiometer) 
            : base(device)
        {
            m_audiometer = audiometer;
        }

        protected override double TranslateLevel(InputType inputType, double level)
        {
            switch (inputType)
            {
                case InputType.UsbLeft:
                    return m_audiometer.GetUsbRms(Earside.Left);
                case InputType.UsbRight:
                    return m_audiometer.GetUsbRms(Earside.Right);
            }
            // Every other input returns the level it was given, unchanged.
            return level;
        }

        private readonly Audiometer m_audiometer;

    }
}
