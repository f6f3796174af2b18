/*
 * Envelope sent through shared memory as JSON, carrying a command id, reply flag, correlation guid
 * and payload.
 */
using System;

namespace ProcessCommunication
{
    [Serializable]
    public class MessageToClient
    {
        public int messageId;
        public bool isCallback;
        public Guid guid;
        public string data;
        [NonSerialized]
        public Action onAnswerCallback;
        public bool shouldWait;
    }
}
