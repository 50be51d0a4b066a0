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
        public NavigationFlowAttribute(bool isPartOfNavigation = true) 
        {
            // False excludes the view model from the flow even though it carries the attribute.
            IsPartOfNavigation = isPartOfNavigation;
        }
    }
}
