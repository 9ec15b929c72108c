using System;
using Xamarin.Forms;

namespace Common.Controls
{
    /// <summary>
    /// A page that releases what it holds once it has left its navigation stack.
    /// ExtendedNavigationPage calls DisposePage on every IPoppingPage it pops or drops.
    /// </summary>
    public interface IPoppingPage
    {
        void DisposePage();
    }

    public enum ScreenOrientation
    {
        Undefined,
        Portrait,
        Landscape
    }

    public class ExtendedContentPage : ContentPage, IPoppingPage
    {
        private bool isPopped;

        /// <summary>
        /// Raised once after the page has been popped (from its stack, or with the modal
        /// navigation page that holds it) and disposed.
        /// </summary>
        public event EventHandler Popped;

        /// <summary>
        /// Releases the toolbar items, whose commands hold the page and its view model.
        /// Overrides call the base first and may be called more than once.
        /// </summary>
        public virtual void DisposePage()
        {
            ToolbarItems.Clear();
        }

        internal void OnPopped()
        {
            if (isPopped)
                return;
            isPopped = true;
            DisposePage();
            Popped?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            // A page pushed again after a pop is disposed again on its next pop.
            if (Parent != null)
                isPopped = false;
        }
    }
}
