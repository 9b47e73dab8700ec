using System.ComponentModel;
using Eto.Forms;

namespace DalviZo.UI
{
    /// <summary>
    /// MBP editor-form base class.
    /// Provides:
    ///   - Keeps the form always on top (Topmost = true)
    ///   - Asks for confirmation on close when there are unsaved changes
    /// Derive from this in individual editor forms.
    /// </summary>
    public abstract class MbpEditorFormBase : Form
    {
        /// <summary>
        /// Null until SetBaseTitle runs; while null, RefreshDirtyTitle leaves Title alone so a
        /// derived form's own title is never overwritten with a marker.
        /// </summary>
        private string _baseTitle = null;

        /// <summary>
        /// Returns whether there are unsaved changes.
        /// </summary>
        protected abstract bool HasUnsavedChanges();

        protected MbpEditorFormBase()
        {
            // Enable Topmost so the form does not hide behind Rhino.
            Topmost = true;
        }

        /// <summary>
        /// Sets the base title (without the dirty marker). The marker is applied by RefreshDirtyTitle.
        /// </summary>
        protected void SetBaseTitle(string title)
        {
            _baseTitle = title;
            // Applies the marker at once, so a form that is already dirty when the title is set
            // shows " *" without waiting for the next edit.
            RefreshDirtyTitle();
        }

        /// <summary>
        /// Append "*" to the title while there are unsaved changes; revert when applied.
        /// Call after state-changing operations (list edits / adopt) from derived forms as well.
        /// </summary>
        protected void RefreshDirtyTitle()
        {
            if (_baseTitle == null) return;
            string title = HasUnsavedChanges() ? _baseTitle + " *" : _baseTitle;
            // Assigns only on a real change, so frequent calls after every edit do not reset the
            // window caption needlessly.
            if (Title != title) Title = title;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (HasUnsavedChanges())
            {
                // Show the dialog from a below-topmost state so Topmost does not cover the dialog.
                Topmost = false;

                // Passing this as owner parents the prompt to the editor; any answer other than
                // Yes, including closing the box, counts as keep editing.
                DialogResult result = MessageBox.Show(
                    this,
                    "Changes have not been applied.\nDiscard changes and close?",
                    "Unapplied Changes",
                    MessageBoxButtons.YesNo,
                    MessageBoxType.Warning,
                    MessageBoxDefaultButton.Default
                );

                if (result != DialogResult.Yes)
                {
                    e.Cancel = true;
                    // The form stays open, so the on-top state dropped for the prompt must be put
                    // back.
                    Topmost = true;   // restore
                    return;
                }
            }

            // Derived cleanup runs only once closing is confirmed or nothing was unsaved, and it
            // may still cancel through e before the base handler sees it.
            OnEditorClosing(e);
            base.OnClosing(e);
        }

        /// <summary>
        /// Hook for derived-form closing processing.
        /// </summary>
        protected virtual void OnEditorClosing(CancelEventArgs e) { }
    }
}
