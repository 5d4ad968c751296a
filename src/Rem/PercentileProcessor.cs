/*
 * Keeps, for up to two ear slots, a running distribution of per-frequency levels and reads
 * percentiles from it. Process adds each frame's probe levels, and reference levels when
 * ProcessInput is set, to one list per frequency kept sorted by level, and drops entries older
 * than ProcessTime. GetPercentiles walks each sorted list once to pick the entry for each
 * requested percentage and attaches the long-term averages stored by ProcessLtas. Reset clears
 * slots and restarts the shared clock once every slot is empty, so stored times stay relative to
 * one start.
 */
using System.Collections.Generic;
using Common.Data.Helpers.Calc;
using Common.Data.Rem.Percentile;
using Common.Interfaces.Core.Common;
using Common.Interfaces.Enums;
using System;
using System.Collections.Specialized;
using System.Linq;

namespace Cores.Core.Rem
{
	public class PercentileProcessor
    {
		/// <summary>
		/// One slot per ear index 0 and 1; a slot stays null unless Create included that ear, and
		/// GetData then falls back to slot 0.
		/// </summary>
		readonly PercentileData[] m_data = new PercentileData[2];
        IList<int> m_percentages;
        /// <summary>
        /// Set after the first Create, so later calls leave the slots as they are even for a
        /// different earside.
        /// </summary>
        bool m_isCreated;
		bool m_isActive;

		public PercentileProcessor()
        {
			// No percentages and no slots yet; setting IsActive to true creates both slots.
			m_isActive = false;
        }

		public PercentileProcessor(IList<int> percentages, Earside earside = Earside.All, bool isActive = true)
        {
			m_percentages = percentages;
			m_isActive = isActive;

			Create(earside);
        }

		public TimeSpan? ProcessTime { get; set; }
		public bool ProcessInput { get; set; }

        void Create(Earside earside = Earside.All)
        {
            if (m_isCreated)
            {
                return;
            }

            for (int i = 0; i < 2; i++)
            {
                // Only ears included by earside get a slot, and an existing slot is kept.
                if (earside.Includes(i) && m_data[i] == null)
                {
                    m_data[i] = new PercentileData();
                }
            }

            m_isCreated = true;
        }

        public IList<int> Percentages
        {
            get => m_percentages;
            set
            {
                m_percentages = value;
                // Changing the percentages discards the stored samples of every slot.
                Reset(Earside.All);
            }
        }

        public bool IsActive
        {
            get => m_isActive;
            set
            {
                if (value != m_isActive)
                {
                    m_isActive = value;
                    // Slots are created on first activation when the parameterless constructor was
                    // used; toggling in either direction clears stored data.
                    if (m_isActive && !m_isCreated)
                    {
                        Create();
                    }
                    Reset(Earside.All);
                }
            }  
        }

        void OnPercentileSettingsChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
	        if (m_percentages == null)
	        {
		        Reset(Earside.All);
	        }
        }

        public void Reset(Earside earside = Earside.All)
        {
            for (int i = 0; i < 2; i++)
            {
                if (earside.Includes(i) && m_data[i] != null)
                {
                    m_data[i].Reset();
                }
            }
            // The clock restarts only when no slot holds samples, so resetting one ear keeps the
            // other ear's timestamps consistent.
            if (m_data.All(d => d == null || d.Count == 0))
            {
                m_startTime = DateTime.Now;
            }
        }

		/// <summary>
		/// Yields nodes rather than values so Insert can add before the node it finds.
		/// </summary>
		static IEnumerable<LinkedListNode<(float, float)>> ListNodes(LinkedList<(float, float)> list)
		{
            LinkedListNode<(float, float)> node = list.First;
            while (node != null)
            {
	            yield return node;
	            node = node.Next;
            }
		}

		/// <summary>
		/// Removes every entry whose time (Item1, milliseconds since the start) is before trimTime;
		/// next is read first because Remove detaches n from the list.
		/// </summary>
		void TrimTime(LinkedList<(float, float)> list, double trimTime)
        {
	        LinkedListNode<(float, float)> next;
	        for (var n = list.First; n != null; n = next)
	        {
		        next = n.Next;
		        if (n.Value.Item1 < trimTime)
		        {
			        list.Remove(n);
		        }
	        }
        }

		/// <summary>
		/// Keeps the list ascending by level (Item2): the new entry goes before the first node with
		/// an equal or higher level, or last when none exists. For levels 10, 20, 30 and a new 20
		/// the list becomes 10, 20 (new), 20, 30. Time and level are narrowed to float.
		/// </summary>
		static void Insert(LinkedList<(float, float)> list, double time, double value)
        {
			var node = ListNodes(list).FirstOrDefault(n => n.Value.Item2 >= value);
            if (node == null)
            {
	            list.AddLast(((float)time, (float)value));
	            return;
            }
            list.AddBefore(node, ((float)time, (float)value));
        }

        private DateTime m_startTime;

        /// <summary>
        /// Moves the cursor forward until its index reaches atIndex and returns that level; cursor
        /// and index persist through ref, so successive percentiles share one pass over the list in
        /// the order given.
        /// </summary>
        static double GetValue(ref LinkedListNode<(float, float)> fromNode, ref int fromIndex, int atIndex)
        {
	        while (fromIndex < atIndex)
	        {
		        fromNode = fromNode.Next;
		        fromIndex++;
	        }

            return fromNode.Value.Item2;
        }

		PercentileData GetData(Earside earside) => m_data[earside.Index()] ?? m_data[0];

