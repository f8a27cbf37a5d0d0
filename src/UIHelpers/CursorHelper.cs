/*
 * Replaces Mouse.OverrideCursor with the given cursor on construction and restores the previous
 * override on Dispose, so a using block scopes the cursor change. Nested helpers restore correctly
 * when they are disposed in reverse order.
 */
namespace UIHelpers
{
    using System;
    using System.Windows.Input;

    public class CursorHelper : IDisposable
    {
        private Cursor originalCursor;
        private bool disposed;

        public CursorHelper(Cursor cursor)
        {
            // The previous override may be null, and restoring null returns the application to
            // normal cursors.
            this.originalCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = cursor;
        }
        
        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
       
        #endregion // IDisposable Members

        #region methods

        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls to Dispose do nothing, so the cursor is restored at most once.
            if (!disposed)
            {
                if (disposing)
                {
                    Mouse.OverrideCursor = this.originalCursor;
                }
                disposed = true;
            }
        }

        #endregion // methods
    }
}
