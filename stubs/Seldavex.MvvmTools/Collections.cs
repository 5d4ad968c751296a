// Stand-in for Seldavex.MvvmTools' observable collections (outside toolkit).
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using Seldavex.MvvmTools.Collections.Interfaces;

namespace Seldavex.MvvmTools.Collections.Interfaces
{
    public interface IObservableCollection<T> : IList<T>, INotifyCollectionChanged
    {
    }
}

namespace Seldavex.MvvmTools.Collections
{
    public class ObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>, IObservableCollection<T>
    {
        private bool m_suppress;

        public ObservableCollection()
        {
        }

        public ObservableCollection(IEnumerable<T> items) : base(items)
        {
        }

        /// <summary>Holds back CollectionChanged while suppressed; on release, notify raises one Reset.</summary>
        public void SuppressNotifications(bool suppress, bool notify)
        {
            m_suppress = suppress;
            if (!suppress && notify)
                OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (!m_suppress)
                base.OnCollectionChanged(e);
        }
    }

    /// <summary>A dictionary that tells of its changes, and of property changes of its values.</summary>
    public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, INotifyCollectionChanged
    {
        private readonly Dictionary<TKey, TValue> m_items = new Dictionary<TKey, TValue>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler ElementPropertyChanged;

        public TValue this[TKey key]
        {
            get => m_items[key];
            set
            {
                var replaced = m_items.TryGetValue(key, out var old);
                if (replaced && Equals(old, value))
                    return;
                Unwatch(replaced ? old : default);
                m_items[key] = value;
                Watch(value);
                CollectionChanged?.Invoke(this, replaced
                    ? new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, new KeyValuePair<TKey, TValue>(key, value), new KeyValuePair<TKey, TValue>(key, old))
                    : new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value)));
            }
        }

        public void Add(TKey key, TValue value)
        {
            if (m_items.ContainsKey(key))
                throw new System.ArgumentException("Key already exists", nameof(key));
            this[key] = value;
        }

        public bool Remove(TKey key)
        {
            if (!m_items.TryGetValue(key, out var old))
                return false;
            m_items.Remove(key);
            Unwatch(old);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new KeyValuePair<TKey, TValue>(key, old)));
            return true;
        }

        public void Clear()
        {
            foreach (var value in m_items.Values)
                Unwatch(value);
            m_items.Clear();
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        private void Watch(TValue value)
        {
            if (value is INotifyPropertyChanged n)
                n.PropertyChanged += OnElementPropertyChanged;
        }

        private void Unwatch(TValue value)
        {
            if (value is INotifyPropertyChanged n)
                n.PropertyChanged -= OnElementPropertyChanged;
        }

        private void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ElementPropertyChanged?.Invoke(sender, e);
        }

        public ICollection<TKey> Keys => m_items.Keys;
        public ICollection<TValue> Values => m_items.Values;
        public int Count => m_items.Count;
        public bool IsReadOnly => false;
        public bool ContainsKey(TKey key) => m_items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => m_items.TryGetValue(key, out value);
        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
        public bool Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)m_items).Contains(item);
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int index) => ((ICollection<KeyValuePair<TKey, TValue>>)m_items).CopyTo(array, index);
        public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => m_items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
