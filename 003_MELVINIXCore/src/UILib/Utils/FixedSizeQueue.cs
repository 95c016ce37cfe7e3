using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace UILib.Utils
{
    /// <summary>
    /// A thread-safe first-in first-out queue that keeps only the most recent items: past the size, the oldest go.
    /// </summary>
    public class FixedSizeQueue<T> : IEnumerable<T>
    {
        private readonly ConcurrentQueue<T> _queue = new ConcurrentQueue<T>();
        private readonly object _lock = new object();
        private readonly int _size;

        public FixedSizeQueue(int size)
        {
            _size = size;
        }

        public void Enqueue(T item)
        {
            lock (_lock)
            {
                _queue.Enqueue(item);
                while (_queue.Count > _size && _queue.TryDequeue(out _))
                {
                }
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return _queue.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
