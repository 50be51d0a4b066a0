/*
 * Selectable page element contract: selection state with a change event, a flag for clearing other
 * selections, the element itself and its child elements.
 */
using System;
using System.Collections.ObjectModel;
using Gandalf.ViewModels.Common.Pages;

namespace Gandalf.ViewModels.Common
{
    public interface ISelectableItemPageElement
    {
        bool IsSelected { get; set; }
        bool ClearsSelectionOnSelect { get; set; }
        event EventHandler SelectedChanged;
        ObservableCollection<PageElementViewModel> ChildElements { get; }
        PageElementViewModel PageElement { get; }
    }
}
