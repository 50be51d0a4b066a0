/*
 * Event data that carries the child element being added to or removed from a parent element.
 */
using System;

namespace Gandalf.ViewModels.Common.Pages
{
    public sealed class ChildElementEventArgs : EventArgs
    {
        public ChildElementEventArgs(PageElementViewModel element)
        {
            Element = element;
        }

        public PageElementViewModel Element { get; set; }
    }
}
