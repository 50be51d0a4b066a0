using System;
using System.Collections.Generic;

namespace Common.ErrorHandling
{
    public enum MessageLevel
    {
        Information,
        Warn,
        Error,
        Fatal
    }

    /// <summary>
    /// The part of the app a message comes from; parts can be combined.
    /// </summary>
    [Flags]
    public enum LogSource
    {
        LogManager = 1,
        BLEDevice = 2,
        Cloud = 4,
        File = 8,
        GandalfApp = 16,
        HearingModelConnectionManager = 32,
        AppropriateForReporting = 64
    }

    /// <summary>
    /// Shows a message to the user with the answers he can give.
    /// </summary>
    public interface IMessagePresenter
    {
        void PresentMessage(MessageLevel level, string title, string message, IEnumerable<IResponseOption> responseOptions);
    }

    /// <summary>
    /// One answer to a presented message, and what choosing it does.
    /// </summary>
    public interface IResponseOption
    {
        string Title { get; }
        bool IsDefault { get; }
        void Choose();
    }

    public static class ResponseOptions
    {
        public static IResponseOption CreateOKResponseOption(Action onChosen, bool isDefault)
        {
            return new ResponseOption("OK", onChosen, isDefault);
        }

        private class ResponseOption : IResponseOption
        {
            private readonly Action onChosen;

            public ResponseOption(string title, Action onChosen, bool isDefault)
            {
                Title = title;
                IsDefault = isDefault;
                this.onChosen = onChosen;
            }

            public string Title { get; private set; }

            public bool IsDefault { get; private set; }

            public void Choose()
            {
                onChosen?.Invoke();
            }
        }
    }
}
