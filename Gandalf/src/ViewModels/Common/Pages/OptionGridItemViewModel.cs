namespace Gandalf.ViewModels.Common.Pages
{
    /// <summary>
    /// Option Grid item view model.
    /// <remarks>
    /// As for now - supports only text in a label - WITHOUT the item selection!
    /// </remarks>
    /// </summary>
    public class OptionGridItemViewModel<T> : SelectableItemPageElementBase<T>
    {
        #region - Fields -

        PelnoDor selectedBackgroundColor;
        PelnoDor normalBackgroundColor;
        IconViewModel icon;
        LabelViewModel text;

        #endregion

        #region - Constructors -

        /// <summary>
        /// Intializes a new instance of <see cref="OptionGridItemViewModel"/>
        /// </summary>
        public OptionGridItemViewModel()
          : this(PelnoDor.Empty, PelnoDor.Empty)
        {
        }

        /// <summary>
        /// Intializes a new instance of <see cref="OptionGridItemViewModel"/>
        /// </summary>
        public OptionGridItemViewModel(PelnoDor selectedBackgroundColor, PelnoDor normalBackgroundColor)
        {
            this.normalBackgroundColor = normalBackgroundColor;
            this.selectedBackgroundColor = selectedBackgroundColor;
        }

        #endregion

        #region - Methods -

        /// <summary>
        /// Raises when IsSelected property
        /// </summary>
        protected override void OnSelectedChanged()
        {
            base.OnSelectedChanged();
            // BackgroundColor is computed, so its change must be announced when the selection
            // flips.
            this.RaisePropertyChanged("BackgroundColor");
        }

        #endregion

        #region - Properties -

        /// <summary>
        /// Gets the background color
        /// </summary>
        /// <value>The background color.</value>
        public PelnoDor BackgroundColor
        {
            // Picks one of the two colours fixed at construction, based on the current selection.
            get { return this.IsSelected ? selectedBackgroundColor : normalBackgroundColor; }
        }

        /// <summary>
        /// Gets/sets <see cref="IconViewModel"/> item.
        /// </summary>
        public IconViewModel Icon
        {
            get { return this.icon; }
            set
            {
                this.icon = value;
                this.RaisePropertyChanged("Icon");
            }
        }

        /// <summary>
        /// Gets/sets <see cref="LabelViewModel"/> for caption text.
        /// </summary>
        public LabelViewModel Text
        {
            get { return this.text; }
            set
            {
                this.text = value;
                this.RaisePropertyChanged("Text");
            }
        }

        /// <summary>
        /// Default span is a single cell.
        /// </summary>
        int columnSpan = 1;
        /// <summary>
        /// Gets/sets column span
        /// </summary>
        public int ColumnSpan
        {
            get { return columnSpan; }
            set
            {
                columnSpan = value;
                this.RaisePropertyChanged("ColumnSpan");
            }
        }

        int rowSpan = 1;
        /// <summary>
        /// Gets/sets row span
        /// </summary>
        public int RowSpan
        {
            get { return rowSpan; }
            set
            {
                rowSpan = value;
                this.RaisePropertyChanged("RowSpan");
            }
        }

        Alignment horizontalAlignment = Alignment.Center;
        /// <summary>
        /// Gets/sets horizontal alignment for caption text.
        /// </summary>
        public Alignment HorizontalAlignment
        {
            get { return horizontalAlignment; }
            set
            {
                horizontalAlignment = value;
                this.RaisePropertyChanged("HorizontalAlignment");
            }
        }
        #endregion
    }
}
