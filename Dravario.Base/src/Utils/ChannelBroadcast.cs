/*
 * Fans each broadcast item out to every subscribed channel writer, under one lock shared by
 * subscribe, unsubscribe and broadcast. A writer that fails to accept an item is dropped and its
 * channel completed with an exception. A full bounded channel or a closed one therefore loses its
 * subscription after one failed write.
 */
using System;
using System.Collections.Generic;
using System.Threading.Channels;


namespace Dravario.Base.Utils
{
    public class ChannelBroadcast<T>
    {
        public ChannelBroadcast() { }

        public void Subscribe(Channel<T> channel) {
            Subscribe(channel.Writer);
        }

        public void Subscribe(ChannelWriter<T> channelWriter) {
            lock (_lock) {
                _clients.Enqueue(channelWriter);
            }
        }

        public void Unsubscribe(Channel<T> channel) {
            Unsubscribe(channel.Writer);
        }

        /// <summary>
        /// Rotates the queue once, re-enqueuing every writer that is not this exact reference. This
        /// keeps the order and removes all duplicate subscriptions of the same writer.
        /// </summary>
        public void Unsubscribe(ChannelWriter<T> channelWriter) {
            lock (_lock)
            {
                var count = _clients.Count;
                for (var i = 0; i < count; ++i)
                {
                    var chan = _clients.Dequeue();
                    if (!ReferenceEquals(chan, channelWriter))
                    {
                        _clients.Enqueue(chan);
                    }
                }
            }
        }

        public void Broadcast(T item)
        {
            lock (_lock)
            {
                BroadcastImpl(item);
            }
        }
        
        /// <summary>
        /// Takes no lock itself; Broadcast wraps it in the lock. Ref-counted items are AddRef'd
        /// once per subscriber, so each channel owns its own reference and the caller keeps the
        /// original. A copy that could not be written is disposed here.
        /// </summary>
        public void BroadcastImpl(T item)
        {
            var itemrc = item as IRefCountedDisposable<T>;

            var count = _clients.Count;
            for (var i = 0; i < count; ++i)
            {
                var chan = _clients.Dequeue();
                var success = false;
                T itemcp = default(T);

                if (itemrc != null) {
                    itemcp = itemrc.AddRef();
                    try { success = chan.TryWrite(itemcp); }
                    catch { }
                }
                else {
                    try { success = chan.TryWrite(item); }
                    catch { }
                }

                if (success) {
                    _clients.Enqueue(chan);
                }
                else {
                    if (itemrc != null) (itemcp as IDisposable)?.Dispose();
                    try { chan.Complete(new Exception("Broadcast")); }
                    catch { }
                }
            }
        }

        object _lock = new object();
        Queue<ChannelWriter<T>> _clients = new Queue<ChannelWriter<T>>();
    }
}
