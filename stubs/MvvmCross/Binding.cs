// Stands in for MvvmCross 5's value converters (MvvmCross.Platform.Converters), text provider
// (MvvmCross.Localization) and data binding (MvvmCross.Binding, MvvmCross.Binding.BindingContext).
// There is no view to bind here: a binding set binds nothing and Apply does nothing, and
// binding traces go to MvxTrace.
using System;
using System.Globalization;
using MvvmCross.Platform.Platform;

namespace MvvmCross.Platform.Converters
{
    public abstract class MvxValueConverter<TFrom, TTo>
    {
        protected virtual TTo Convert(TFrom value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException(GetType().Name + " does not convert");
    }
}

namespace MvvmCross.Localization
{
    public interface IMvxTextProvider
    {
        string GetText(string namespaceKey, string typeKey, string name);
        string GetText(string namespaceKey, string typeKey, string name, params object[] formatArgs);
    }
}

namespace MvvmCross.Binding
{
    public static class MvxBindingTrace
    {
        public static void Trace(MvxTraceLevel level, string message, params object[] args) => MvxTrace.Trace(level, message, args);
    }
}

namespace MvvmCross.Binding.BindingContext
{
    public interface IMvxBindingContextOwner
    {
    }

    public class MvxFluentBindingDescriptionSet<TOwningTarget, TSource> where TOwningTarget : class, IMvxBindingContextOwner
    {
        public void Apply()
        {
        }
    }

    public static class MvxBindingContextOwnerExtensions
    {
        public static MvxFluentBindingDescriptionSet<TTarget, TSource> CreateBindingSet<TTarget, TSource>(this TTarget target)
            where TTarget : class, IMvxBindingContextOwner
            => new MvxFluentBindingDescriptionSet<TTarget, TSource>();
    }
}
