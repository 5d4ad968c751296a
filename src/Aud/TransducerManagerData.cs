/*
 * Holds transducers, adaptations, priority names and narrow-band corrections read from JSON, and
 * folds another instance into this one through Merge. Merge unions the priorities and adaptations.
 * For each incoming transducer, it replaces the entry whose Id matches ignoring case, or otherwise
 * inserts the transducer in Id order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Seldavex.MvvmTools.Collections;
using Seldavex.MvvmTools.Collections.Interfaces;
using Common.Interfaces.Core.Aud;
using Seldavex.MvvmTools.Collections.Extensions;

namespace Cores.Core.Aud
{
    public class TransducerManagerData
    {
        public IList<ICoupler> Couplers { get; set; }

        [JsonProperty(PropertyName = "Priority")]
        protected IList<String> m_priority;

        public IObservableCollection<ITransducer> Transducers { get { return m_transducers; } }
        protected List<Transducer> m_adaptations;
        [JsonProperty]
        public List<Transducer> Adaptations { get { return m_adaptations; } protected set { m_adaptations = value; } }

        protected IDictionary<int, double> m_nbnRETSPLCorrections;
        [JsonProperty]
        public IDictionary<int, double> NarrowBandRETSPLCorrections
        {
            get { return m_nbnRETSPLCorrections; }
            // Copies the assigned map into a SortedList so keys read back ascending; {1000, 250}
            // yields 250 then 1000.
            protected set { m_nbnRETSPLCorrections = new SortedList<int, double>(value); }
        }
        protected ObservableCollection<ITransducer> m_transducers =  new ObservableCollection<ITransducer>();

        internal void Merge(TransducerManagerData data)
        {
            // Union keeps existing order and appends only new distinct items; a null or empty
            // incoming list leaves this one as is.
            if (data.m_priority?.Any() == true) m_priority = m_priority.Union(data.m_priority).ToList();
            if (data.m_adaptations?.Any() == true) m_adaptations = m_adaptations.Union(data.m_adaptations).ToList();
            if (data.m_transducers?.Any() == true)
                foreach (var transducer in data.m_transducers)
                {
                    var i = m_transducers.FindIndex(t => String.Equals(t.Id, transducer.Id, StringComparison.OrdinalIgnoreCase));
                    if (i != -1)
                    {
                        // Replacing in place keeps the position, so Id ordering holds.
                        m_transducers[i] = transducer;
                    }
                    else
                    {
                        m_transducers.AddSorted(transducer, t => t.Id);
                    }
                }
        }
    }
}
