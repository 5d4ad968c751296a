/*
 * Holds an immutable pairing of output type, transducer and ear side. The copy constructor can
 * replace only the ear side, and Clone uses it to keep the same side; the transducer reference is
 * shared rather than duplicated.
 */
using System;
using Common.Interfaces.Enums;
using Common.Interfaces.Core.Aud;

namespace Cores.Core.Aud
{
    public class OutputChannel : IOutputChannel, ICloneable
    {
        public OutputChannel(OutputType outputType,ITransducer transducer, Earside earside)
        {
            Earside = earside;
            OutputType = outputType;
            Transducer = transducer;
        }

        public OutputChannel(IOutputChannel outputChannel, Earside? earside = null)
        {
            // A null ear side means keep the source channel's side.
            Earside = earside ?? outputChannel.Earside;
            OutputType = outputChannel.OutputType;
            Transducer = outputChannel.Transducer;
        }

        public Earside Earside { get; }
        public OutputType OutputType { get; }
        public ITransducer Transducer { get; }

        public object Clone()
        {
            return new OutputChannel(this);
        }
    }
}
