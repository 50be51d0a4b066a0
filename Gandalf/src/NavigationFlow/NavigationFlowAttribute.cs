using System;
namespace Gandalf.NavigationFlow
{
    /// <summary>
    /// Attribute to be added to view models in order to determine if
    /// the views are part of the navigation flow.
    /// View models without this attribute are skipped.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class NavigationFlowAttribute : Attribute
    {
        /// <summary>
        /// True if the view should be consider as a step in the navigation flow
        /// This value is true by default.
        /// </summary>
        /// <value><c>true</c> if is part of navigation; otherwise, <c>false</c>.</value>
        public bool IsPartOfNavigation { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Gandalf.NavigationFlow.NavigationFlowAttribute"/> class.
        /// </summary>
        /// <param name="isPartOfNavigation">If set to <c>true</c> is part of navigation.</param>
        /// <summary>
        /// True for the first view of a flow, and for a view whose flow may be closed from it.
        /// </summary>
        public bool IsEntryPoint { get; private set; }

        public bool IsCloseable { get; private set; }

        public NavigationFlowAttribute(bool isPartOfNavigation = true, bool isEntryPoint = false, bool isCloseable = false) 
        {
            // False excludes the view model from the flow even though it carries the attribute.
            IsPartOfNavigation = isPartOfNavigation;
            IsEntryPoint = isEntryPoint;
            IsCloseable = isCloseable;
        }
    }
}
