using System;
using System.Diagnostics;
namespace Gandalf.Classes
{
    /// <summary>
    /// Modal presentation strategy attribute.
    /// The default behavior of closing all modal views if any other view is added when one of 
    /// the modal views has a pending presentation can be overridden using this attribute as long
    /// as the ViewModel that uses this attribute, presents the modal views and is one of it's current
    /// parents.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
    public sealed class ModalPresentationStrategyAttribute : Attribute
    {
        /// <summary>
        /// AllowMultiple lets one view model class name several parent view types, one attribute
        /// each.
        /// </summary>
        public ModalPresentationStrategyAttribute(Type parentViewType)
        {
            // Debug.Assert is compiled only in DEBUG builds, so release builds accept a null
            // parentViewType.
            Debug.Assert(parentViewType != null, "parameter parentViewType cannot be null");

            this.ParentViewType = parentViewType;
        }

        /// <summary>
        /// Gets the type of the view that the modal view is pending on.
        /// </summary>
        /// <value>The type of the parent view.</value>
        public Type ParentViewType
        {
            get;
        }
    }
}
