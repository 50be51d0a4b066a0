/*
 * Creates a fluent binding set for the target, lets the callback declare its bindings, then
 * applies them. The bindings take effect only after the callback returns.
 */
using System;
using MvvmCross.Binding.BindingContext;

namespace Gandalf.Extensions
{
    public static class GNBindingContextOwnerExtensions
    {
		public static void SetupBindingsAndApply<TTarget, TSource>(this TTarget target,
			Action<MvxFluentBindingDescriptionSet<TTarget, TSource>> setupBindings)
			where TTarget : class, IMvxBindingContextOwner
		{
			var bindingSet = target.CreateBindingSet<TTarget, TSource>();
			setupBindings.Invoke(bindingSet);
			bindingSet.Apply();
		}
	}
}
