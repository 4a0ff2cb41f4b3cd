using System;
using System.Collections.Generic;
using System.Linq;
using OBRIVIA.Updater.Models;

namespace OBRIVIA.Updater.Tracking
{
    /// <summary>
    /// A thread-safe queue for storing <see cref="StatusMessage"/> instances to be consumed by async senders.
    /// </summary>
    public class StatusMessageQueue
	{
        /// <summary>
        /// Inner queue
        /// </summary>
        private readonly Queue<StatusMessage> _messages = new();

        /// <summary>
        /// Objecto to allow concurrency
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// Enqueue a new status message
        /// </summary>
        /// <param name="title"></param>
        /// <param name="text"></param>
        public void Push(string title, string text)
        {
            lock (_lock)
            {
                // Timestamp is local time at push, not at delivery.
                _messages.Enqueue(new StatusMessage { Title = title, Text = text, Timestamp = DateTime.Now });
            }
        }

        /// <summary>
        /// Gets all the messages in the queue
        /// </summary>
        /// <returns></returns>
        public List<StatusMessage> ConsumeAll()
        {
            lock (_lock)
            {
                // Copy and clear share one lock, so a concurrent Push cannot land between them and
                // be lost. The list keeps enqueue order and is empty, not null, when nothing is
                // queued.
                var consumed = _messages.ToList();
                _messages.Clear();
                return consumed;
            }
        }

        /// <summary>
        /// Verifies if any message is pending to deliver
        /// </summary>
        public bool HasMessages()
        {
            lock (_lock)
            {
                // The result can be stale once the lock is released.
                return _messages.Count > 0;
            }
        }
    }
}
