using System;
using System.Collections.ObjectModel;
using Common;
using MvvmCross.Core.ViewModels;
using Newtonsoft.Json;

namespace Gandalf.ViewModels.Common.Pages
{
    /// <summary>
    /// Represents a base view model that can be used to
    /// present elements of a page.
    /// </summary>
    public abstract class PageElementViewModel : MvxViewModel, IPageElementOwner, IDisposable
    {
        /// <summary>
        /// Kept in a plain field rather than through SetProperty, so every assignment raises
        /// BlocksNavigationChanged, even when the value is unchanged.
        /// </summary>
        bool blocksNavigation;

        #region - Constructors -

        /// <summary>
        /// Intializes a new instance of <see cref="PageElementViewModel"/>
        /// </summary>
        protected PageElementViewModel()
        {
            // Subscribed at construction so every child added later gets set up; the handler is
            // removed again in Dispose(true).
            this.ChildElements.CollectionChanged += ChildElements_CollectionChanged;
        }

        #endregion

        #region - Events -

        /// <summary>
        /// Occurs when the <see cref="BlocksNavigation"/> property changes
        /// </summary>
        public event EventHandler BlocksNavigationChanged;

        /// <summary>
        /// Occurs when a child element is added to the page element.
        /// </summary>
        public event EventHandler<ChildElementEventArgs> ChildAdded;

        /// <summary>
        /// Occurs when a child element is removed from the page element.
        /// </summary>
        public event EventHandler<ChildElementEventArgs> ChildRemoved;

        /// <summary>
        /// Raises the <see cref="BlocksNavigationChanged"/> Event
        /// </summary>
        protected void OnBlocksNavigationChanged()
        {
            // Raise is an extension helper, so calling it while nobody is subscribed is expected
            // here.
            this.BlocksNavigationChanged.Raise(this);
        }

        /// <summary>
        /// Raises the <see cref="ChildAdded"/> event
        /// </summary>
        /// <param name="args">The <see cref="ChildElementEventArgs"/></param>
        protected void OnChildAdded(ChildElementEventArgs args)
        {
            this.ChildAdded.Raise(this, args);
        }

        /// <summary>
        /// Raises the <see cref="ChildRemoved"/> event
        /// </summary>
        /// <param name="args">The <see cref="ChildElementEventArgs"/></param>
        protected void OnChildRemoved(ChildElementEventArgs args)
        {
            this.ChildRemoved.Raise(this, args);
        }

        #endregion

        #region - Properties -

        /// <summary>
        /// Gets/sets a value indicating whether the client is allowed
        /// to move off the page to which the instance contained in
        /// this element belongs.
        /// </summary>
        public virtual bool BlocksNavigation
        {
            get { return this.blocksNavigation; }
            set
            {
                this.blocksNavigation = value;
                // Raised on every set with no equality check, so listeners must tolerate repeated
                // notifications carrying the same value.
                this.OnBlocksNavigationChanged();
            }
        }


        float indentationLevel;
        /// <summary>
        /// Gets/sets the indentation level of the page element
        /// </summary>
        public float IndentationLevel
        {
            get { return this.indentationLevel; }
            // SetProperty raises PropertyChanged only when the value actually changes.
            set { this.SetProperty(ref this.indentationLevel, value); }
        }

        /// <summary>
        /// Gets the child elements assocated with the page element
        /// </summary>	
        public ObservableCollection<PageElementViewModel> ChildElements { get; private set; } = new ObservableCollection<PageElementViewModel>();

        /// <summary>
        /// Gets the child elements as the elements owned by this page element.
        /// </summary>
        ObservableCollection<PageElementViewModel> IPageElementOwner.Elements
        {
            // Exposes the same collection instance, so elements added through the owner interface
            // also go through ChildElements_CollectionChanged.
            get { return this.ChildElements; }
        }

        /// <summary>
        /// The page to which bloongs this page element.
        /// 
        /// Attention: This value might be null, as the reference 
        /// is eigther not yet setup, or weak reference has been 
        /// destroyed due to garbage collection.
        /// </summary>
        WeakReference page = null;

        /// <summary>
        /// Access to the page containing the <see cref="PageElementViewModel"/> instance.
        /// </summary>
        internal PageViewModelBase Page
        {
            get
            {
                // Returns null both before Page is assigned and after the page has been collected,
                // so callers must always check for null.
                return this.page != null && this.page.IsAlive
                ? this.page.Target as PageViewModelBase
                : null;
            }
            set
            {
                if (value == null)
                {
                    this.page = null;
                }
                else
                { 
                    // Only a weak reference is held, so an element never keeps its page alive.
                    page = new WeakReference(value);
                }
            }

        }

        #endregion

        #region - Methods -

        /// <summary>
        /// Called whenever one of the elements in <see cref="ChildElements"/> are added.
        /// </summary>
        /// <param name="child">The child <see cref="PageElementViewModel"/> added to the element.</param>
        protected virtual void SetupChild(PageElementViewModel child)
        {
            // Each level of nesting adds one, for example a child of an element at 0 gets 1 and a
            // grandchild gets 2. The value is copied once when the child is added, so changing the
            // parent's level later does not reach existing children.
            child.IndentationLevel = this.IndentationLevel + 1;
        }

        /// <summary>
        /// Called when the element has been removed from <see cref="ChildElements"/>
        /// </summary>
        /// <param name="child">Child.</param>
        protected virtual void TearDownChild(PageElementViewModel child)
        {
        }

        /// <summary>
        /// Only single Add and Remove are handled; Clear (a Reset action), Replace and Move all
        /// throw, so callers must remove children one at a time.
        /// </summary>
        void ChildElements_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:

                    foreach (PageElementViewModel child in e.NewItems)
                    {
                        // Setup happens before ChildAdded, so handlers see the child already
                        // indented.
                        this.SetupChild(child);
                        this.OnChildAdded(new ChildElementEventArgs(child));
                    }

                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:

                    foreach (PageElementViewModel child in e.OldItems)
                    {
                        // Teardown happens before ChildRemoved, mirroring the order used on add.
                        this.TearDownChild(child);
                        this.OnChildRemoved(new ChildElementEventArgs(child));
                    }

                    break;

                default:
                    // Thrown from inside the collection's notification, so the collection has
                    // already changed by the time the exception reaches the caller.
                    throw new NotSupportedException("Please use Add or Remove actions on children. Other operations a not currently supported");

            }
        }

        #region - IDisposable -

        /// <summary>
        /// Dispose this instance
        /// </summary>
        public void Dispose()
        {
            // Finalization is suppressed first, so the finalizer never repeats this cleanup.
            GC.SuppressFinalize(this);
            this.Dispose(true);
        }

        /// <summary>
        /// Dispose the specified disposing.
        /// </summary>
        /// <param name="disposing">If set to <c>true</c> disposing.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The null check makes a second Dispose call do nothing.
                if (this.ChildElements != null)
                {
                    this.ChildElements.CollectionChanged -= ChildElements_CollectionChanged;
                    // The collection is set to null rather than cleared, because a Clear would
                    // raise Reset and hit the NotSupportedException.
                    this.ChildElements = null;
                }
            }
        }
        /// <summary>
        /// Finalizes an instance of the <see cref="Gandalf.ViewModels.Common.Pages.PageElementViewModel"/> class.
        /// </summary>
        ~PageElementViewModel()
        {
            // Only the disposing branch does any work, so finalization leaves the collection and
            // its handler untouched.
            this.Dispose(false);
        }

        #endregion

        #endregion
    }
}
