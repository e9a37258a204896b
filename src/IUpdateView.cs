namespace torneTec.SessionManagerGUI
{
    /// <summary>
    /// A view that refreshes its content when its tab is selected.
    /// </summary>
    public interface IUpdateView
    {
        /// <summary>
        /// Refreshes the view.
        /// </summary>
        void Update();
    }
}
