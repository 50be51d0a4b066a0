using System;

namespace Model.Consent {
    /// <summary>
    /// Wrap and holds both consent state and exception thrown while processing maintenance
    /// tasks.
    /// </summary>      
    public class ConsentException : Exception {

        /// <summary>
        /// Set only by the constructor. The private setter is never called here.
        /// </summary>
        private ConsentState state;


        /// <summary>
        /// Instantiates a new consent exception with the corresponding consent state.
        /// </summary>
        /// <param name="type">Type.</param>
        public ConsentException(ConsentState type) : this(type, null) {}

        /// <summary>
        /// Instantiates a new consent exception with the corresponding consent 
        /// state and the message.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="message">Message.</param>
        public ConsentException(ConsentState type, string message) : this(type, message, null) {}

        /// <summary>
        /// Instantiates a new consent exception with the corresponding consent 
        /// state, the message and the inner exception.
        /// </summary>
        /// <param name="type">Type.</param>
        /// <param name="message">Message.</param>
        /// <param name="inner">Inner.</param>
        public ConsentException(ConsentState type, string message, Exception inner) : base(message, inner) {
            // A null message or inner exception is passed straight to the base Exception.
            state = type;
        }

        public ConsentState State {
            get {
                return state;
            }
            private set {
                state = value;
            }
        }
    }
}
