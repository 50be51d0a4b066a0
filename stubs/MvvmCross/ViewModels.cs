// Stands in for MvvmCross 5's MvvmCross.Core.ViewModels, MvvmCross.Core.Views and
// MvvmCross.Core.Navigation: view models with change notification and their lifecycle, and
// navigation through the view dispatcher that the host supplies. ShowViewModel, ChangePresentation
// and Close hand a request or a presentation hint to MvxSingleton<IMvxMainThreadDispatcher>.Instance
// when that is also an IMvxViewDispatcher, and do nothing (returning false) otherwise. The view (the
// host) builds the view model of a request with MvxViewModelLoader.LoadViewModel: constructed through
// the IoC, InitFromBundle (which calls every public Init method with the request's parameters), Start.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using MvvmCross.Core.Views;
using MvvmCross.Platform;
using MvvmCross.Platform.Core;
using MvvmCross.Platform.Platform;

namespace MvvmCross.Core.ViewModels
{
    public interface IMvxBundle
    {
        IDictionary<string, string> Data { get; }
    }

    public class MvxBundle : IMvxBundle
    {
        public MvxBundle(IDictionary<string, string> data = null)
        {
            Data = data ?? new Dictionary<string, string>();
        }

        public IDictionary<string, string> Data { get; }
    }

    public class MvxRequestedBy
    {
    }

    public abstract class MvxPresentationHint
    {
    }

    public class MvxClosePresentationHint : MvxPresentationHint
    {
        public MvxClosePresentationHint(IMvxViewModel viewModelToClose)
        {
            ViewModelToClose = viewModelToClose;
        }

        public IMvxViewModel ViewModelToClose { get; }
    }

    public class MvxViewModelRequest
    {
        public MvxViewModelRequest(Type viewModelType, IMvxBundle parameterBundle, IMvxBundle presentationBundle, MvxRequestedBy requestedBy)
        {
            ViewModelType = viewModelType;
            ParameterValues = parameterBundle?.Data ?? new Dictionary<string, string>();
        }

        public Type ViewModelType { get; }
        public IDictionary<string, string> ParameterValues { get; }
    }

    public interface IMvxViewModel
    {
        /// <summary>Hands the navigation parameters to the view model (see MvxViewModel).</summary>
        void Init(IMvxBundle parameters);
        void Start();
    }

    public interface IMvxAppStart
    {
        void Start(object hint = null);
    }

    public abstract class MvxApplication
    {
        public virtual void Initialize()
        {
        }
    }

    public static class MvxViewModelLoader
    {
        /// <summary>Builds, initialises and starts the view model that a request asks for.</summary>
        public static IMvxViewModel LoadViewModel(MvxViewModelRequest request)
        {
            var viewModel = (IMvxViewModel)Mvx.IocConstruct(request.ViewModelType);
            viewModel.Init(new MvxBundle(request.ParameterValues));
            viewModel.Start();
            return viewModel;
        }
    }

