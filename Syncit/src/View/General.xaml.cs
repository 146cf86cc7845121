namespace Syncit.View
{
    /// <summary>
    /// Settings tab; shares the Account tab's view model.
    /// </summary>
    public partial class General
    {
        public General()
        {
            InitializeComponent();
        }
    }
}
