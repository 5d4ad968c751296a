// Stand-in of the audiometer hardware (a device that can't be had here): a hardware with one device whose
// audiometer keeps the transducers its outputs can take, and whose calibrations live in the library's file storage.
using System.Collections.Generic;
using System.Linq;
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Enums;
using Common.Interfaces.Hardware;
using Cores.Core.Aud;
using Seldavex.MvvmTools.Collections.Interfaces;

namespace Stubs.Hardware
{
    public class StubHardware : IHardware
    {
        public StubHardware(string id, string serial, params OutputType[] outputs)
        {
            Id = id;
            Device = new StubDevice(serial, outputs);
        }

        public string Id { get; }
        public IHardwareDevice Device { get; }
    }

    public class StubDevice : IHardwareDevice
    {
        private readonly object[] m_interfaces;

        public StubDevice(string serial, IEnumerable<OutputType> outputs)
        {
            Serial = serial;
            Outputs = outputs.ToList();
            m_interfaces = new object[] { new StubAudiometer(Outputs), new AudiometerCalibrationFileStorage(serial) };
        }

        public T GetInterface<T>() where T : class => m_interfaces.OfType<T>().FirstOrDefault();
        public IEnumerable<OutputType> Outputs { get; }
        public bool IsPowered { get; set; } = true;
        public string Serial { get; }
        public double LevelLatency { get; set; } = 20;
    }

    public class StubAudiometer : IAudiometer
    {
        private readonly IEnumerable<OutputType> m_outputs;

        public StubAudiometer(IEnumerable<OutputType> outputs)
        {
            m_outputs = outputs;
        }

        public bool NegotiateTransducers(IObservableCollection<ITransducer> transducers)
        {
            var removed = transducers.Where(t => !m_outputs.Any(o => o.CanAssignTransducer(t.Type, t.Flags))).ToList();
            foreach (var transducer in removed)
                transducers.Remove(transducer);
            return removed.Count != 0;
        }
    }
}