    /// <summary>Property change notification and navigation.</summary>
    public abstract class MvxNavigatingObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged([CallerMemberName] string whichProperty = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(whichProperty));
        }

        public void RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            var body = property.Body is UnaryExpression unary ? unary.Operand : property.Body;
            RaisePropertyChanged(((MemberExpression)body).Member.Name);
        }

        /// <summary>An empty property name tells listeners that every property may have changed.</summary>
        public void RaiseAllPropertiesChanged() => RaisePropertyChanged(string.Empty);

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(storage, value))
                return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        private static IMvxViewDispatcher ViewDispatcher => MvxSingleton<IMvxMainThreadDispatcher>.Instance as IMvxViewDispatcher;

        /// <summary>A parameter object that is an IMvxBundle is passed as it is; any other becomes its simple properties.</summary>
        protected bool ShowViewModel<TViewModel>(object parameterValuesObject = null, IMvxBundle presentationBundle = null, MvxRequestedBy requestedBy = null)
            where TViewModel : IMvxViewModel
            => ShowViewModel(typeof(TViewModel), parameterValuesObject, presentationBundle, requestedBy);

        protected bool ShowViewModel(Type viewModelType, object parameterValuesObject = null, IMvxBundle presentationBundle = null, MvxRequestedBy requestedBy = null)
        {
            var dispatcher = ViewDispatcher;
            if (dispatcher == null)
                return false;
            var parameters = parameterValuesObject as IMvxBundle ?? new MvxBundle(parameterValuesObject.ToSimplePropertyDictionary());
            return dispatcher.ShowViewModel(new MvxViewModelRequest(viewModelType, parameters, presentationBundle, requestedBy));
        }

        protected bool ChangePresentation(MvxPresentationHint hint)
        {
            var dispatcher = ViewDispatcher;
            return dispatcher != null && dispatcher.ChangePresentation(hint);
        }

        protected bool Close(IMvxViewModel viewModel) => ChangePresentation(new MvxClosePresentationHint(viewModel));
    }

    public abstract class MvxViewModel : MvxNavigatingObject, IMvxViewModel
    {
        public virtual void Start()
        {
        }

        void IMvxViewModel.Init(IMvxBundle parameters) => InitFromBundle(parameters ?? new MvxBundle());

        /// <summary>
        /// Calls each public Init method. An Init with one parameter of a class type gets a new
        /// object of that type whose settable properties are filled from the parameters by name;
        /// otherwise each parameter is filled by name (case ignored), a single parameter takes the
        /// value of a NavigationParameter whatever its name, and a missing one takes its default.
        /// </summary>
        protected virtual void InitFromBundle(IMvxBundle parameters)
        {
            foreach (var method in GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).Where(m => m.Name == "Init" && !m.IsGenericMethodDefinition))
            {
                var args = InitArguments(method.GetParameters(), parameters.Data);
                Mvx.Invoke(() => method.Invoke(this, args));
            }
        }

        private static object[] InitArguments(ParameterInfo[] parameters, IDictionary<string, string> data)
        {
            if (parameters.Length == 1 && !MvxSimpleValue.IsSimple(parameters[0].ParameterType))
            {
                var type = parameters[0].ParameterType;
                var argument = Activator.CreateInstance(type);
                foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite && MvxSimpleValue.IsSimple(p.PropertyType)))
                {
                    string text;
                    if (TryGetValue(data, property.Name, out text))
                        property.SetValue(argument, MvxSimpleValue.ConvertTo(text, property.PropertyType));
                }
                return new[] { argument };
            }
            return parameters.Select(p =>
            {
                string text;
                if (TryGetValue(data, p.Name, out text) || (parameters.Length == 1 && data.Count == 1 && data.TryGetValue(nameof(Navigation.NavigationParameter<object>.Value), out text)))
                    return MvxSimpleValue.ConvertTo(text, p.ParameterType);
                return p.HasDefaultValue ? p.DefaultValue : MvxSimpleValue.ConvertTo(null, p.ParameterType);
            }).ToArray();
        }

        private static bool TryGetValue(IDictionary<string, string> data, string name, out string value)
        {
            var key = data.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            value = key == null ? null : data[key];
            return key != null;
        }
    }
}

namespace MvvmCross.Core.Views
{
    using MvvmCross.Core.ViewModels;

    /// <summary>Implemented by the view (the host) together with IMvxMainThreadDispatcher.</summary>
    public interface IMvxViewDispatcher : IMvxMainThreadDispatcher
    {
        bool ShowViewModel(MvxViewModelRequest request);
        bool ChangePresentation(MvxPresentationHint hint);
    }
}

namespace MvvmCross.Core.Navigation
{
    /// <summary>A single navigation value; a view model's one-parameter Init receives it whatever the parameter's name.</summary>
    public class NavigationParameter<T>
    {
        public NavigationParameter(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
