/*
 * Holds one queue pairing: the receive and response queue names, a concurrency count and a queue
 * type, with value equality and a copy method. Equals compares the names and QueueType
 * case-insensitively under the current culture, and compares Concurrency exactly.
 */
using System;

namespace SharedModels.ConfigEntities
{
    public class RabbitMQQueue : IEquatable<object>
    {
        private string rabbitMQReceiveQueue;
        private string rabbitMQResponseQueue;
        private UInt16 concurrency;

        public string RabbitMQReceiveQueue { get { return rabbitMQReceiveQueue; } set { rabbitMQReceiveQueue = value; } }

        public override int GetHashCode()
        {
            // The hash combines the two names and Concurrency, ignoring case as Equals does.
            // QueueType is not part of it.
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(rabbitMQReceiveQueue + rabbitMQResponseQueue + Concurrency.ToString());
        }

        public string RabbitMQResponseQueue { get { return rabbitMQResponseQueue; } set { rabbitMQResponseQueue = value; } }


        public UInt16 Concurrency { get { return concurrency; } set { concurrency = value; } }
        public string QueueType { get; set; }


        /// <summary>
        /// A field that is null on both sides counts as equal, because string.Equals treats two
        /// nulls so. The first differing field returns false at once.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;

            if (object.ReferenceEquals(this, obj)) return true;

            RabbitMQQueue rabbitMQQueue = obj as RabbitMQQueue;

            if (rabbitMQQueue == null) return false;

            if (!string.Equals(this.rabbitMQReceiveQueue, rabbitMQQueue.rabbitMQReceiveQueue, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            if (!string.Equals(this.rabbitMQResponseQueue, rabbitMQQueue.rabbitMQResponseQueue, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            if (this.Concurrency != rabbitMQQueue.Concurrency)
            {
                return false;
            }

            if (!string.Equals(this.QueueType, rabbitMQQueue.QueueType, StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// For names a and b, concurrency 2 and type quorum, the result is RabbitMQReceiveQueue =
        /// a;RabbitMQResponseQueue = b;Concurrency = 2;QueueType = quorum. Null fields are left
        /// empty.
        /// </summary>
        public override string ToString()
        {
            return "RabbitMQReceiveQueue = " + rabbitMQReceiveQueue +
                   ";RabbitMQResponseQueue = " + this.RabbitMQResponseQueue +
                   string.Format(";{0} = {1}", nameof(this.Concurrency), this.Concurrency) +
                   ";QueueType = " + this.QueueType;
        }

        /// <summary>
        /// Copies all four values into a new instance. The copy is Equal to the source and shares
        /// only immutable strings with it.
        /// </summary>
        public RabbitMQQueue Copy()
        {
            return new RabbitMQQueue
            {
                RabbitMQReceiveQueue = this.RabbitMQReceiveQueue,
                RabbitMQResponseQueue = this.RabbitMQResponseQueue,
                Concurrency = this.Concurrency,
                QueueType = this.QueueType,
            };
        }
    }
}
