using System;

namespace RabbitMQOperator.Communication
{
    /// <summary>
    /// One delivered message; Ack and NAck settle it on the channel it came from.
    /// </summary>
    public class ReceiveMessageArgs : EventArgs
    {
        private readonly Action<bool> _settle;

        public ReceiveMessageArgs(Action<bool> settle)
        {
            _settle = settle;
        }

        public string Message { get; set; }
        public string Operation { get; set; }
        public string ReplyToUrl { get; set; }
        public string TypeId { get; set; }
        public string CorrelationId { get; set; }

        public void Ack()
        {
            _settle(true);
        }

        /// <summary>
        /// The message goes back to its queue.
        /// </summary>
        public void NAck()
        {
            _settle(false);
        }
    }
}
