/*
 * Maps output types to transducers in an observable dictionary. It raises a PropertyChanged event
 * for OutputMap when an entry is added, removed or replaced, or when a stored transducer raises
 * its own property change. Saving to and loading from bytes or files goes through JsonTools with
 * the same two converters, so enums are stored as names and transducers pass through the id
 * converter.
 */
using Common.Interfaces.Core.Aud;
using Common.Interfaces.Enums;
using Common.Interfaces.JsonConverters;
using Common.SuiteTools;
using Seldavex.MvvmTools.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Cores.Core.Aud
{
    public class TransducerOutputMap : ITransducerOutputMap, INotifyPropertyChanged
    {
        /// <summary>
        /// OutputMap hands out this same instance, so edits made through the property still raise
        /// notifications.
        /// </summary>
        private readonly ObservableDictionary<OutputType, ITransducer> m_map = new ObservableDictionary<OutputType, ITransducer>();

        public TransducerOutputMap(IDictionary<OutputType, ITransducer> map)
        {
            // A null map leaves the dictionary empty. Entries are copied before the handlers are
            // attached, so the initial fill raises no notification.
            if (map != null)
            {
                foreach (var key in map.Keys)
                    m_map[key] = map[key];
            }
            m_map.CollectionChanged += (sender, e) => OnPropertyChanged(nameof(OutputMap));
            m_map.ElementPropertyChanged += (sender, e) => OnPropertyChanged(nameof(OutputMap));
        }
        public TransducerOutputMap()
        {
            m_map.CollectionChanged += (sender, e) => OnPropertyChanged(nameof(OutputMap));
            m_map.ElementPropertyChanged += (sender, e) => OnPropertyChanged(nameof(OutputMap));
        }
        public IDictionary<OutputType, ITransducer> OutputMap => m_map;


        public byte[] ToBinary()
        {
            // Returns null instead of data when JsonTools reports that the save failed.
            return JsonTools.Save(this, out byte[] data, new StringEnumConverter(), new TransducerIdConverter()) ? data : null;
        }

        public bool FromBinary(byte[] data)
        {
            return JsonTools.Load(this, data, new StringEnumConverter(), new TransducerIdConverter());
        }

        public void Export(string path)
        {
            JsonTools.Save(this, path, true, new StringEnumConverter(), new TransducerIdConverter());
        }

        public bool Import(string path)
        {
            // Returns false if the load fails. The same converters as Export must be used, so that
            // a file it writes can be read back.
            return JsonTools.Load(this, path, true, new StringEnumConverter(), new TransducerIdConverter());
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName]string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
