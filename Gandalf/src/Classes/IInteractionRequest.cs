using System;
using System.Runtime.CompilerServices;

namespace Gandalf.Classes
{
    /// <summary>
    /// Interface for interaction request.
    /// Use the interface is you don't the function specific overloads, otherwise use the interface that returns value.
    /// It can used to communicate the UI, without exposing UI code to PCL code.
    /// </summary>
    public interface IInteractionRequest
    {
        /// <summary>
        /// Occurs when invoke function has been called.
        /// </summary>
        event EventHandler Raised;
    }

}
