/*
 * Lets code request an interaction from whoever handles Raised. Raise wraps the context with a
 * callback already bound to it. Without subscribers nothing is raised and the callback never runs.
 */
using System;

namespace Gandalf.Classes
{
   public class InteractionRequestedEventArgs : EventArgs
   {
      public InteractionRequestedEventArgs(object context, Action callback)
      {
         this.Context = context;
         this.Callback = callback;
      }

      public Action Callback
      {
         get;
         private set;
      }

      public object Context
      {
         get;
         private set;
      }
   }

   public class InteractionRequest<T>: IInteractionRequest
   {
      public event EventHandler Raised;

      public void Raise(T context, Action<T> callback)
      {
         // Copying the event to a local means a subscriber removed between the null check and the
         // call cannot cause a null invocation.
         var handler = Raised;
         if (handler != null)
         {
            // The lambda captures context, so a handler calls Callback with no arguments and the
            // original callback still gets the context.
            handler(this, new InteractionRequestedEventArgs(context, () => callback(context)));
         }
      }
   }
}
