/*
 * Shows messages and exceptions through a presenter and then passes them on to logging methods.
 * PresentException turns any level other than Warn, Error or Fatal into Warn and fills in a
 * default title, message and OK option. It presents through PresentMessage and then logs the
 * original exception; if presenting throws, that failure is logged first. PresentMessage uses the
 * caller's presenter or the one given at construction, which falls back to a do-nothing singleton
 * when null.
 */
using System;
using System.Collections.Generic;

namespace Common.ErrorHandling
{
    /// <summary>
    /// encapsulates logging and display of messages
    /// </summary>
    public class LogManager : IManager
    {
        /// <summary>
        /// default message presenter that displays messages/errors
        /// </summary>
        private readonly IMessagePresenter defaultPresenter;

        private bool verbose = false;

        public LogManager(IMessagePresenter defaultPresenter)
        {
            // Substituting the no-op singleton for null lets PresentMessage call the presenter
            // without a null check.
            this.defaultPresenter = defaultPresenter ?? EmptyPresenter.Instance;
        }

        #region IManager Members

        public void PresentException(Exception ex, MessageLevel level, LogSource source, string title = null, string message = null, IEnumerable<IResponseOption> responseOptions = null, IMessagePresenter presenter = null)
        {
            MessageLevel messageLevel = level;
            // For example, an informational level is raised to Warn, and that raised level is used
            // for both presenting and logging.
            if (!(level == MessageLevel.Warn || level == MessageLevel.Error || level == MessageLevel.Fatal))
            {
                messageLevel = MessageLevel.Warn;
            }

            try
            {
                // The defaults are the title "Error", the exception's own message, and a single OK
                // response option.
                PresentMessage(messageLevel, source, title ?? "Error", message ?? ex.Message, responseOptions ?? new IResponseOption[] { ResponseOptions.CreateOKResponseOption(null, false) }, presenter);
            }
            catch (Exception e)
            {
                // A presenter failure is caught here so that the original exception is still
                // logged on the next line.
                LogError(e, MessageLevel.Warn, LogSource.LogManager, "Error presenting error message");
            }

            LogError(ex, messageLevel, source, title);
        }

        public void PresentMessage(MessageLevel level, LogSource source, string title, string message, IEnumerable<IResponseOption> responseOptions = null, IMessagePresenter presenter = null)
        {
            // A per-call presenter overrides the default one for this message only.
            IMessagePresenter pres = presenter ?? defaultPresenter;

            pres.PresentMessage(level, title, message, responseOptions);

            // Logging comes after presenting, so if the presenter throws, this message is not
            // logged.
            LogMessage(level, source, title, message);
        }

        public void LogError(Exception ex, MessageLevel level, LogSource source, string title)
        {

            if (verbose)
            {
            }
        }

        public void LogMessage(MessageLevel level, LogSource source, string title, string message)
        {

        }

        public void OnManagerSystemShutdown()
        {
            
        }
        public void OnManagerSystemReady()
        {
            
        }
        #endregion

        #region EmptyPresenter

        private class EmptyPresenter : IMessagePresenter
        {
            /// <summary>
            /// Lazy creates the single instance on first access, and its default mode is
            /// thread-safe.
            /// </summary>
            private static readonly Lazy<EmptyPresenter> lazyInstance = new Lazy<EmptyPresenter>(() => new EmptyPresenter());

            private EmptyPresenter() { }

            public static IMessagePresenter Instance
            {
                get { return lazyInstance.Value; }
            }
            #region IPresenter Members

            /// <summary>
            /// Does nothing and stands in when no presenter is supplied.
            /// </summary>
            public void PresentMessage(MessageLevel level, string title, string message, IEnumerable<IResponseOption> responseOptions)
            {

            }
            #endregion
        }

        #endregion
    }
}