		public void Process(Earside earside, ProbePoint[] points)
        {
            // Frames are ignored while inactive or without percentages.
            if (!m_isActive || m_percentages == null)
            {
                return;
            }

            var data = GetData(earside);

			// A change in the number of points, or missing input lists while ProcessInput is on,
			// rebuilds the slot: all history is dropped, one empty list is made per point, and the
			// frequencies are taken from this frame.
			if (data.Outputs.Count != points.Length || (ProcessInput && data.Inputs.Count != points.Length))
            {
                Reset(earside);
	            for (int i = 0; i < points.Length; i++)
	            {
		            data.Outputs.Add(new LinkedList<(float, float)>());
		            if (ProcessInput)
		            {
			            data.Inputs.Add(new LinkedList<(float, float)>());
		            }
	            }
                data.Frequencies = points.Select(p => p.Frequency).ToArray();
            }

            var time = DateTime.Now - m_startTime;
			if (ProcessTime != null)
            {
				// Example: ProcessTime 10 s with 12 s elapsed gives a cutoff of 2000 ms, so
				// entries from the first 2 s are removed.
				TimeSpan timeDiff = time - ProcessTime.Value;
	            if (timeDiff > TimeSpan.Zero)
	            {
		            for (int i = 0; i < points.Length; i++)
		            {
			            TrimTime(data.Outputs[i], timeDiff.TotalMilliseconds);
			            if (ProcessInput)
			            {
				            TrimTime(data.Inputs[i], timeDiff.TotalMilliseconds);
			            }
		            }
	            }
            }

            // Each list gets exactly one entry per call, so all output lists of a slot hold the
            // same count.
            for (int i = 0; i < points.Length; i++)
            {
                Insert(data.Outputs[i], time.TotalMilliseconds, points[i].Probe);
				if (ProcessInput)
                {
                    Insert(data.Inputs[i], time.TotalMilliseconds, points[i].Reference);
                }
            }
        }

        public void ProcessLtas(Earside earside, ProbePoint[] points)
        {
	        if (!m_isActive || m_percentages == null)
	        {
		        return;
	        }

	        var data = GetData(earside);
	        // Stored as given; GetPercentiles uses it only when its length matches the stored
	        // frequencies.
	        data.Averages = points;
        }

        /// <summary>
        /// Fills points with one entry per stored frequency and returns false while the slot has no
        /// samples. The caller's array is reused when its length matches, otherwise replaced.
        /// </summary>
        public bool GetPercentiles(Earside earside, ref PercentileDataPoint[] points)
        {
	        var data = GetData(earside);

	        if (data.Count == 0)
	        {
		        return false;
	        }

            if (points == null || points.Length != data.Frequencies.Length)
            {
	            points = new PercentileDataPoint[data.Frequencies.Length];
            }

            for (int i = 0; i < data.Frequencies.Length; i++)
            {
                points[i] = new PercentileDataPoint
                {
                    Frequency = data.Frequencies[i],
                    Percentages = Percentages.ToArray(),
                };

                if (data.Averages != null && data.Averages.Length == data.Frequencies.Length)
                {
                    points[i].OutputLtas = data.Averages[i].Output;
                    if (ProcessInput)
                    {
                        points[i].InputLtas = data.Averages[i].Input;
                    }
                }

                var count = points[i].Percentages.Length;
                points[i].OutputPercentiles = new double[count];
                if (ProcessInput)
                {
                    points[i].InputPercentiles = new double[count];
                }

                LinkedListNode<(float, float)> inputNode = ProcessInput ? data.Inputs[i].First : null;
                LinkedListNode<(float, float)> outputNode = data.Outputs[i].First;

                var inputIndex = 0;
                var outputIndex = 0;
                var j = 0;

                // Each percentage maps to an index in the sorted list, capped at the last entry:
                // with 50 samples, 90 gives (int)(0.9 * 50) = 45 and 100 gives min(50, 49) = 49.
                foreach (var p in Percentages.Select(n => Math.Min((int)((n / 100d) * data.Count), data.Count - 1)))
                {
                    points[i].OutputPercentiles[j] = GetValue(ref outputNode, ref outputIndex, p);
                    if (ProcessInput)
                    {
                        points[i].InputPercentiles[j] = GetValue(ref inputNode, ref inputIndex, p);
                    }
                    j++;
                }
            }

            return true;
        }

		public PercentileDataPoint[] GetPercentiles(Earside earside)
        {
	        if (!m_isActive)
	        {
		        return null;
	        }

            var data = GetData(earside);
            // Returns null when no frame has set the frequencies or no samples are stored.
            if (data?.Frequencies == null || data.Frequencies.Length == 0)
            {
	            return null;
            }

            var points = new PercentileDataPoint[data.Frequencies.Length];

	        if (!GetPercentiles(earside, ref points))
	        {
		        return null;
	        }

            return points;
        }
    }

	/// <summary>
	/// Per-ear store: one sorted list of (time, level) per frequency for outputs and, when inputs
	/// are processed, for inputs.
	/// </summary>
	class PercentileData
    {
		internal readonly List<LinkedList<(float, float)>> Inputs = new List<LinkedList<(float, float)>>();
		internal readonly List<LinkedList<(float, float)>> Outputs = new List<LinkedList<(float, float)>>();
		/// <summary>
		/// Sample count from the first output list; Process adds to and trims all lists with the
		/// same time, so it stands for every list.
		/// </summary>
		internal int Count => Outputs.FirstOrDefault()?.Count ?? 0;
		internal int[] Frequencies;
		internal ProbePoint[] Averages;

		/// <summary>
		/// Empties lists, frequencies and averages, so the next Process call rebuilds them from its
		/// points.
		/// </summary>
		internal void Reset()
        {
            Inputs.Clear();
            Outputs.Clear();
            Frequencies = null;
            Averages = null;
        }
    }
}
