/*
 * Adds a bindable caption label, with change notification, to the radio button element for one
 * checklist row.
 */
using Gandalf.ViewModels.Common;
using Gandalf.ViewModels.EntryFlow.Elements;
using MvvmCross.Core.ViewModels;

namespace Gandalf.ViewModels
{
	public class ReadyCheckRadioButtonViewModel : RadioButtonElementViewModel
	{
		LabelViewModel text;
		public LabelViewModel Text 
		{ 
			get { return text; } 
			set
			{
				text = value;
				RaisePropertyChanged (()=>Text);
			}
		}
	}
}
