/*
 * Attribute that marks a message class as server-bound by passing MessageDirection.ToServer to its
 * base.
 */
using Melvezo;
using System;

namespace SSE {
    [AttributeUsage(AttributeTargets.Class)]
    public class ToServer : Melvezo.SSEMessageAttribute {
        public ToServer()
            : base(MessageDirection.ToServer) {
        }
    }
}
